/*
 * Holds the text styles a scan found, each with its primary and big font names, together with the
 * SHX font names in use. A style counts as using SHX when either font name ends in ".shx",
 * ignoring case.
 */
using System;
using System.Collections.Generic;

namespace Garvavel.Core.Dwg
{
    // One text style
    public sealed class TextStyleEntry
    {
        public TextStyleEntry(string name, string primaryFont, string bigFont)
        {
            Name = name;
            PrimaryFont = primaryFont;
            BigFont = bigFont;
        }

        public string Name { get; }
        public string PrimaryFont { get; }
        public string BigFont { get; }

        /// <summary>
        /// Example: primary "romans.shx" with a null big font gives true. Primary "arial.ttf" with
        /// an empty big font gives false.
        /// </summary>
        public bool UsesShx
        {
            get { return IsShx(PrimaryFont) || IsShx(BigFont); }
        }

        private static bool IsShx(string font)
        {
            // A null or empty font name never counts as SHX.
            return !String.IsNullOrEmpty(font) && font.EndsWith(".shx", StringComparison.OrdinalIgnoreCase);
        }
    }

    // The text styles found and the SHX font names they use.
    public sealed class TextStyleScan
    {
        public TextStyleScan(IReadOnlyList<TextStyleEntry> styles, IReadOnlyList<string> shxFontNames)
        {
            Styles = styles;
            ShxFontNames = shxFontNames;
        }

        public IReadOnlyList<TextStyleEntry> Styles { get; }
        public IReadOnlyList<string> ShxFontNames { get; }
    }
}
