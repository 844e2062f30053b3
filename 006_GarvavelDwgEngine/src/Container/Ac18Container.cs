/*
 * Opens an R2004-family DWG by reading the whole file into memory, splitting it into sections with
 * Ac18Layout, and building an ObjStore from the decoded handle map and the AcDb:AcDbObjects
 * section. The AcDb:Header section is then searched for HANDSEED and CRC-checked. If that step
 * fails, the error text is recorded and the container still opens, so object and section reads
 * keep working while HandSeed and OnAdd throw. The store calls OnAdd for every added handle, which
 * keeps the seed above them. Save copies the original bytes when nothing changed, and otherwise
 * hands the container to Ac18Writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp;

namespace Garvavel.DwgEngine.Container
{
    /// <summary>
    /// R2004-family (AC1018/AC1024/AC1027/AC1032) container. Parses the section
    /// layout, decodes the handle map into an object store and locates HANDSEED
    /// in the AcDb:Header section.
    /// </summary>
    internal sealed class Ac18Container : IDwgContainer, IDisposable
    {
        internal readonly Ac18Layout Layout;
        internal readonly ObjStore Store;
        internal SeedSplicer.HeaderInfo HeaderInfo;
        /// <summary>
        /// Non-null once header parsing failed; every seed read, seed write and object addition
        /// checks it first.
        /// </summary>
        readonly string _seedError;
        /// <summary>
        /// _seed starts at the header value and can be raised by OnAdd or the setter; _seed0 keeps
        /// the header value for change detection and as the setter's lower bound.
        /// </summary>
        ulong _seed;
        readonly ulong _seed0;

        public string Version { get; }
        public Encoding TextEncoding { get; }
        public IReadOnlyList<string> SectionNames { get; }
        public IObjectStream Objects => Store;
        internal string Path { get; }

        public static IDwgContainer Open(string path)
        {
            byte[] f = File.ReadAllBytes(path);
            return new Ac18Container(path, f);
        }

        Ac18Container(string path, byte[] f)
        {
            Path = path;
            // A file shorter than six bytes yields "" and so fails the version check below.
            Version = f.Length >= 6 ? Encoding.ASCII.GetString(f, 0, 6) : "";
            if (Version != "AC1018" && Version != "AC1024" && Version != "AC1027" && Version != "AC1032")
                throw new DwgUnsupportedException("not an R2004-style DWG: " + Version);
            Layout = Ac18Layout.Parse(f);
            // Sections with an empty Name are left out of the list.
            SectionNames = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(Layout.Sections, delegate (SecInfo s) { return s.Name.Length > 0; }),
                delegate (SecInfo s) { return s.Name; }));
            // File header offsets 0x13/0x14 hold the code page.
            TextEncoding = ReadEncoding(f);

            SecInfo objSec = Layout.Find("AcDb:AcDbObjects") ?? throw new DwgUnsupportedException("no AcDb:AcDbObjects section");
            SecInfo hndSec = Layout.Find("AcDb:Handles") ?? throw new DwgUnsupportedException("no AcDb:Handles section");
            SecInfo hdrSec = Layout.Find("AcDb:Header") ?? throw new DwgUnsupportedException("no AcDb:Header section");

            ulong[] handles; int[] ptrs;
            HandleMapCodec.Decode(Layout.ReadSection(hndSec), out handles, out ptrs);
            byte[] objSection = Layout.ReadSection(objSec);
            // The flag is false only for AC1018; OnAdd is handed to the store as its add callback.
            Store = new ObjStore(objSection, handles, ptrs, Version != "AC1018", OnAdd);

            try
            {
                byte[] hdrBytes = Layout.ReadSection(hdrSec);
                HeaderInfo = SeedSplicer.Locate(Version, hdrBytes, f[11], TextEncoding);
                // A CRC mismatch is raised as DwgUnsupportedException so it ends up in the same
                // soft-failure path as a failed Locate.
                if (!SeedSplicer.CrcOk(hdrBytes, HeaderInfo))
                    throw new DwgUnsupportedException("AcDb:Header CRC mismatch");
                _seed0 = _seed = HeaderInfo.Seed;
            }
            catch (DwgUnsupportedException headerEx)
            {
                // Soft failure: reads still work; HandSeed and adding objects
                // throw the recorded error.
                _seedError = headerEx.Message;
            }
            catch (Exception headerEx2) when (!(headerEx2 is OutOfMemoryException))
            {
                // Any other exception is recorded the same way with a prefix, but
                // OutOfMemoryException still propagates.
                _seedError = "HANDSEED could not be located: " + headerEx2.Message;
            }
        }

        static Encoding ReadEncoding(byte[] f)
        {
            try
            {
                // A non-positive code page, or any exception from the lookup or from GetEncoding,
                // falls back to Windows-1252.
                int cp = (int)CadUtils.GetCodePage((ushort)(f[19] | (f[20] << 8)));
                if (cp > 0) return Encoding.GetEncoding(cp);
            }
            catch (Exception) { }
            return Encoding.GetEncoding(1252);
        }

        void OnAdd(ulong handle)
        {
            if (_seedError != null) throw new DwgUnsupportedException(_seedError);
            // The seed only moves up. With a seed of 0x200, adding 0x200 makes it 0x201, while
            // adding 0x150 leaves it unchanged.
            if (handle >= _seed) _seed = handle + 1;
        }

        public ulong HandSeed
        {
            get
            {
                if (_seedError != null) throw new DwgUnsupportedException(_seedError);
                return _seed;
            }
            set
            {
                if (_seedError != null) throw new DwgUnsupportedException(_seedError);
                // A seed of 0x100 read from the file with a largest added handle of 0x120 accepts
                // 0x121 and rejects both 0x120 and 0xFF.
                if (value < _seed0) throw new ArgumentOutOfRangeException("value", "HANDSEED can only be raised");
                if (Store.Added.Count > 0 && value <= Store.Added.Keys.Max())
                    throw new ArgumentOutOfRangeException("value", "HANDSEED must stay above every added handle");
                _seed = value;
            }
        }

        public byte[] GetSectionBytes(string name)
        {
            SecInfo s = Layout.Find(name);
            // An empty name is rejected even if an unnamed section would match it.
            if (s == null || name.Length == 0) throw new KeyNotFoundException("no section " + name);
            // The objects section is taken from the store's copy rather than re-read through the
            // layout.
            if (name == "AcDb:AcDbObjects") return Store.Section;
            return Layout.ReadSection(s);
        }

        public IReadOnlyList<string> Save(string outPath, bool forceRebuild = false)
        {
            if (string.IsNullOrEmpty(outPath)) throw new ArgumentNullException("outPath");
            // Unchanged means no changed or added objects and a seed equal to the value read from
            // the header.
            bool unchanged = Store.Changed.Count == 0 && Store.Added.Count == 0 && !SeedChanged;
            if (unchanged && !forceRebuild)
            {
                // Writes the input file back byte for byte.
                File.WriteAllBytes(outPath, Layout.File);
                return Array.Empty<string>();
            }
            return new Ac18Writer(this).Write(outPath, forceRebuild);
        }

        /// <summary>Test hook: checks every stored record's embedded CRC.</summary>
        internal int VerifyRecordCrcs() { return Store.VerifyCrcs(); }

        internal bool SeedChanged { get { return _seed != _seed0; } }
        internal ulong OriginalHandSeed { get { return _seed0; } }
        internal string SeedError { get { return _seedError; } }
        public void Dispose() { }
    }

    /// <summary>
    /// One section-map entry. An empty Name marks an unnamed section, which SectionNames skips and
    /// GetSectionBytes refuses.
    /// </summary>
    internal sealed class SecInfo
    {
        public int Index;
        public ulong Size;
        public int MaxPage;
        public int Unk;
        public int Comp;
        public int Id;
        public uint Enc;
        public string Name = "";
        public byte[] RawName = new byte[64];
        public List<SecPage> Pages = new List<SecPage>();
    }

    internal sealed class SecPage
    {
        public int Number;   // map entry index (negative = special page)
        public long Addr;    // absolute file offset
        public int PageSize; // header start to end incl. trailing CRC
        public int DataSize; // data bytes (header end to trailing CRC start)
        public int MapDataSize; // uncompressed bytes this page decodes to
        public long Start;   // decoded-section offset of this page's first byte
        public uint DataChk; // header data checksum
        public SecInfo Sec;
        public int Index;
    }
}
