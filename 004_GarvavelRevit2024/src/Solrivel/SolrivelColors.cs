using System;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The accent colours of the glyphs, and the contrast maths used to check them.
    /// <para>Pure on purpose, so the contrast checks run with no Revit installed.</para>
    /// </summary>
    internal static class SolrivelColors
    {
        /// <summary>The clay disc and the badge face, <c>#D97757</c>.</summary>
        public const int Clay = 0xD97757;

        /// <summary>The ink that sits ON clay, <c>#2A1712</c>.</summary>
        public const int OnClay = 0x2A1712;

        public const int White = 0xFFFFFF;

        /// <summary>
        /// These take the low 24 bits as 0xRRGGBB. For Clay 0xD97757, R is 0xD9, G is 0x77 and B is
        /// 0x57.
        /// </summary>
        public static byte R(int rgb) => (byte)((rgb >> 16) & 0xFF);
        public static byte G(int rgb) => (byte)((rgb >> 8) & 0xFF);
        public static byte B(int rgb) => (byte)(rgb & 0xFF);

        /// <summary>WCAG 2.x contrast ratio, 1.0 (none) .. 21.0 (black on white).</summary>
        public static double Contrast(int a, int b)
        {
            double la = Luminance(a), lb = Luminance(b);
            double hi = Math.Max(la, lb), lo = Math.Min(la, lb);
            // The 0.05 offset keeps black from dividing by zero. White on black gives 1.05 / 0.05
            // = 21.
            return (hi + 0.05) / (lo + 0.05);
        }

        private static double Luminance(int rgb) =>
            0.2126 * Channel(R(rgb)) + 0.7152 * Channel(G(rgb)) + 0.0722 * Channel(B(rgb));

        // WCAG 2.x linearisation of one 8-bit sRGB channel.
        private static double Channel(byte v)
        {
            var c = v / 255.0;
            // Below the knee the curve is linear. For example, v = 10 gives c ≈ 0.0392, just under
            // 0.03928, so c / 12.92 ≈ 0.0030.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
    }
}
