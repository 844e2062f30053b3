using Garvavel.Core.Fonts;

namespace Garvavel.Core.Hebrew
{
    /// <summary>
    /// Pads a value written in Latin keys for the visual Hebrew font with trailing spaces so its
    /// rendered width reaches the span the original text filled. The spaces never take the width past
    /// the goal, and at most one space per character is added, since the font widths are estimates.
    /// </summary>
    public static class EnTypedWidthPadder
    {
        public struct PadResult
        {
            public PadResult(string value, int padCount)
            {
                Value = value;
                PadCount = padCount;
            }

            /// <summary>The value with its padding; the input unchanged when PadCount is 0.</summary>
            public string Value { get; }

            /// <summary>Spaces appended.</summary>
            public int PadCount { get; }
        }

        /// <summary>
        /// Pads toward <paramref name="target"/>, bounded by the width <paramref name="original"/> had in
        /// its authored SHX font: each character's advance from <paramref name="table"/>, or the advance
        /// of the key that replaces it when the table lacks the character, scaled by height / Above.
        /// </summary>
        public static PadResult Pad(string enTyped, string original, double target, double height,
            double widthFactor, AuthoredShxTable table)
        {
            double goal = target;
            if (table != null && table.Above > 0 && !string.IsNullOrEmpty(original) && original.Length == enTyped?.Length)
            {
                double units = 0;
                for (int i = 0; i < original.Length; i++)
                    units += table.Has(original[i]) ? table.Advance(original[i]) : table.Advance(enTyped[i]);
                double authored = units * (height / table.Above) * (widthFactor > 0 ? widthFactor : 1.0);
                if (authored > 0 && authored < goal) goal = authored;
            }
            return Pad(enTyped, goal, height, widthFactor);
        }

        /// <summary>Pads toward <paramref name="target"/> measured with the visual font's widths.</summary>
        public static PadResult Pad(string enTyped, double target, double height, double widthFactor)
        {
            if (string.IsNullOrEmpty(enTyped) || target <= 0 || height <= 0) return new PadResult(enTyped, 0);
            double width = VisualFontMetrics.MeasureRendered(enTyped, height, widthFactor);
            double space = VisualFontMetrics.MeasureRendered(" ", height, widthFactor);
            if (space <= 0 || width >= target) return new PadResult(enTyped, 0);
            int count = (int)((target - width) / space);
            if (count > enTyped.Length) count = enTyped.Length;
            if (count <= 0) return new PadResult(enTyped, 0);
            return new PadResult(enTyped + new string(' ', count), count);
        }
    }
}
