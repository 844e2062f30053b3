/*
 * Holds fixed per-character advance widths for two SHX fonts and finds them by font file stem.
 * AuthoredShxMetrics.TryGet maps a stem to an AuthoredShxTable, and the caller then asks Has and
 * Advance for each character, with Above exposed next to them so advances can be scaled to a text
 * height. The tables are built once in a static initializer, and nothing here writes to them
 * afterwards.
 */
using System;
using System.Collections.Generic;

namespace Garvavel.Core.Fonts
{
    /// <summary>
    /// Character advance table for an SHX font.
    /// Runtime width in units = advance × (textHeight / Above) (SHX `Above` is the normalization
    /// height). Characters missing from the table use AverageHebrewAdvance.
    /// </summary>
    public sealed class AuthoredShxTable
    {
        /// <summary>
        /// Keyed by character; values are advances in the font's own units, before any scaling by
        /// Above.
        /// </summary>
        private readonly IReadOnlyDictionary<char, double> _advances;
        /// <summary>
        /// Stores the dictionary reference as given, with no checks; a null dictionary would make
        /// Has and Advance throw on first use.
        /// </summary>
        public AuthoredShxTable(double above, double averageHebrewAdvance,
            IReadOnlyDictionary<char, double> advances)
        {
            Above = above;
            AverageHebrewAdvance = averageHebrewAdvance;
            _advances = advances;
        }
        public double Above { get; }
        public double AverageHebrewAdvance { get; }
        /// <summary>
        /// Lets a caller tell an authored entry from the fallback, since Advance returns a number
        /// either way.
        /// </summary>
        public bool Has(char c) { return _advances.ContainsKey(c); }
        /// <summary>
        /// Never fails for a missing character. For "hebtxt", Advance('!') gives 4.0, while a
        /// character absent from its table, such as a tab, gives the fallback 11.392066. For
        /// "michal_m" the fallback is 0.0, and that table has no Hebrew letters, so every Hebrew
        /// letter returns 0.0.
        /// </summary>
        public double Advance(char c) { double a; return _advances.TryGetValue(c, out a) ? a : AverageHebrewAdvance; }
    }

    /// <summary>
    /// Static registry of the authored tables; no entries are added or removed after type
    /// initialization.
    /// </summary>
    public static class AuthoredShxMetrics
    {
        /// <summary>
        /// Looks up the advance table for a font file stem (case-insensitive).
        /// </summary>
        public static bool TryGet(string fontFileStem, out AuthoredShxTable table)
        {
            // Keys are stems without the ".shx" extension, compared ignoring case: "MICHAL_M"
            // finds a table, but "michal_m.shx" does not. The null check comes first because
            // Dictionary.TryGetValue throws on a null key.
            if (fontFileStem != null && Tables.TryGetValue(fontFileStem, out table))
                return true;
            // On the null-stem path the out parameter was never assigned, so this line is required
            // for the method to compile; on a lookup miss, TryGetValue has already set it to null.
            table = null;
            return false;
        }
        private static readonly Dictionary<string, AuthoredShxTable> Tables = new Dictionary<string, AuthoredShxTable>(StringComparer.OrdinalIgnoreCase)
        {
            { "hebtxt", new AuthoredShxTable(12.0, 11.392066, new Dictionary<char, double>
            {
                {' ',8.0}, {'!',4.0}, {'"',6.0}, {'#',12.0}, {'$',12.0}, {'%',12.0}, {'&',12.0}, {'\'',4.0}, {'(',8.0}, {')',8.0}, {'*',12.0}, {'+',12.0}, {',',6.0}, {'-',12.0}, {'.',6.0}, {'/',10.0}, {'0',11.428571}, {'1',9.142857}, {'2',11.428571}, {'3',11.428571}, {'4',11.428571}, {'5',11.428571}, {'6',11.428571}, {'7',11.428571}, {'8',11.428571}, {'9',11.428571}, {':',4.0}, {';',6.0}, {'<',12.0}, {'=',12.0}, {'>',12.0}, {'?',10.0}, {'@',12.0}, {'A',12.0}, {'B',12.0}, {'C',12.0}, {'D',12.0}, {'E',12.0}, {'F',12.0}, {'G',12.0}, {'H',12.0}, {'I',8.0}, {'J',12.0}, {'K',12.0}, {'L',12.0}, {'M',12.0}, {'N',12.0}, {'O',12.0}, {'P',12.0}, {'Q',12.0}, {'R',12.0}, {'S',12.0}, {'T',12.0}, {'U',12.0}, {'V',16.0}, {'W',16.0}, {'X',12.0}, {'Y',12.0}, {'Z',12.0}, {'[',8.0}, {'\\',8.0}, {']',8.0}, {'^',12.0}, {'_',12.0}, {'`',7.0}, {'a',12.0}, {'b',12.0}, {'c',12.0}, {'d',12.0}, {'e',12.0}, {'f',12.0}, {'g',12.0}, {'h',12.0}, {'i',4.0}, {'j',10.0}, {'k',12.0}, {'l',6.0}, {'m',12.0}, {'n',10.0}, {'o',12.0}, {'p',12.0}, {'q',12.0}, {'r',12.0}, {'s',12.0}, {'t',12.0}, {'u',12.0}, {'v',12.0}, {'w',12.0}, {'x',12.0}, {'y',12.0}, {'z',12.0}, {'{',8.0}, {'|',4.0}, {'}',8.0}, {'~',12.0},
                {'א', 12.0}, {'ב', 13.0}, {'ג', 10.0}, {'ד', 13.0}, {'ה', 12.0}, {'ו', 7.0}, {'ז', 10.0}, {'ח', 12.0}, {'ט', 12.0}, {'י', 7.0}, {'ך', 11.0}, {'כ', 12.0}, {'ל', 12.0}, {'ם', 12.0}, {'מ', 14.0}, {'ן', 7.0}, {'נ', 10.0}, {'ס', 12.0}, {'ע', 12.0}, {'ף', 12.0}, {'פ', 12.0}, {'ץ', 9.585786}, {'צ', 12.0}, {'ק', 12.0}, {'ר', 12.0}, {'ש', 14.0}, {'ת', 14.0}
            }) },
            { "michal_m", new AuthoredShxTable(60.0, 0.0, new Dictionary<char, double>
            {
                {' ',40.0}, {'!',24.0}, {'"',50.0}, {'#',72.0}, {'$',54.0}, {'%',69.0}, {'&',75.0}, {'\'',35.0}, {'(',37.0}, {')',37.0}, {'*',78.0}, {'+',75.0}, {',',67.0}, {'-',56.0}, {'.',63.0}, {'/',25.0}, {'0',58.0}, {'1',34.0}, {'2',53.0}, {'3',58.0}, {'4',60.0}, {'5',55.0}, {'6',57.0}, {'7',54.0}, {'8',58.0}, {'9',56.0}, {':',25.0}, {';',56.0}, {'<',72.0}, {'=',75.0}, {'>',78.0}, {'?',47.0}, {'@',81.0}, {'A',60.0}, {'B',57.0}, {'C',60.0}, {'D',57.0}, {'E',57.0}, {'F',57.0}, {'G',81.0}, {'H',54.0}, {'I',30.0}, {'J',54.0}, {'K',57.0}, {'L',63.0}, {'M',75.0}, {'N',57.0}, {'O',69.0}, {'P',57.0}, {'Q',66.0}, {'R',60.0}, {'S',57.0}, {'T',48.0}, {'U',57.0}, {'V',66.0}, {'W',75.0}, {'X',60.0}, {'Y',60.0}, {'Z',57.0}, {'[',33.0}, {'\\',50.0}, {']',54.0}, {'^',66.0}, {'_',72.0}, {'`',34.0}, {'a',67.0}, {'b',37.0}, {'c',73.0}, {'d',46.0}, {'e',63.0}, {'f',59.0}, {'g',61.0}, {'h',39.0}, {'i',41.0}, {'j',72.0}, {'k',59.0}, {'l',60.0}, {'m',63.0}, {'n',63.0}, {'o',63.0}, {'p',56.0}, {'q',50.0}, {'r',58.0}, {'s',61.0}, {'t',69.0}, {'u',39.0}, {'v',60.0}, {'w',34.0}, {'x',63.0}, {'y',63.0}, {'z',43.0}, {'{',48.0}, {'|',24.0}, {'}',36.0}, {'~',78.0}
            }) }
        };
    }
}
