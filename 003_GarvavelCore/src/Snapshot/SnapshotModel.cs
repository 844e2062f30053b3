/*
 * Plain data classes for one snapshot file: SnapshotDocument holds a model's identity plus its
 * links, levels, rooms, areas, sheets and schedules. SnapshotKey and SnapshotPaths read the
 * identity to name and place the file. SnapshotPrivacy rewrites identity and link paths and names.
 * SnapshotWriter fills Key and WrittenUtc, cuts lists to the size budget and serialises the whole
 * object.
 */
using System.Collections.Generic;

namespace Garvavel.Core.Snapshot
{
    // A fact that is not known is left empty, never an invented value: the consumer must be
    // able to tell "no rooms" from "could not ask", so every list here may be empty and never
    // substitutes a default.

    public sealed class SnapshotMeasure
    {
        /// <summary>
        /// Nullable, so an unmeasured value stays null rather than becoming zero.
        /// </summary>
        public double? Raw { get; set; }
        public string Text { get; set; }
    }

    public sealed class SnapshotIdentity
    {
        public string Title { get; set; } = "";
        /// <summary>
        /// Only the exact string "cloud" is treated as a cloud model by SnapshotKey and
        /// SnapshotPaths; any other value falls to the path rules.
        /// </summary>
        public string Kind { get; set; } = "file";
        public string Path { get; set; }
        public string CloudRegion { get; set; }
        public string CloudProjectGuid { get; set; }
        public string CloudModelGuid { get; set; }
        public string RevitVersion { get; set; } = "";
        public string CreationGuid { get; set; }
        /// <summary>
        /// When CentralPath is also non-blank, the key and folder come from the central path, and
        /// SnapshotPrivacy clears Path.
        /// </summary>
        public bool Workshared { get; set; }
        public string CentralPath { get; set; }
        public string LastSaveUtc { get; set; }
    }

    public sealed class SnapshotLink
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public string Format { get; set; } = "other";
        public string Status { get; set; } = "";
        public bool Loaded { get; set; }
    }

    public sealed class SnapshotLevel
    {
        public string Name { get; set; } = "";
        public SnapshotMeasure Elevation { get; set; } = new SnapshotMeasure();
    }

    public sealed class SnapshotRoom
    {
        public string Number { get; set; } = "";
        public string Name { get; set; } = "";
        public string Level { get; set; } = "";
        public SnapshotMeasure Area { get; set; } = new SnapshotMeasure();
        public SnapshotMeasure Perimeter { get; set; } = new SnapshotMeasure();
        public SnapshotMeasure Volume { get; set; } = new SnapshotMeasure();
    }

    public sealed class SnapshotArea
    {
        public string Scheme { get; set; } = "";
        public string Number { get; set; } = "";
        public string Name { get; set; } = "";
        public SnapshotMeasure Area { get; set; } = new SnapshotMeasure();
    }

    public sealed class SnapshotSheet
    {
        public string Number { get; set; } = "";
        public string Name { get; set; } = "";
    }

    public sealed class SnapshotSchedule
    {
        public string Name { get; set; } = "";
        public List<string> Columns { get; set; } = new List<string>();
        /// <summary>May be cut when written, so a huge schedule cannot balloon the file;
        /// <see cref="Truncated"/> says when rows were cut.</summary>
        public List<List<string>> Rows { get; set; } = new List<List<string>>();
        /// <summary>
        /// BuildJson raises this to at least the number of rows before cutting, so it keeps the
        /// full count after Rows shrinks.
        /// </summary>
        public int RowCount { get; set; }
        public bool Truncated { get; set; }
    }

    public sealed class SnapshotDocument
    {
        /// <summary>
        /// Default for Schema, so every new document carries the schema id.
        /// </summary>
        public const string SchemaId = "solrivel.snapshot/1";
        public string Schema { get; set; } = SchemaId;
        /// <summary>
        /// Overwritten by SnapshotWriter.Write from SnapshotKey.For before the location is
        /// resolved.
        /// </summary>
        public string Key { get; set; } = "";
        /// <summary>
        /// If left empty, SnapshotWriter.Write stamps the current UTC time in round-trip "o"
        /// format.
        /// </summary>
        public string WrittenUtc { get; set; } = "";
        /// <summary>
        /// Set by any cut in BuildJson, including the halving of rooms, areas, sheets or links,
        /// which have no flag of their own.
        /// </summary>
        public bool Truncated { get; set; }
        public List<string> TruncatedSections { get; set; } = new List<string>();
        public int WarningsCount { get; set; }
        public SnapshotIdentity Identity { get; set; } = new SnapshotIdentity();
        public List<SnapshotLink> Links { get; set; } = new List<SnapshotLink>();
        public List<SnapshotLevel> Levels { get; set; } = new List<SnapshotLevel>();
        public List<SnapshotRoom> Rooms { get; set; } = new List<SnapshotRoom>();
        public List<SnapshotArea> Areas { get; set; } = new List<SnapshotArea>();
        public List<SnapshotSheet> Sheets { get; set; } = new List<SnapshotSheet>();
        public List<SnapshotSchedule> Schedules { get; set; } = new List<SnapshotSchedule>();
    }
}
