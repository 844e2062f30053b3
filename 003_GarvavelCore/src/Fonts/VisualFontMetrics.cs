using System.Collections.Generic;

namespace Garvavel.Core.Fonts
{
    /// <summary>
    /// Advance widths (design units, 2048 per em) of the glyphs the RTL text style renders,
    /// used to estimate the width of a string. Codepoints missing from the table fall back to
    /// an average advance, so the result is an estimate; callers should bound any correction
    /// they derive from it.
    /// </summary>
    public static class VisualFontMetrics
    {
        /// <summary>Design units per em.</summary>
        public const int UnitsPerEm = 2048;

        /// <summary>Fallback advance for codepoints not in the table and for special characters.</summary>
        public const int AverageAdvance = 1061;

        /// <summary>Scale applied by <see cref="MeasureRendered"/>.</summary>
        public const double CapScale = 1.5058823529411764;

        /// <summary>Advance used for a space character.</summary>
        public const int RenderedSpaceAdvance = 683;

        /// <summary>Natural advance per codepoint, in design units.</summary>
        private static readonly Dictionary<int, int> Advances = new Dictionary<int, int>
        {
            { 32, 420 },
            { 33, 736 },
            { 34, 1009 },
            { 35, 1022 },
            { 36, 1020 },
            { 37, 1020 },
            { 38, 1357 },
            { 39, 556 },
            { 40, 736 },
            { 41, 736 },
            { 42, 736 },
            { 43, 1022 },
            { 44, 1280 },
            { 45, 734 },
            { 46, 736 },
            { 47, 736 },
            { 48, 1022 },
            { 49, 1022 },
            { 50, 1022 },
            { 51, 1022 },
            { 52, 1022 },
            { 53, 1022 },
            { 54, 1022 },
            { 55, 1022 },
            { 56, 1022 },
            { 57, 1022 },
            { 58, 736 },
            { 59, 1020 },
            { 60, 1022 },
            { 61, 1022 },
            { 62, 1022 },
            { 63, 736 },
            { 64, 1653 },
            { 65, 1219 },
            { 66, 1126 },
            { 67, 1098 },
            { 68, 1214 },
            { 69, 1016 },
            { 70, 979 },
            { 71, 1194 },
            { 72, 1339 },
            { 73, 610 },
            { 74, 625 },
            { 75, 1184 },
            { 76, 975 },
            { 77, 1651 },
            { 78, 1329 },
            { 79, 1229 },
            { 80, 1071 },
            { 81, 1229 },
            { 82, 1149 },
            { 83, 975 },
            { 84, 1128 },
            { 85, 1339 },
            { 86, 1331 },
            { 87, 1741 },
            { 88, 1260 },
            { 89, 1217 },
            { 90, 1071 },
            { 91, 736 },
            { 92, 736 },
            { 93, 734 },
            { 94, 1022 },
            { 95, 802 },
            { 96, 653 },
            { 97, 1305 },
            { 98, 734 },
            { 99, 1013 },
            { 100, 734 },
            { 101, 1305 },
            { 102, 1020 },
            { 103, 1020 },
            { 104, 734 },
            { 105, 734 },
            { 106, 1305 },
            { 107, 1020 },
            { 108, 1020 },
            { 109, 1016 },
            { 110, 1305 },
            { 111, 1305 },
            { 112, 1026 },
            { 113, 736 },
            { 114, 1020 },
            { 115, 1020 },
            { 116, 1307 },
            { 117, 731 },
            { 118, 1299 },
            { 119, 556 },
            { 120, 1305 },
            { 121, 1305 },
            { 122, 734 },
            { 123, 732 },
            { 124, 589 },
            { 125, 732 },
            { 126, 999 },
            { 1488, 1307 },
            { 1489, 1013 },
            { 1490, 734 },
            { 1491, 1020 },
            { 1492, 1299 },
            { 1493, 731 },
            { 1494, 734 },
            { 1495, 1305 },
            { 1496, 1305 },
            { 1497, 734 },
            { 1498, 1020 },
            { 1499, 1020 },
            { 1500, 1020 },
            { 1501, 1305 },
            { 1502, 1305 },
            { 1503, 734 },
            { 1504, 734 },
            { 1505, 1305 },
            { 1506, 1020 },
            { 1507, 1020 },
            { 1508, 1026 },
            { 1509, 1023 },
            { 1510, 1016 },
            { 1511, 1305 },
            { 1512, 1020 },
            { 1513, 1305 },
            { 1514, 1280 },
            { 1523, 515 },
            { 1524, 736 }
        };

        /// <summary>
        /// Width of a string at the given text height. <paramref name="widthFactor"/> is the
        /// style's width factor, applied on top.
        /// </summary>
        public static double MeasureString(string s, double height, double widthFactor = 1.0)
        {
            // Empty text and non-positive heights measure zero, so callers never divide by a
            // negative height.
            if (string.IsNullOrEmpty(s) || height <= 0)
            {
                return 0.0;
            }

            long units = 0;
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];

                // AutoCAD %% escapes: toggles take no width, a special or coded character
                // counts as one glyph of average width.
                if (c == '%' && i + 2 < s.Length && s[i + 1] == '%')
                {
                    // Only a complete three-character "%%x" is an escape. A trailing "%%" falls
                    // through and counts as two ordinary '%' glyphs.
                    char esc = s[i + 2];
                    if (esc == 'u' || esc == 'U' || esc == 'o' || esc == 'O')
                    {
                        // Underline / overline toggles carry no width — skip the escape only.
                        i += 3;
                        continue;
                    }

                    if (esc == 'c' || esc == 'C' || esc == 'd' || esc == 'D' || esc == 'p' || esc == 'P' || esc == '%')
                    {
                        // A single character.
                        units += AverageAdvance;
                        i += 3;
                        continue;
                    }

                    if (esc >= '0' && esc <= '9')
                    {
                        // %%nnn — a decimal character code; skip the digits too.
                        int w = i + 2;
                        // At most three digits are consumed. "%%1234" is one coded glyph followed
                        // by a literal '4'.
                        while (w < s.Length && w - (i + 2) < 3 && s[w] >= '0' && s[w] <= '9')
                        {
                            w++;
                        }

                        units += AverageAdvance;
                        i = w;
                        continue;
                    }
                }

                // Spaces use the rendered advance of 683, not the table's 420 for codepoint 32.
                if (c == ' ')
                {
                    units += RenderedSpaceAdvance;
                    i++;
                    continue;
                }

                // Each UTF-16 char is looked up separately, so a surrogate pair counts as two
                // average glyphs.
                units += Advances.TryGetValue(c, out int value) ? value : AverageAdvance;
                i++;
            }

            // Units convert to drawing units per em. For example, "AB" at height 2.5 gives
            // (1219+1126)·2.5/2048 ≈ 2.862.
            return (units * height / UnitsPerEm) * widthFactor;
        }

        /// <summary>
        /// <see cref="MeasureString"/> scaled by <see cref="CapScale"/>.
        /// </summary>
        public static double MeasureRendered(string s, double height, double widthFactor = 1.0)
        {
            // For example, a string measuring 10.0 reports 10.0·1.50588 ≈ 15.06.
            return MeasureString(s, height, widthFactor) * CapScale;
        }

        /// <summary>
        /// Fraction of measured characters whose advance is known from the table — i.e. how
        /// much of a string is NOT answered by the "average" fallback. Special and coded
        /// escapes count as known; underline/overline toggles are not counted at all.
        /// </summary>
        public static double KnownFraction(string s)
        {
            // Empty text reports 0, meaning nothing is known, rather than fully known.
            if (string.IsNullOrEmpty(s))
            {
                return 0.0;
            }

            int total = 0;
            int known = 0;
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '%' && i + 2 < s.Length && s[i + 1] == '%')
                {
                    char esc = s[i + 2];
                    if (esc == 'u' || esc == 'U' || esc == 'o' || esc == 'O')
                    {
                        i += 3;
                        continue;
                    }

                    if (esc == 'c' || esc == 'C' || esc == 'd' || esc == 'D' || esc == 'p' || esc == 'P' || esc == '%')
                    {
                        total++;
                        known++;
                        i += 3;
                        continue;
                    }

                    if (esc >= '0' && esc <= '9')
                    {
                        int w = i + 2;
                        while (w < s.Length && w - (i + 2) < 3 && s[w] >= '0' && s[w] <= '9')
                        {
                            w++;
                        }

                        total++;
                        known++;
                        i = w;
                        continue;
                    }
                }

                total++;
                // Spaces count as known because codepoint 32 is in the table, even though
                // MeasureString ignores that entry.
                if (Advances.ContainsKey(c))
                {
                    known++;
                }
                i++;
            }

            // The total can stay zero when the string holds only underline/overline toggles, for
            // example "%%u".
            return total == 0 ? 0.0 : (double)known / total;
        }
    }
}
