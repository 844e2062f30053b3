using System.Collections.Generic;

namespace Garvavel.Core.Hebrew
{
    /// <summary>
    /// The Israeli standard keyboard layout (SI-1452), unshifted: which character a key on the
    /// English layout gives when the Hebrew layout is active. Text typed with the wrong layout
    /// active, or written for a font that draws Hebrew glyphs on Latin keys, is read back through
    /// this map. Shifted keys (capital letters and the upper symbols) give the same character on
    /// both layouts and are not mapped.
    /// </summary>
    public static class HebrewKeyboardMap
    {
        private static readonly Dictionary<char, char> Map = new Dictionary<char, char>
        {
            { 'q', '/' }, { 'w', '\'' }, { 'e', 'ק' }, { 'r', 'ר' }, { 't', 'א' }, { 'y', 'ט' },
            { 'u', 'ו' }, { 'i', 'ן' }, { 'o', 'ם' }, { 'p', 'פ' },
            { 'a', 'ש' }, { 's', 'ד' }, { 'd', 'ג' }, { 'f', 'כ' }, { 'g', 'ע' }, { 'h', 'י' },
            { 'j', 'ח' }, { 'k', 'ל' }, { 'l', 'ך' }, { ';', 'ף' }, { '\'', ',' },
            { 'z', 'ז' }, { 'x', 'ס' }, { 'c', 'ב' }, { 'v', 'ה' }, { 'b', 'נ' }, { 'n', 'מ' },
            { 'm', 'צ' }, { ',', 'ת' }, { '.', 'ץ' }, { '/', '.' }
        };

        /// <summary>The character the key gives on the Hebrew layout; an unmapped key is returned as is.</summary>
        public static char TranslateChar(char key)
        {
            return Map.TryGetValue(key, out char he) ? he : key;
        }

        /// <summary>True when the key gives a different character on the Hebrew layout.</summary>
        public static bool IsMappedChar(char key)
        {
            return Map.ContainsKey(key);
        }
    }
}
