/*
 * Compares two DXF exports of the same drawing, an original and a reversed one, and builds a list
 * of text changes keyed by entity handle. Parse reads TEXT, MTEXT, ATTRIB and ATTDEF entities from
 * ENTITIES and BLOCKS into records. Build pairs each reversed record with the original by handle
 * and copies only the groups that differ. It may then reset justification to 0, pin the insertion
 * point, or request the VIT_EN style. Handles present only in the reversed file are ignored, and
 * an exception stops the comparison and returns the edits gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Garvavel.Core.Dwg {

    /// <summary>
    /// Each Has flag says whether its values should be written; fields whose flag is false carry no
    /// change. StyleName matters only together with HasStyleOverride.
    /// </summary>
    public sealed class DwgTextEdit {
        public string Handle = "";
        public bool IsMText;
        public bool HasValue;   public string Value = "";
        public bool HasPoint10; public double X10, Y10, Z10;
        public bool Has71; public int V71;
        public bool Has72; public int V72;
        public bool Has73; public int V73;
        public bool Has74; public int V74;
        public string StyleName = "";
        public bool HasStyleOverride;
        public bool IsEmpty =>
            !HasValue && !HasPoint10 && !Has71 && !Has72 && !Has73 && !Has74 && !HasStyleOverride;
    }

    public static class DwgEditPlanBuilder {
        /// <summary>
        /// Style name requested for handles in the restyle set.
        /// </summary>
        public const string EnglishStyleName = "VIT_EN";

        /// <summary>
        /// All three optional collections are matched by handle. rightPinX10 gives an X for point
        /// 10, and restyleHandles asks for the VIT_EN style. Transliterated handles are excluded
        /// from the justification reset and from restyling.
        /// </summary>
        public static List<DwgTextEdit> Build(string originalDxfPath, string reversedDxfPath,
                                               IReadOnlyCollection<string> transliteratedHandles = null,
                                               IReadOnlyDictionary<string, double> rightPinX10 = null,
                                               IReadOnlyCollection<string> restyleHandles = null) {
            var edits = new List<DwgTextEdit>();
            try {
                Dictionary<string, Rec> orig = Parse(originalDxfPath);
                Dictionary<string, Rec> rev = Parse(reversedDxfPath);
                foreach (KeyValuePair<string, Rec> pr in rev) {
                    string h = pr.Key; Rec r = pr.Value;
                    if (!orig.TryGetValue(h, out Rec o)) continue;
                    var e = new DwgTextEdit {
                        Handle = h,
                        IsMText = string.Equals(r.Type, "MTEXT", StringComparison.OrdinalIgnoreCase)
                    };
                    // A value counts as changed when the reversed file has one and the original
                    // either lacks it or differs by ordinal comparison.
                    if (r.HasVal && (!o.HasVal || !string.Equals(o.Value, r.Value, StringComparison.Ordinal))) {
                        e.HasValue = true; e.Value = r.Value;
                    }
                    // Point 10 counts as changed only when both files have group 10 and some
                    // coordinate differs by more than 1e-7.
                    if (r.Has10 && o.Has10 &&
                        (Ne(o.X10, r.X10) || Ne(o.Y10, r.Y10) || Ne(o.Z10, r.Z10))) {
                        e.HasPoint10 = true; e.X10 = r.X10; e.Y10 = r.Y10; e.Z10 = r.Z10;
                    }
                    if (r.Has71 && (!o.Has71 || o.V71 != r.V71)) { e.Has71 = true; e.V71 = r.V71; }
                    if (r.Has72 && (!o.Has72 || o.V72 != r.V72)) { e.Has72 = true; e.V72 = r.V72; }
                    if (r.Has73 && (!o.Has73 || o.V73 != r.V73)) { e.Has73 = true; e.V73 = r.V73; }
                    if (r.Has74 && (!o.Has74 || o.V74 != r.V74)) { e.Has74 = true; e.V74 = r.V74; }

                    // Justification here is read from the reversed record. Vertical justification
                    // is group 73 for TEXT and group 74 for every other type.
                    bool hasHAlign = r.Has72 && r.V72 != 0;
                    bool hasVAlign = (r.Type == "TEXT") ? (r.Has73 && r.V73 != 0)
                                                        : (r.Has74 && r.V74 != 0);
                    bool isTransliterated = transliteratedHandles != null && transliteratedHandles.Contains(h);
                    bool pinApplied = false;
                    // A pinned X takes priority. With a changed value and an original point,
                    // justification goes to 0 and point 10 takes pinX with the original Y and Z.
                    // For example, an original (10, 5, 0) with pinX 3 gives (3, 5, 0).
                    if (rightPinX10 != null && rightPinX10.TryGetValue(h, out double pinX) &&
                        e.HasValue && o.Has10) {
                        e.Has72 = true; e.V72 = 0;
                        if (r.Type == "TEXT") { e.Has73 = true; e.V73 = 0; } else { e.Has74 = true; e.V74 = 0; }
                        e.HasPoint10 = true; e.X10 = pinX; e.Y10 = o.Y10; e.Z10 = o.Z10;
                        pinApplied = true;
                    } else if (!isTransliterated && e.HasValue && o.Has10 && (hasHAlign || hasVAlign)) {
                        e.Has72 = true; e.V72 = 0;
                        if (r.Type == "TEXT") { e.Has73 = true; e.V73 = 0; } else { e.Has74 = true; e.V74 = 0; }
                        e.HasPoint10 = true; e.X10 = o.X10; e.Y10 = o.Y10; e.Z10 = o.Z10;
                    }

                    // Restyling skips pinned and transliterated handles and applies even when the
                    // value did not change. Justification is judged from the original record here,
                    // and a non-zero original is reset to 0 at its own point 10.
                    if (restyleHandles != null && restyleHandles.Contains(h) && !pinApplied && !isTransliterated) {
                        e.HasStyleOverride = true;
                        e.StyleName = EnglishStyleName;
                        bool origHasHAlign = o.Has72 && o.V72 != 0;
                        bool origHasVAlign = (o.Type == "TEXT") ? (o.Has73 && o.V73 != 0)
                                                             : (o.Has74 && o.V74 != 0);
                        if (o.Has10 && (origHasHAlign || origHasVAlign)) {
                            e.Has72 = true; e.V72 = 0;
                            if (o.Type == "TEXT") { e.Has73 = true; e.V73 = 0; } else { e.Has74 = true; e.V74 = 0; }
                            e.HasPoint10 = true; e.X10 = o.X10; e.Y10 = o.Y10; e.Z10 = o.Z10;
                        }
                    }
                    // Entities with nothing to write are left out.
                    if (!e.IsEmpty) edits.Add(e);
                }
            } catch {
                // partial plan is acceptable
            }
            return edits;
        }

        /// <summary>
        /// Absolute tolerance: values 0.00000005 apart count as equal, while values 0.0000002 apart
        /// count as different.
        /// </summary>
        private static bool Ne(double a, double b) => Math.Abs(a - b) > 1e-7;

        /// <summary>
        /// Only groups 1, 10 and 71 to 74 set a Has flag. Groups 20 and 30 fill Y and Z without
        /// one.
        /// </summary>
        private sealed class Rec {
            public string Type = "";
            public string Value = "";
            public bool HasVal;
            public bool Has10; public double X10, Y10, Z10;
            public bool Has71; public int V71;
            public bool Has72; public int V72;
            public bool Has73; public int V73;
            public bool Has74; public int V74;
        }

        /// <summary>
        /// Returns one record per handle, taken from the first group 5. Entities without a handle
        /// are dropped, and a later entity with the same handle replaces the earlier one.
        /// </summary>
        private static Dictionary<string, Rec> Parse(string path) {
            var map = new Dictionary<string, Rec>(StringComparer.Ordinal);
            string[] L = ReadDxfLines(path);
            string section = ""; Rec rec = null; string handle = "";

            var mtextChunks = new StringBuilder();
            bool inTextEntity = false;
            // Runs at every group 0 and once at the end. For MTEXT, the group 3 chunks are placed
            // before the group 1 text, and only when a group 1 was seen.
            void Flush() {
                if (rec != null && handle.Length > 0) {
                    if (inTextEntity && mtextChunks.Length > 0 && rec.HasVal)
                        rec.Value = mtextChunks.ToString() + rec.Value;
                    map[handle] = rec;
                }
                rec = null; handle = "";
                mtextChunks.Clear();
                inTextEntity = false;
            }

            for (int i = 0; i + 1 < L.Length; i += 2) {
                string c = L[i].Trim(), v = L[i + 1];
                if (c == "0") {
                    Flush();
                    string tu = v.Trim();
                    if (tu.Equals("SECTION", StringComparison.OrdinalIgnoreCase)) {
                        section = (i + 3 < L.Length && L[i + 2].Trim() == "2") ? L[i + 3].Trim() : ""; continue;
                    }
                    if (tu.Equals("ENDSEC", StringComparison.OrdinalIgnoreCase)) { section = ""; continue; }
                    bool inRender = section.Equals("ENTITIES", StringComparison.OrdinalIgnoreCase)
                                 || section.Equals("BLOCKS", StringComparison.OrdinalIgnoreCase);
                    bool isText = tu.Equals("TEXT", StringComparison.OrdinalIgnoreCase)
                               || tu.Equals("MTEXT", StringComparison.OrdinalIgnoreCase)
                               || tu.Equals("ATTRIB", StringComparison.OrdinalIgnoreCase)
                               || tu.Equals("ATTDEF", StringComparison.OrdinalIgnoreCase);
                    if (inRender && isText) { rec = new Rec { Type = tu.ToUpperInvariant() }; inTextEntity = true; }
                    continue;
                }
                if (rec == null) continue;
                switch (c) {
                    case "5":  if (handle.Length == 0) handle = v.Trim(); break;
                    // Each group 1 overwrites the previous one, so the last one wins.
                    case "1":  rec.Value = v; rec.HasVal = true; break;
                    case "3":
                        // DXF MTEXT stores long text as group 3 chunks ahead of the final group 1
                        // part, and the chunks are kept in order.
                        if (rec.Type == "MTEXT") mtextChunks.Append(v);
                        break;
                    case "10": rec.Has10 = true; rec.X10 = D(v); break;
                    case "20": rec.Y10 = D(v); break;
                    case "30": rec.Z10 = D(v); break;
                    case "71": rec.Has71 = true; rec.V71 = I(v); break;
                    case "72": rec.Has72 = true; rec.V72 = I(v); break;
                    case "73": if (rec.Type == "TEXT") { rec.Has73 = true; rec.V73 = I(v); } break;
                    case "74": if (rec.Type != "TEXT") { rec.Has74 = true; rec.V74 = I(v); } break;
                }
            }
            Flush();
            return map;
        }

        /// <summary>
        /// Unparsable numbers become 0 instead of failing.
        /// </summary>
        private static double D(string s) =>
            double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double r) ? r : 0;
        private static int I(string s) =>
            int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : 0;

        /// <summary>
        /// Decodes the whole file as UTF-8 when every byte sequence is valid, otherwise with
        /// GarvavelEncodings.Hebrew1255. The text is then split on CRLF, CR or LF.
        /// </summary>
        private static string[] ReadDxfLines(string path) {
            byte[] raw = File.ReadAllBytes(path);
            Encoding enc = IsStrictUtf8(raw) ? new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
                                             : GarvavelEncodings.Hebrew1255;
            return enc.GetString(StripBom(raw, enc)).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }
        /// <summary>
        /// A UTF-8 byte order mark is removed only when decoding as UTF-8; with the fallback
        /// encoding the bytes stay as read.
        /// </summary>
        private static byte[] StripBom(byte[] data, Encoding enc) {
            if (enc is UTF8Encoding && data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) {
                var b = new byte[data.Length - 3]; Array.Copy(data, 3, b, 0, b.Length); return b;
            }
            return data;
        }
        /// <summary>
        /// Validity is tested by a decode that throws on bad bytes. A failure is logged with reason
        /// plan_unavailable before returning false.
        /// </summary>
        private static bool IsStrictUtf8(byte[] data) {
            try { new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(data); return true; }
            catch (Exception ex) { Diagnostics.Diag.Error("fix_text", "dwg", Diagnostics.DiagReason.plan_unavailable, ex); return false; }
        }
    }
}
