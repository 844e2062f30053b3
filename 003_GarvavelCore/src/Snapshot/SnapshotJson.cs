using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Garvavel.Core.Mcp;

namespace Garvavel.Core.Snapshot
{
    /// <summary>
    /// Writes a <see cref="SnapshotDocument"/> as compact JSON with camelCase keys, every field
    /// present: an unknown value is written as null or an empty list, never left out or invented.
    /// </summary>
    public static class SnapshotJson
    {
        public static string Serialize(SnapshotDocument d)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            Str(sb, "schema", d.Schema).Append(',');
            Str(sb, "key", d.Key).Append(',');
            Str(sb, "writtenUtc", d.WrittenUtc).Append(',');
            Bool(sb, "truncated", d.Truncated).Append(',');
            List(sb, "truncatedSections", d.TruncatedSections, (b, s) => Val(b, s)).Append(',');
            Key(sb, "warningsCount").Append(d.WarningsCount.ToString(CultureInfo.InvariantCulture)).Append(',');
            Key(sb, "identity");
            SnapshotIdentity i = d.Identity ?? new SnapshotIdentity();
            sb.Append('{');
            Str(sb, "title", i.Title).Append(',');
            Str(sb, "kind", i.Kind).Append(',');
            Str(sb, "path", i.Path).Append(',');
            Str(sb, "cloudRegion", i.CloudRegion).Append(',');
            Str(sb, "cloudProjectGuid", i.CloudProjectGuid).Append(',');
            Str(sb, "cloudModelGuid", i.CloudModelGuid).Append(',');
            Str(sb, "revitVersion", i.RevitVersion).Append(',');
            Str(sb, "creationGuid", i.CreationGuid).Append(',');
            Bool(sb, "workshared", i.Workshared).Append(',');
            Str(sb, "centralPath", i.CentralPath).Append(',');
            Str(sb, "lastSaveUtc", i.LastSaveUtc);
            sb.Append("},");
            List(sb, "links", d.Links, (b, l) =>
            {
                b.Append('{'); Str(b, "name", l.Name).Append(','); Str(b, "path", l.Path).Append(',');
                Str(b, "format", l.Format).Append(','); Str(b, "status", l.Status).Append(',');
                Bool(b, "loaded", l.Loaded).Append('}');
            }).Append(',');
            List(sb, "levels", d.Levels, (b, l) =>
            {
                b.Append('{'); Str(b, "name", l.Name).Append(','); Measure(b, "elevation", l.Elevation).Append('}');
            }).Append(',');
            List(sb, "rooms", d.Rooms, (b, r) =>
            {
                b.Append('{'); Str(b, "number", r.Number).Append(','); Str(b, "name", r.Name).Append(',');
                Str(b, "level", r.Level).Append(','); Measure(b, "area", r.Area).Append(',');
                Measure(b, "perimeter", r.Perimeter).Append(','); Measure(b, "volume", r.Volume).Append('}');
            }).Append(',');
            List(sb, "areas", d.Areas, (b, a) =>
            {
                b.Append('{'); Str(b, "scheme", a.Scheme).Append(','); Str(b, "number", a.Number).Append(',');
                Str(b, "name", a.Name).Append(','); Measure(b, "area", a.Area).Append('}');
            }).Append(',');
            List(sb, "sheets", d.Sheets, (b, s) =>
            {
                b.Append('{'); Str(b, "number", s.Number).Append(','); Str(b, "name", s.Name).Append('}');
            }).Append(',');
            List(sb, "schedules", d.Schedules, (b, s) =>
            {
                b.Append('{'); Str(b, "name", s.Name).Append(',');
                List(b, "columns", s.Columns, (b2, c) => Val(b2, c)).Append(',');
                List(b, "rows", s.Rows, (b2, row) =>
                {
                    b2.Append('[');
                    for (int k = 0; row != null && k < row.Count; k++) { if (k > 0) b2.Append(','); Val(b2, row[k]); }
                    b2.Append(']');
                }).Append(',');
                Key(b, "rowCount").Append(s.RowCount.ToString(CultureInfo.InvariantCulture)).Append(',');
                Bool(b, "truncated", s.Truncated).Append('}');
            });
            return sb.Append('}').ToString();
        }

        private static StringBuilder Key(StringBuilder sb, string key) => sb.Append('"').Append(key).Append("\":");

        private static StringBuilder Val(StringBuilder sb, string value) =>
            value == null ? sb.Append("null") : sb.Append('"').Append(BridgeQueue.Esc(value)).Append('"');

        private static StringBuilder Str(StringBuilder sb, string key, string value) => Val(Key(sb, key), value);

        private static StringBuilder Bool(StringBuilder sb, string key, bool value) => Key(sb, key).Append(value ? "true" : "false");

        private static StringBuilder Measure(StringBuilder sb, string key, SnapshotMeasure m)
        {
            Key(sb, key).Append("{\"raw\":");
            double? raw = m == null ? null : m.Raw;
            if (raw.HasValue && !double.IsNaN(raw.Value) && !double.IsInfinity(raw.Value))
                sb.Append(raw.Value.ToString("R", CultureInfo.InvariantCulture));
            else sb.Append("null");
            sb.Append(',');
            return Str(sb, "text", m == null ? null : m.Text).Append('}');
        }

        private static StringBuilder List<T>(StringBuilder sb, string key, List<T> items, System.Action<StringBuilder, T> write)
        {
            Key(sb, key).Append('[');
            for (int k = 0; items != null && k < items.Count; k++)
            {
                if (k > 0) sb.Append(',');
                write(sb, items[k]);
            }
            return sb.Append(']');
        }
    }
}
