/*
 * Holds, per (link, view) pair, the layer colours and lineweights from before a CTB apply, so they
 * can be put back later. Get, Record and Remove each read the whole file through Load, and Record
 * and Remove write the whole list back through Save, so nothing is kept in memory between calls.
 * Record merges a repeat apply into the earlier entry rather than replacing its originals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Garvavel.Core.State;

namespace Garvavel.Core.Ctb
{
    /// <summary>A layer's subcategory colour and Revit lineweight (1..16, -1 = unread) before an apply.</summary>
    public sealed class CtbLayerSnapshot
    {
        public CtbLayerSnapshot(string layerName, byte r, byte g, byte b, int lineWeightIndex)
        {
            LayerName = layerName;
            R = r;
            G = g;
            B = b;
            LineWeightIndex = lineWeightIndex;
        }

        public string LayerName { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public int LineWeightIndex { get; }
    }

    /// <summary>One apply of a CTB to a link; ViewIdValue -1 means project-wide (subcategories).</summary>
    public sealed class CtbApplyEntry
    {
        public CtbApplyEntry(long linkIdValue, long viewIdValue, string ctbPath, DateTime appliedUtc, List<CtbLayerSnapshot> originals)
        {
            LinkIdValue = linkIdValue;
            ViewIdValue = viewIdValue;
            CtbPath = ctbPath;
            AppliedUtc = appliedUtc;
            Originals = originals;
        }

        public long LinkIdValue { get; }
        public long ViewIdValue { get; }
        public string CtbPath { get; }
        public DateTime AppliedUtc { get; }
        public IReadOnlyList<CtbLayerSnapshot> Originals { get; }
    }

    /// <summary>
    /// The applies Restore CTB can undo, keyed by (link, view), kept in
    /// %AppData%\Garvavel\ctb-state.txt: a tab-separated "apply" line per entry followed by its
    /// "layer" lines (name last, as it may hold anything but a tab).
    /// </summary>
    public sealed class CtbApplyStateCache
    {
        private readonly string _path;

        /// <summary>
        /// The normal store sits under UserDataRoot.AppData(), in a Garvavel folder that Save
        /// creates on first write.
        /// </summary>
        public CtbApplyStateCache() : this(Path.Combine(UserDataRoot.AppData(), "Garvavel", "ctb-state.txt")) { }

        /// <summary>
        /// Takes any file path, so another location can be used instead of the user's data folder.
        /// </summary>
        internal CtbApplyStateCache(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Reads the file on every call and returns null when no entry has both ids.
        /// </summary>
        public CtbApplyEntry Get(long linkIdValue, long viewIdValue) =>
            Load().Find(e => e.LinkIdValue == linkIdValue && e.ViewIdValue == viewIdValue);

        /// <summary>
        /// A repeat apply on the same link and view keeps the originals already held: its own
        /// snapshots were taken over the first apply's colours. Layers not held yet are added.
        /// </summary>
        public void Record(CtbApplyEntry entry)
        {
            List<CtbApplyEntry> all = Load();
            int i = all.FindIndex(e => e.LinkIdValue == entry.LinkIdValue && e.ViewIdValue == entry.ViewIdValue);
            if (i >= 0)
            {
                // Starts from a copy of the held originals and adds only layers whose names are
                // new, compared case-insensitively. Held A,B plus new b,C gives A,B,C, with B
                // keeping the first apply's values.
                var originals = new List<CtbLayerSnapshot>(all[i].Originals);
                foreach (CtbLayerSnapshot s in entry.Originals)
                    if (!originals.Exists(o => string.Equals(o.LayerName, s.LayerName, StringComparison.OrdinalIgnoreCase)))
                        originals.Add(s);
                // The merged entry takes the new apply's CTB path and time but keeps the older
                // snapshots.
                entry = new CtbApplyEntry(entry.LinkIdValue, entry.ViewIdValue, entry.CtbPath, entry.AppliedUtc, originals);
                // Removing then appending moves the entry to the end of the file.
                all.RemoveAt(i);
            }
            all.Add(entry);
            Save(all);
        }

        public void Remove(long linkIdValue, long viewIdValue)
        {
            List<CtbApplyEntry> all = Load();
            // The file is written only when an entry was actually removed.
            if (all.RemoveAll(e => e.LinkIdValue == linkIdValue && e.ViewIdValue == viewIdValue) > 0) Save(all);
        }

        // A missing or unreadable file reads as no records, like the other settings files.
        private List<CtbApplyEntry> Load()
        {
            var all = new List<CtbApplyEntry>();
            // Any line that fails to parse throws, and the catch then drops every entry, not just
            // that line.
            try
            {
                if (!File.Exists(_path)) return all;
                // Layer lines attach to the most recent apply line; any that come before the first
                // apply line are skipped.
                List<CtbLayerSnapshot> originals = null;
                foreach (string line in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    // An apply line has 5 fields and a layer line has 6; a line with any other
                    // count is ignored.
                    string[] f = line.Split('\t');
                    if (f[0] == "apply" && f.Length == 5)
                    {
                        // The entry keeps this same list, so the layer lines that follow fill it
                        // after the entry is added.
                        originals = new List<CtbLayerSnapshot>();
                        all.Add(new CtbApplyEntry(long.Parse(f[1], CultureInfo.InvariantCulture), long.Parse(f[2], CultureInfo.InvariantCulture), f[4],
                            DateTime.Parse(f[3], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), originals));
                    }
                    else if (f[0] == "layer" && f.Length == 6 && originals != null)
                    {
                        originals.Add(new CtbLayerSnapshot(f[5], byte.Parse(f[1], CultureInfo.InvariantCulture), byte.Parse(f[2], CultureInfo.InvariantCulture),
                            byte.Parse(f[3], CultureInfo.InvariantCulture), int.Parse(f[4], CultureInfo.InvariantCulture)));
                    }
                }
            }
            catch (Exception) { all.Clear(); }
            return all;
        }

        private void Save(List<CtbApplyEntry> all)
        {
            var sb = new StringBuilder();
            foreach (CtbApplyEntry e in all)
            {
                // The "o" format with RoundtripKind in Load keeps the time's Kind, so a UTC time
                // reads back as UTC.
                sb.Append("apply\t").Append(e.LinkIdValue.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(e.ViewIdValue.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(e.AppliedUtc.ToString("o", CultureInfo.InvariantCulture)).Append('\t').Append(e.CtbPath).Append('\n');
                // Each layer line holds R, G, B, the lineweight index and then the name.
                foreach (CtbLayerSnapshot s in e.Originals)
                    sb.Append("layer\t").Append(s.R).Append('\t').Append(s.G).Append('\t').Append(s.B).Append('\t')
                      .Append(s.LineWeightIndex.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(s.LayerName).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // The whole file is rewritten on every save.
            File.WriteAllText(_path, sb.ToString(), Encoding.UTF8);
        }
    }
}
