namespace Garvavel.Core.Hebrew
{
    /// <summary>What <see cref="HebrewTextRemapper.Analyze"/> found in one text value.</summary>
    public sealed class RemapResult
    {
        public RemapResult(string original, string translated, bool isLikelyHebrew, bool isEnglishRejected)
        {
            Original = original;
            Translated = translated;
            IsLikelyHebrew = isLikelyHebrew;
            IsEnglishRejected = isEnglishRejected;
        }

        /// <summary>The value as it was given.</summary>
        public string Original { get; }

        /// <summary>The value read through <see cref="HebrewKeyboardMap"/>: Latin keys become Hebrew letters.</summary>
        public string Translated { get; }

        /// <summary>
        /// The value is Hebrew typed on Latin keys, and the Hebrew it spells reads in logical order.
        /// </summary>
        public bool IsLikelyHebrew { get; }

        /// <summary>The Latin text reads as English, so it is not Hebrew typed on Latin keys.</summary>
        public bool IsEnglishRejected { get; }
    }

    /// <summary>
    /// Recognises Hebrew typed on Latin keys (the Hebrew keyboard layout, or a font that draws Hebrew
    /// glyphs on Latin keys) in a value that holds no Hebrew letters.
    /// </summary>
    public static class HebrewTextRemapper
    {
        /// <summary>Fewer translated letters than this is too little text to judge.</summary>
        private const int MinHebrewLetters = 3;

        /// <summary>
        /// 'e' is the most frequent English letter; its key gives ק, which is rare in Hebrew. Text where
        /// at least this share of the letters is 'e' (and at least two of them) reads as English.
        /// </summary>
        private const double EnglishEShare = 0.2;

        private const string FinalForms = "ךםןףץ";

        public static RemapResult Analyze(string text)
        {
            string original = text ?? string.Empty;
            var translated = new char[original.Length];
            for (int i = 0; i < original.Length; i++) translated[i] = HebrewKeyboardMap.TranslateChar(original[i]);
            string he = new string(translated);

            // Text that already holds Hebrew letters is not key-typed Hebrew.
            if (HebrewOrderDetector.ContainsHebrew(original))
                return new RemapResult(original, he, false, false);

            int letters = 0, eCount = 0;
            bool finalInsideWord = false;
            int i0 = 0;
            while (i0 < he.Length)
            {
                if (!HebrewOrderDetector.IsHebrewLetter(he[i0])) { i0++; continue; }
                int start = i0;
                while (i0 < he.Length && HebrewOrderDetector.IsHebrewLetter(he[i0])) i0++;
                letters += i0 - start;
                for (int k = start; k < i0; k++)
                {
                    if (original[k] == 'e') eCount++;
                    // Hebrew never has a final form inside a word; English puts i, o and l there all the time.
                    if (k > start && k < i0 - 1 && FinalForms.IndexOf(he[k]) >= 0) finalInsideWord = true;
                }
            }

            bool english = finalInsideWord || (eCount >= 2 && eCount >= EnglishEShare * letters);
            // Only logical-order Hebrew counts: that is the text that shows reversed where Latin keys are
            // drawn left to right, and once reversed it no longer qualifies.
            bool likely = !english && letters >= MinHebrewLetters && HebrewOrderDetector.ScoreString(he) < 0;
            return new RemapResult(original, he, likely, english);
        }
    }
}
