using System.Collections.Generic;

namespace Garvavel.Core.Hebrew
{
    /// <summary>
    /// Tells whether Hebrew text is stored in logical (reading) order or in visual order
    /// (reversed, as typed for a left-to-right renderer). The evidence is the letters at the two
    /// ends of each Hebrew word: a final form (ך ם ן ף ץ) belongs at the end of a word, and the
    /// plain form of the same letters (כ מ נ פ צ) does not. A word that has them the other way
    /// round was stored reversed.
    /// </summary>
    public static class HebrewOrderDetector
    {
        public enum HebrewOrder
        {
            /// <summary>No evidence either way, or evidence that cancels out.</summary>
            Ambiguous,
            Logical,
            Visual
        }

        /// <summary>Weight of a final form at one end of a word.</summary>
        private const int FinalFormWeight = 2;

        /// <summary>Weight of a plain form that has a final form (כ מ נ פ צ) at one end of a word.</summary>
        private const int PlainFormWeight = 1;

        private const string FinalForms = "ךםןףץ";
        private const string PlainFormsWithFinal = "כמנפצ";

        /// <summary>The 27 Hebrew letters, U+05D0 (א) to U+05EA (ת), final forms included.</summary>
        public static bool IsHebrewLetter(char c)
        {
            return c >= '\u05D0' && c <= '\u05EA';
        }

        public static bool ContainsHebrew(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s)
                if (IsHebrewLetter(c)) return true;
            return false;
        }

        /// <summary>
        /// Order evidence summed over the string's Hebrew words: below zero is logical order, above
        /// zero visual order, zero no evidence. Reversing a string negates its score. One-letter
        /// words carry no evidence.
        /// </summary>
        public static int ScoreString(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            int score = 0;
            int i = 0;
            while (i < s.Length)
            {
                if (!IsHebrewLetter(s[i])) { i++; continue; }
                int start = i;
                while (i < s.Length && IsHebrewLetter(s[i])) i++;
                int end = i - 1;
                if (end == start) continue;
                // First letter: a final form says the word was reversed; a plain form that has a
                // final form is a normal word start.
                score += EndWeight(s[start]);
                // Last letter: the same evidence with the opposite sign.
                score -= EndWeight(s[end]);
            }
            return score;
        }

        private static int EndWeight(char c)
        {
            if (FinalForms.IndexOf(c) >= 0) return FinalFormWeight;
            if (PlainFormsWithFinal.IndexOf(c) >= 0) return -PlainFormWeight;
            return 0;
        }

        public static HebrewOrder ClassifyString(string s)
        {
            int score = ScoreString(s);
            if (score < 0) return HebrewOrder.Logical;
            if (score > 0) return HebrewOrder.Visual;
            return HebrewOrder.Ambiguous;
        }

        /// <summary>
        /// Drawing-level order: true when more of the values are classified visual than logical.
        /// A tie, or no evidence at all, reads as logical so ambiguous values are left alone.
        /// </summary>
        public static bool DrawingIsVisualOrder(List<string> values)
        {
            if (values == null) return false;
            int visual = 0, logical = 0;
            foreach (var v in values)
            {
                HebrewOrder o = ClassifyString(v);
                if (o == HebrewOrder.Visual) visual++;
                else if (o == HebrewOrder.Logical) logical++;
            }
            return visual > logical;
        }
    }
}
