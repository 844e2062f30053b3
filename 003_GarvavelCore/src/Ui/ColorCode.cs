using System;
using System.Globalization;

namespace Garvavel.Core.Ui
{
    /// <summary>
    /// #RRGGBB parse/format shared by SOLRIVEL's admin panel and the web editor.
    /// Accepts 6 hex digits with an optional leading '#' and the CSS 3-digit shorthand (#FA0 = #FFAA00).
    /// </summary>
    public static class ColorCode
    {
        public static bool TryParse(string text, out byte r, out byte g, out byte b)
        {
            r = g = b = 0;
            // Null fails, and the outputs stay 0,0,0.
            if (text == null) return false;
            string hex = text.Trim();
            // Only one leading '#' is stripped, so "##FFF" fails the length check.
            if (hex.StartsWith("#")) hex = hex.Substring(1);
            // Shorthand doubles each digit: "FA0" becomes "FFAA00", which is 255,170,0.
            if (hex.Length == 3)
                hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
            if (hex.Length != 6) return false;
            foreach (char c in hex)
                if (!Uri.IsHexDigit(c)) return false;
            r = byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            g = byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            b = byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Output is always uppercase with a '#', so a parsed "#fa0" formats as "#FFAA00".
        /// </summary>
        public static string Format(byte r, byte g, byte b)
            => "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
    }

    /// <summary>
    /// Pure HSV&#x2194;RGB conversion for the web editor's colour picker. Kept dependency-free
    /// so it is unit-testable.
    /// </summary>
    public static class ColorHsv
    {
        /// <summary>h in degrees [0,360), s/v in [0,1] &#x2192; 0-255 RGB. Out-of-range inputs are clamped
        /// (h wraps) so a stray value never produces an out-of-range byte.</summary>
        public static void ToRgb(double h, double s, double v, out byte r, out byte g, out byte b)
        {
            // Wraps negative hues too; -30 becomes 330 and 720 becomes 0.
            h = ((h % 360.0) + 360.0) % 360.0;
            s = Clamp01(s);
            v = Clamp01(v);
            double c = v * s;
            double hp = h / 60.0;
            // x is the middle component. For h=90, c=1: hp=1.5, x = 1 - |1.5 % 2 - 1| = 0.5.
            double x = c * (1.0 - System.Math.Abs(hp % 2 - 1.0));
            double r1, g1, b1;
            if (h < 60) { r1 = c; g1 = x; b1 = 0; }
            else if (h < 120) { r1 = x; g1 = c; b1 = 0; }
            else if (h < 180) { r1 = 0; g1 = c; b1 = x; }
            else if (h < 240) { r1 = 0; g1 = x; b1 = c; }
            else if (h < 300) { r1 = x; g1 = 0; b1 = c; }
            else { r1 = c; g1 = 0; b1 = x; }
            // m lifts every channel so the maximum equals v; for v=0.8, s=0.5, m = 0.4.
            double m = v - c;
            r = ToByte(r1 + m);
            g = ToByte(g1 + m);
            b = ToByte(b1 + m);
        }

        /// <summary>0-255 RGB &#x2192; HSV. Used by tests and available to other hosts.</summary>
        public static void FromRgb(byte r, byte g, byte b, out double h, out double s, out double v)
        {
            double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
            double max = System.Math.Max(rf, System.Math.Max(gf, bf));
            double min = System.Math.Min(rf, System.Math.Min(gf, bf));
            double d = max - min;
            // Greys have no hue, so hue is set to 0 and the divide by d is avoided.
            if (d == 0) h = 0;
            else if (max == rf) h = 60.0 * (((gf - bf) / d) % 6.0);
            else if (max == gf) h = 60.0 * (((bf - rf) / d) + 2.0);
            else h = 60.0 * (((rf - gf) / d) + 4.0);
            if (h < 0) h += 360.0;
            // Black has saturation 0, which avoids dividing by max=0.
            s = max == 0 ? 0 : d / max;
            v = max;
        }

        private static double Clamp01(double x) => x < 0 ? 0 : (x > 1 ? 1 : x);

        /// <summary>
        /// Rounded, not truncated, so 0.5 maps to 128, and clamping keeps the result in 0-255.
        /// </summary>
        private static byte ToByte(double x)
            => (byte)System.Math.Round(Clamp01(x) * 255.0);
    }
}
