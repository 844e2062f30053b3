using System;
using System.Collections.Generic;
using System.Text;
using Garvavel.Core.Dwg;
namespace Garvavel.DwgEngine {
    /// <summary>Reads sections and object records out of a drawing file and
    /// writes it back.</summary>
    public interface IDwgContainer : IDisposable {
        string Version { get; }
        Encoding TextEncoding { get; }
        IReadOnlyList<string> SectionNames { get; }
        byte[] GetSectionBytes(string name);
        IObjectStream Objects { get; }
        /// <summary>The file's handle seed. Setting it makes the next Save
        /// write the new seed.</summary>
        ulong HandSeed { get; set; }
        /// <summary>Writes the file to outPath and returns the names of the
        /// rebuilt sections. forceRebuild requests the rebuild path.</summary>
        IReadOnlyList<string> Save(string outPath, bool forceRebuild = false);
    }
    /// <summary>Object-level access by handle.</summary>
    public interface IObjectStream {
        IEnumerable<ulong> Handles { get; }
        /// <summary>
        /// Returns false, with record set to null, for a handle that is not in the stream.
        /// </summary>
        bool TryGet(ulong handle, out ObjectRecord record);
        /// <summary>Stage a replacement (framed and CRC'd on save).</summary>
        void Replace(ObjectRecord record);
        /// <summary>Stage a new object under a handle.</summary>
        void Add(ObjectRecord record);
        /// <summary>
        /// Holds both replaced and added handles, each once however many times it was staged.
        /// </summary>
        System.Collections.Generic.IReadOnlyCollection<ulong> Dirty { get; }
    }
    /// <summary>Turns a text edit into a re-encoded object record.</summary>
    public interface IFieldSplicer { ObjectRecord Splice(ObjectRecord original, DwgTextEdit edit, SpliceContext ctx); }
}
