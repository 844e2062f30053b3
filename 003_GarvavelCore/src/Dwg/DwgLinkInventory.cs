/*
 * Holds immutable descriptions of linked drawings, and the result of checking each link's source
 * file for existence and format.
 */
namespace Garvavel.Core.Dwg {
    /// <summary>
    /// Each property is set once in the constructor and never changes.
    /// </summary>
    public sealed class DwgLink {
        public DwgLink(long elementId, string name, DwgLinkKind kind, string sourcePath, bool isLoaded) {
            ElementId = elementId;
            Name = name;
            Kind = kind;
            SourcePath = sourcePath;
            IsLoaded = isLoaded;
        }
        public long ElementId { get; }
        public string Name { get; }
        public DwgLinkKind Kind { get; }
        public string SourcePath { get; }
        public bool IsLoaded { get; }
    }

    public sealed class DwgScanResult {
        public DwgScanResult(DwgLink link, bool sourceExists, DwgFileFormat format) {
            Link = link;
            SourceExists = sourceExists;
            Format = format;
        }
        public DwgLink Link { get; }
        public bool SourceExists { get; }
        public DwgFileFormat Format { get; }
        /// <summary>
        /// A link is readable only when its source exists and its format is not
        /// DwgFileFormat.Unknown.
        /// </summary>
        public bool IsReadable => SourceExists && Format != DwgFileFormat.Unknown;
    }
}
