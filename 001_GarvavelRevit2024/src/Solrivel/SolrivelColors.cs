using System;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The ribbon colours, and the maths for checking them.
    ///
    /// They live in their own file so they carry no dependency on Revit and can be tested on
    /// their own.
    /// </summary>
    internal static class SolrivelColors
    {
        /// <summary>#D97757 — the clay accent.</summary>
        public const int Clay = 0xD97757;

        /// <summary>#2A1712 — the text on the clay tab.</summary>
        public const int OnClay = 0x2A1712;

        /// <summary>#FFFFFF — white.</summary>
        public const int White = 0xFFFFFF;

        public static byte R(int rgb) => (byte)((rgb >> 16) & 0xFF);
        public static byte G(int rgb) => (byte)((rgb >> 8) & 0xFF);
        public static byte B(int rgb) => (byte)(rgb & 0xFF);

        /// <summary>
        /// WCAG 2.1 contrast ratio of two colours, 1..21.
        /// </summary>
        /// <remarks>
        /// Relative luminance, not an RGB distance. A distance is not a contrast measure.
        /// </remarks>
        public static double Contrast(int a, int b)
        {
            double la = Luminance(a), lb = Luminance(b);
            double hi = Math.Max(la, lb), lo = Math.Min(la, lb);
            // The 0.05 flare term keeps black from dividing by zero: white on black is 1.05/0.05 =
            // 21.
            return (hi + 0.05) / (lo + 0.05);
        }

        private static double Luminance(int rgb)
        {
            return 0.2126 * Channel(R(rgb)) + 0.7152 * Channel(G(rgb)) + 0.0722 * Channel(B(rgb));
        }

        private static double Channel(byte v)
        {
            double c = v / 255.0;
            // sRGB linearisation, for example 255 gives 1.0 and 0 gives 0.0.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
    }
}
