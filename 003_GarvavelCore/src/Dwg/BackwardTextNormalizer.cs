/*
 * Plans edits to DXF group-code/value line pairs so that TEXT, ATTRIB and ATTDEF entities in the
 * ENTITIES or BLOCKS sections that carry the backward flag (bit 2 of group 71) become ordinary
 * forward text. Compute walks the lines two at a time and gathers each entity's groups into a Rec.
 * Finish then checks whether the entity's value line is in one of the caller's index sets, and if
 * so moves the insertion point, resets justification and clears the flag. The Plan holds only line
 * indexes and replacement strings, and Apply writes them into the line array and returns a new
 * list. Every index refers to the array given to Compute, so Apply needs that same, unshifted
 * array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Garvavel.Core.Dwg {
    public static class BackwardTextNormalizer {

        /// <summary>
        /// Estimated width of one character cell as a fraction of text height. Finish multiplies it
        /// by the cell count, the height (group 40) and the width factor (group 41) to estimate how
        /// long the rendered string is.
        /// </summary>
        public const double CellPerHeight = 0.9047619047619048;
        /// <summary>
        /// Bounds, as multiples of the estimated width, for how far apart points 10 and 11 of a
        /// right-justified entity may be. Outside them the entity is counted as skipped and is not
        /// moved.
        /// </summary>
        private const double SanityMin = 0.45;
        private const double SanityMax = 1.80;

        /// <summary>
        /// Replaces the whole line at LineIndex. Every edit Finish emits points at a value line,
        /// never at a group-code line.
        /// </summary>
        public readonly struct Edit {
            public Edit(int lineIndex, string newValue) {
                this.LineIndex = lineIndex;
                this.NewValue = newValue;
            }
            public int LineIndex { get; }
            public string NewValue { get; }
        }
        /// <summary>
        /// A group code and its value to insert after AfterLineIndex. Apply puts CodeLine directly
        /// above ValueLine.
        /// </summary>
        public readonly struct Insertion {
            public Insertion(int afterLineIndex, string codeLine, string valueLine) {
                this.AfterLineIndex = afterLineIndex;
                this.CodeLine = codeLine;
                this.ValueLine = valueLine;
            }
            public int AfterLineIndex { get; }
            public string CodeLine { get; }
            public string ValueLine { get; }
        }
        /// <summary>
        /// Normalized counts entities whose backward flag gets cleared, and NormalizedKept counts
        /// the part of those taken from the kept set. Skipped counts entities that matched a set
        /// and were backward but whose justification could not be converted.
        /// </summary>
        public sealed class Plan {
            public int Normalized { get; internal set; }
            public int Skipped { get; internal set; }
            public int NormalizedKept { get; internal set; }
            public List<Edit> Edits { get; } = new List<Edit>();
            public List<Insertion> Insertions { get; } = new List<Insertion>();
        }

        /// <summary>
        /// Overload without a kept set, so only reversed value lines are considered.
        /// </summary>
        public static Plan Compute(string[] lines, HashSet<int> reversedValueLines) => Compute(lines, reversedValueLines, null);
        public static Plan Compute(string[] lines, HashSet<int> reversedValueLines,
                                   HashSet<int> hebrewKeptValueLines) {
            Plan plan = new Plan();
            bool hasRev = reversedValueLines != null && reversedValueLines.Count > 0;
            bool hasKept = hebrewKeptValueLines != null && hebrewKeptValueLines.Count > 0;
            // Unless at least one set has entries, the plan is returned empty; a null lines array
            // also gives an empty plan.
            if (lines == null || (!hasRev && !hasKept)) return plan;

            string section = "";
            Rec rec = null;
            // DXF text alternates group-code and value lines, so even indexes hold codes and i + 1
            // holds the value. A trailing unpaired line is ignored.
            for (int i = 0; i + 1 < lines.Length; i += 2) {
                string code = lines[i].Trim();
                string value = lines[i + 1];

                // Group 0 starts a new object, so the entity collected so far is finished before
                // anything else happens.
                if (code == "0") {
                    Finish(rec, lines, reversedValueLines, hebrewKeptValueLines, plan);
                    rec = null;
                    string tu = value.Trim();
                    if (tu.Equals("SECTION", StringComparison.OrdinalIgnoreCase)) {
                        // A SECTION record is expected to be followed by group 2 with the section
                        // name. Otherwise the name becomes empty and no entity is collected until
                        // the next named section.
                        section = (i + 3 < lines.Length && lines[i + 2].Trim() == "2")
                                  ? lines[i + 3].Trim() : "";
                        continue;
                    }
                    if (tu.Equals("ENDSEC", StringComparison.OrdinalIgnoreCase)) { section = ""; continue; }
                    bool inRender = section.Equals("ENTITIES", StringComparison.OrdinalIgnoreCase)
                                 || section.Equals("BLOCKS", StringComparison.OrdinalIgnoreCase);
                    bool isText = tu.Equals("TEXT", StringComparison.OrdinalIgnoreCase)
                               || tu.Equals("ATTRIB", StringComparison.OrdinalIgnoreCase)
                               || tu.Equals("ATTDEF", StringComparison.OrdinalIgnoreCase);
                    // Only text entities inside ENTITIES or BLOCKS get a Rec. Any other object
                    // leaves rec null, so its groups are skipped below.
                    if (inRender && isText) rec = new Rec { Type = tu.ToUpperInvariant() };
                    continue;
                }
                if (rec == null) continue;

                switch (code) {
                    case "1":
                        // Only the first group 1 is kept. Its index is the line the caller's sets
                        // are matched against.
                        if (rec.ValueLine < 0) rec.ValueLine = i + 1;
                        break;
                    // An unparsable height leaves 0, which Finish rejects.
                    case "40": TryDouble(value, out double h); rec.Height = h; break;
                    // A zero, negative or unparsable width factor falls back to 1.0.
                    case "41": TryDouble(value, out double f); rec.WidthFactor = (f <= 0) ? 1.0 : f; break;
                    case "50": TryDouble(value, out double r); rec.RotationDeg = r; break;
                    case "71": rec.Idx71 = i + 1; TryInt(value, out rec.Val71); break;
                    case "72": rec.Idx72 = i + 1; TryInt(value, out rec.Val72); break;
                    // Vertical justification is group 73 for TEXT but group 74 for ATTRIB and
                    // ATTDEF, so each code is read only for its own type.
                    case "73": if (rec.Type == "TEXT")  { rec.IdxV = i + 1; TryInt(value, out rec.ValV); } break;
                    case "74": if (rec.Type != "TEXT")  { rec.IdxV = i + 1; TryInt(value, out rec.ValV); } break;
                    // The line indexes of groups 10 and 20 are kept so EmitPoint can rewrite them.
                    // Point 11 is only read, and Has11 is set by its X group alone.
                    case "10": rec.Idx10 = i + 1; TryDouble(value, out rec.X10); break;
                    case "20": rec.Idx20 = i + 1; TryDouble(value, out rec.Y10); break;
                    case "11": TryDouble(value, out rec.X11); rec.Has11 = true; break;
                    case "21": TryDouble(value, out rec.Y11); break;
                }
            }
            // An entity still open when the lines run out is finished here.
            Finish(rec, lines, reversedValueLines, hebrewKeptValueLines, plan);
            return plan;
        }

        /// <summary>
        /// Decides one entity. It returns with no change when data is missing, the entity is in
        /// neither set, or the entity is not backward. It counts Skipped when the justification
        /// cannot be converted, and otherwise adds edits and counts Normalized.
        /// </summary>
        private static void Finish(Rec rec, string[] lines, HashSet<int> reversedValueLines,
                                   HashSet<int> hebrewKeptValueLines, Plan plan) {
            if (rec == null || rec.ValueLine < 0) return;
            if (rec.Idx10 < 0 || rec.Idx20 < 0) return;
            if (rec.Height <= 0) return;

            bool inRev = reversedValueLines != null && reversedValueLines.Contains(rec.ValueLine);
            // A value line found in both sets is treated as reversed only, so the run reversal
            // below applies just to the kept set.
            bool inKept = !inRev && hebrewKeptValueLines != null && hebrewKeptValueLines.Contains(rec.ValueLine);
            if (!inRev && !inKept) return;

            // Bit 2 of group 71 is the DXF backward (mirrored in X) flag. An entity without that
            // bit, or without group 71, is left untouched.
            bool mirroredX = rec.Idx71 >= 0 && (rec.Val71 & 2) != 0;
            if (!mirroredX) return;

            double rad = rec.RotationDeg * Math.PI / 180.0;
            // Unit vector along the rotated baseline, used to move points in the text direction.
            double ux = Math.Cos(rad), uy = Math.Sin(rad);

            string visualValue = lines[rec.ValueLine];
            // Example: 4 cells at height 2.5 with width factor 1 give a width of about 4 × 0.905 ×
            // 2.5 ≈ 9.05.
            double width = CountCells(visualValue) * CellPerHeight * rec.Height * rec.WidthFactor;

            bool handled = false;
            switch (rec.Val72) {
                // Left justification with vertical value 0 moves the insertion point back one
                // estimated width along the baseline. With the width above at rotation 0, an X10
                // of 10 becomes about 0.95.
                case 0:
                    if (rec.ValV == 0) {
                        if (width <= 0) { plan.Skipped++; return; }
                        EmitPoint(plan, rec, rec.X10 - width * ux, rec.Y10 - width * uy);
                        handled = true;
                    }
                    break;
                // Center (1) and middle (4) keep point 10 as it is, and only the flag is cleared
                // later.
                case 1:
                case 4:
                    handled = true;
                    break;
                case 2:
                    // Right justification is converted only when point 11 exists and the vertical
                    // value is 0 or 1. Anything else falls through to Skipped.
                    if (rec.Has11 && (rec.ValV == 0 || rec.ValV == 1)) {
                        // Signed distance from point 10 to point 11, measured along the baseline.
                        // With a width of 9.05 its size must lie between about 4.07 and 16.29.
                        double dx = (rec.X11 - rec.X10) * ux + (rec.Y11 - rec.Y10) * uy;
                        double dist = Math.Abs(dx);
                        if (width <= 0 || dist < SanityMin * width || dist > SanityMax * width) {
                            plan.Skipped++; return;
                        }
                        // Point 10 moves to point 11's projection only when 11 lies behind it.
                        // Justification is then reset to 0 so that point 10 alone places the text.
                        if (dx < 0) EmitPoint(plan, rec, rec.X10 + dx * ux, rec.Y10 + dx * uy);
                        if (rec.Idx72 >= 0) plan.Edits.Add(new Edit(rec.Idx72, FormatInt(0)));
                        if (rec.IdxV >= 0 && rec.ValV != 0) plan.Edits.Add(new Edit(rec.IdxV, FormatInt(0)));
                        handled = true;
                    }
                    break;
            }

            // Other horizontal values, left justification with a non-zero vertical value, and
            // right justification without point 11 all end here as skipped, with no edits.
            if (!handled) { plan.Skipped++; return; }

            if (inKept) {
                // Values containing %% codes are left as they are, because run reversal would turn
                // e.g. %%c25 into 52c%%.
                if (visualValue.IndexOf("%%", StringComparison.Ordinal) < 0) {
                    string reversed = ReverseLtrRuns(visualValue);
                    // An edit is added only when reversal actually changes the text.
                    if (!string.Equals(reversed, visualValue, StringComparison.Ordinal))
                        plan.Edits.Add(new Edit(rec.ValueLine, reversed));
                }
                plan.NormalizedKept++;
            }

            // Clears only bit 2 and keeps the other flag bits, e.g. 6 becomes 4.
            plan.Edits.Add(new Edit(rec.Idx71, FormatInt(rec.Val71 & ~2)));
            plan.Normalized++;
        }

        /// <summary>
        /// Reverses each maximal run of ASCII letters, digits and . , - / : + % where it stands,
        /// leaving every other character in place. For example, "ab 12.5" becomes "ba 5.21".
        /// </summary>
        public static string ReverseLtrRuns(string s) {
            if (string.IsNullOrEmpty(s)) return s;
            char[] a = s.ToCharArray();
            int i = 0;
            while (i < a.Length) {
                if (!IsLtrRunChar(a[i])) { i++; continue; }
                int j = i;
                while (j < a.Length && IsLtrRunChar(a[j])) j++;
                Array.Reverse(a, i, j - i);
                i = j;
            }
            return new string(a);
        }
        private static bool IsLtrRunChar(char c) =>
            (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
            c == '.' || c == ',' || c == '-' || c == '/' || c == ':' || c == '+' || c == '%';

        /// <summary>
        /// Rewrites the X and Y value lines of point 10; Z is not touched.
        /// </summary>
        private static void EmitPoint(Plan plan, Rec rec, double x, double y) {
            plan.Edits.Add(new Edit(rec.Idx10, FormatDouble(x)));
            plan.Edits.Add(new Edit(rec.Idx20, FormatDouble(y)));
        }

        /// <summary>
        /// Writes every edit into the caller's own array before copying it. It then inserts pairs
        /// from the highest AfterLineIndex down so that lower indexes stay valid. Value and code
        /// are both inserted at the same position, which leaves the code line on top.
        /// Plan.Insertions is re-sorted in place.
        /// </summary>
        public static List<string> Apply(string[] lines, Plan plan) {
            foreach (Edit e in plan.Edits) lines[e.LineIndex] = e.NewValue;
            var result = new List<string>(lines);
            plan.Insertions.Sort((a, b) => b.AfterLineIndex.CompareTo(a.AfterLineIndex));
            foreach (Insertion ins in plan.Insertions) {
                result.Insert(ins.AfterLineIndex + 1, ins.ValueLine);
                result.Insert(ins.AfterLineIndex + 1, ins.CodeLine);
            }
            return result;
        }

        /// <summary>
        /// Counts rendered character cells. %%u and %%o take none, %%c, %%d, %%p and %%% take one,
        /// and %% followed by up to three digits takes one. For example, "%%c25" counts 3 and
        /// "%%1234" counts 2. Any other %% sequence counts each of its characters.
        /// </summary>
        public static int CountCells(string value) {
            if (string.IsNullOrEmpty(value)) return 0;
            int cells = 0, i = 0;
            while (i < value.Length) {
                if (value[i] == '%' && i + 2 < value.Length && value[i + 1] == '%') {
                    char c = value[i + 2];
                    if (c == 'u' || c == 'U' || c == 'o' || c == 'O') { i += 3; continue; }
                    if (c == 'c' || c == 'C' || c == 'd' || c == 'D' || c == 'p' || c == 'P' || c == '%') {
                        cells++; i += 3; continue;
                    }
                    if (c >= '0' && c <= '9') {
                        int j = i + 2, n = 0;
                        while (j < value.Length && n < 3 && value[j] >= '0' && value[j] <= '9') { j++; n++; }
                        cells++; i = j; continue;
                    }
                }
                cells++; i++;
            }
            return cells;
        }

        /// <summary>
        /// Invariant culture with one to sixteen decimals: 10 gives "10.0" and 0.95 gives "0.95".
        /// </summary>
        private static string FormatDouble(double v) => v.ToString("0.0###############", CultureInfo.InvariantCulture);
        /// <summary>
        /// Right-aligned in a six-character field, so 0 becomes five spaces followed by 0.
        /// </summary>
        private static string FormatInt(int v) => string.Format(CultureInfo.InvariantCulture, "{0,6}", v);
        /// <summary>
        /// On a parse failure the out value is 0.
        /// </summary>
        private static bool TryInt(string s, out int v) =>
            int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
        private static bool TryDouble(string s, out double v) =>
            double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        /// <summary>
        /// Index fields hold the value-line index of a group, with -1 meaning the group was not
        /// seen. Height starts at -1 so that an entity without group 40 is rejected.
        /// </summary>
        private sealed class Rec {
            public string Type = "";
            public int ValueLine = -1;
            public int Idx71 = -1, Idx72 = -1, IdxV = -1;
            public int Val71, Val72, ValV;
            public int Idx10 = -1, Idx20 = -1;
            public double X10, Y10, X11, Y11;
            public double Height = -1, WidthFactor = 1.0, RotationDeg;
            public bool Has11;
        }
    }
}
