using System.Collections.Generic;

namespace Garvavel.Core.Hebrew
{
    /// <summary>
    /// המרה הפוכה של עברית → מפתחות המקלדת באנגלית שמקלידים כדי לקבל כל אות.
    /// הטקסט המקודד מוצג כעברית בפונט Garvavel Hebrew Visual. תווים שאינם עבריים
    /// נשארים כפי שהם.
    /// </summary>
    public static class HebrewToEnTyped
    {
        // ההופכי של HebrewKeyboardMap: לכל אות עברית, המפתח מתוך CandidateKeys שמפיק אותה.
        private static readonly Dictionary<char, char> HebrewToKey = BuildInverse();
        /// <summary>
        /// A character listed here is refused by TryEncode when it occurs literally, because it
        /// would render as a Hebrew letter in the target font.
        /// </summary>
        private static readonly HashSet<char> UnsafeAsLiteral = BuildUnsafeSet();
        /// <summary>
        /// Lowercase letters plus ',', ';' and '.'. Later keys overwrite earlier ones in BuildInverse,
        /// so if two keys produced the same letter the last one here would win.
        /// </summary>
        private const string CandidateKeys = "qwertyuiopasdfghjklzxcvbnm,;.";
        /// <summary>
        /// ',' הוא גם מפתח של אות עברית, ולכן Encode מחליף פסיק אמיתי ב-'‚' (U+201A).
        /// </summary>
        private const char CommaSubstitute = '‚';
        /// <summary>
        /// Built once in the static initializer. Letters that no candidate key produces stay
        /// absent, and TryEncode then returns false for them.
        /// </summary>
        private static Dictionary<char, char> BuildInverse()
        {
            var d = new Dictionary<char, char>();
            foreach (char c in CandidateKeys)
            {
                char x = HebrewKeyboardMap.TranslateChar(c);
                // The second TranslateChar call repeats the first, so only the Hebrew-letter test
                // decides whether the key is kept.
                if (HebrewOrderDetector.IsHebrewLetter(x) && HebrewKeyboardMap.TranslateChar(c) == x)
                    d[x] = c;
            }
            return d;
        }

        // מפתחות שממופים לעברית: תו כזה בטקסט לטיני היה מוצג כאות עברית.
        private static HashSet<char> BuildUnsafeSet()
        {
            var s = new HashSet<char>();
            foreach (char c in CandidateKeys)
                if (HebrewKeyboardMap.IsMappedChar(c)) s.Add(c);
            return s;
        }

        /// <summary>
        /// מקודד עברית למפתחות המקלדת. ',' מוחלף ב-CommaSubstitute ושאר התווים נשארים.
        /// מחזיר false (ו-encoded == null) כשהמחרוזת ריקה, כשלאות עברית אין מפתח,
        /// או כשמופיע תו לטיני שממופה לעברית.
        /// </summary>
        public static bool TryEncode(string source, out string encoded)
        {
            encoded = null;
            // An empty or null source is reported as failure, not as a successful empty encoding.
            if (string.IsNullOrEmpty(source)) return false;
            var r = new char[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (HebrewOrderDetector.IsHebrewLetter(c))
                {
                    char k;
                    // One unmappable letter fails the whole string, so callers never see a partly
                    // encoded result.
                    if (!HebrewToKey.TryGetValue(c, out k)) return false; // אין מפתח לאות → לא מקודדים
                    r[i] = k;
                }
                else if (c == ',')
                {
                    // A literal comma is checked before the unsafe set, so it is substituted
                    // instead of rejected even though ',' is itself a Hebrew key.
                    r[i] = CommaSubstitute;
                }
                else if (UnsafeAsLiteral.Contains(c))
                {
                    // Rejecting here prevents a Latin character from silently turning into a
                    // Hebrew letter when shown in the Hebrew font.
                    return false;
                }
                else r[i] = c;
            }
            // Output has the same length as the input, one character per position, with no
            // reordering.
            encoded = new string(r);
            return true;
        }
    }
}
