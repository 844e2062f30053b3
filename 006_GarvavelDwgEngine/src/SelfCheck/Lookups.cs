/*
 * Answers symbol-table questions by decoding records found in an IndObjects map. Meta is the
 * shared path: it looks up a handle, decodes it through VanillaRecord.DecodeMetaBounded and throws
 * IndException on a miss, a failure or a timeout. Styles, ControlEntries and HasField each start
 * from a control or entity handle and follow its TableEntries or XDict through further Meta calls.
 */
using System.Linq;

namespace Garvavel.DwgEngine.SelfCheck;

internal static class Lookups
{
    private const string FieldEntry = "ACAD_FIELD";

    private static DecodedMeta Meta(string version, System.Text.Encoding enc, IndObjects o, ulong h)
    {
        // A handle absent from the map throws rather than yielding an empty result.
        int i = o.IndexOf(h);
        if (i < 0)
        {
            throw new IndException($"record {h:X} is not in the object map");
        }

        // Bounded, so a hostile file cannot freeze the self-check.
        var r = VanillaRecord.DecodeMetaBounded(version, enc, o.Get(i));
        // A timeout and a decode failure both throw, and the message tells them apart.
        if (!r.Ok)
        {
            throw new IndException($"vanilla decode of {h:X} " + (r.Status == BoundedStatus.TimedOut
                     ? "timed out"
                     : "failed: " + r.Error?.Message));
        }
        return r.Value!;
    }

    /// <summary>The named STYLE_CONTROL entries, INDEPENDENTLY (table order preserved, first wins).</summary>
    public static System.Collections.Generic.Dictionary<string, ulong> Styles(
        string version,
        System.Text.Encoding enc,
        IndObjects o,
        ulong styleControl,
        out System.Collections.Generic.HashSet<ulong> unnamed)
    {
        // Keys are case-insensitive, so of two names differing only in case the first entry in
        // table order keeps the slot.
        var map = new System.Collections.Generic.Dictionary<string, ulong>(System.StringComparer.OrdinalIgnoreCase);
        unnamed = new System.Collections.Generic.HashSet<ulong>();
        if (styleControl == 0)
        {
            throw new IndException("the header names no STYLE_CONTROL object");
        }

        foreach (var h in Meta(version, enc, o, styleControl).TableEntries)
        {
            // Zero handles and handles missing from the map are skipped and appear in neither map
            // nor unnamed.
            if (h == 0 || o.IndexOf(h) < 0)
            {
                continue;
            }

            var m = Meta(version, enc, o, h);
            // Entries with a null or empty name are collected in unnamed instead of the map.
            if (string.IsNullOrEmpty(m.Name))
            {
                unnamed.Add(h);
                continue;
            }

            if (!map.ContainsKey(m.Name))
            {
                map[m.Name] = h;
            }
        }

        return map;
    }

    /// <summary>Entry handles of a symbol-table control, in table order.</summary>
    public static System.Collections.Generic.List<ulong> ControlEntries(
        string version, System.Text.Encoding enc, IndObjects o, ulong control)
    {
        return Meta(version, enc, o, control).TableEntries;
    }

    /// <summary>True if the record's own extension dictionary holds an ACAD_FIELD entry.</summary>
    public static bool HasField(string version, System.Text.Encoding enc, IndObjects o, ulong text)
    {
        var m = Meta(version, enc, o, text);
        // A missing extension dictionary is treated as handle 0, giving false.
        ulong xd = m.XDict ?? 0;
        if (xd == 0 || o.IndexOf(xd) < 0)
        {
            return false;
        }

        // The entry name is matched without regard to case.
        return Meta(version, enc, o, xd).DictKeys.Any(k => string.Equals(k, FieldEntry, System.StringComparison.OrdinalIgnoreCase));
    }
}
