/*
 * Defines shared WPF design values: corner radii, glass blur and alpha constants, frozen colour
 * brushes, fonts and a logo image. Every brush is made through Rgb or Argb, which freeze it so one
 * instance can be reused by any window or thread. The main font is built once from a Fonts folder
 * beside the executing assembly and falls back to Segoe UI. ResolvedFont reports which font file a
 * weight maps to. LoadLogo reads a PNG from an Icons folder on its first call and caches the
 * result, including a null result.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Garvavel.Revit2024.UI
{
    /// <summary>
    /// VitTheme — shared design tokens for every Garvavel window.
    /// Normal windows use the opaque tokens below; the DockablePane uses the
    /// glass tokens at the bottom while keeping the same copper brand.
    /// </summary>
    public static class VitTheme
    {
        // ---- radii ----
        public const double RadiusControl = 7;
        public const double RadiusButton  = 8;
        public const double RadiusCard    = 10;
        public const double GlassBlurRadius = 8.0;
        /// <summary>
        /// 0x70 is 112 of 255, about 44% opacity; the slab alpha 0x50 is 80, about 31%.
        /// </summary>
        public const byte GlassTintAlpha = 0x70;
        public const byte GlassSlabAlpha = 0x50;
        public const byte GlassWindowSlabAlpha = 0x70;
        public const double BarHeight = 40;

        // ---- helpers ----
        private static FontFamily BuildFont()
        {
            try
            {
                // If Location yields no directory, the empty fallback makes the Fonts path
                // relative rather than throwing here.
                string asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                string fontsDir = Path.Combine(asmDir, "Fonts");
                // The base URI must end in a separator so "./#Rubik" resolves inside Fonts; the
                // family list falls back to Segoe UI for missing glyphs or faces.
                if (Directory.Exists(fontsDir))
                    return new FontFamily(new Uri(fontsDir.TrimEnd('\\', '/') + "\\", UriKind.Absolute), "./#Rubik, Segoe UI");
            }
            catch { }
            // Reached when the folder is absent or building the URI or family throws.
            return new FontFamily("Segoe UI");
        }

        /// <summary>Diagnostic: which font file does a text block with this weight actually resolve to?</summary>
        public static string ResolvedFont(FontWeight weight)
        {
            try
            {
                // Uses the shared Font at Normal style and stretch, so only the weight varies
                // between calls.
                var tf = new Typeface(Font, FontStyles.Normal, weight, FontStretches.Normal);
                GlyphTypeface gt;
                // TryGetGlyphTypeface returns false when no physical face matches, giving the "no
                // glyph typeface" text instead of an exception.
                return tf.TryGetGlyphTypeface(out gt)
                    ? gt.FontUri.LocalPath + " (family '" + string.Join("/", gt.Win32FamilyNames.Values) + "', weight " + gt.Weight + ")"
                    : "no glyph typeface";
            }
            catch (Exception ex) { return "error: " + ex.Message; }
        }

        private static SolidColorBrush Rgb(byte r, byte g, byte b)
        {
            var br = new SolidColorBrush(Color.FromRgb(r, g, b));
            // A frozen brush is immutable, which lets these static instances be shared across
            // windows and threads.
            br.Freeze();
            return br;
        }

        private static SolidColorBrush Argb(byte a, byte r, byte g, byte b)
        {
            var br = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            br.Freeze();
            return br;
        }

        // ---- colours (opaque) ----
        public static readonly Color PanelColor = Color.FromRgb(30, 34, 42);
        /// <summary>
        /// Same RGB as PanelColor; change both together to keep them matching.
        /// </summary>
        public static readonly Brush Panel  = Rgb(30, 34, 42);
        public static readonly Brush Panel2 = Rgb(38, 43, 53);
        public static readonly Brush Field  = Rgb(51, 57, 69);
        public static readonly Brush Line     = Rgb(58, 65, 80);
        public static readonly Brush LineSoft = Rgb(44, 50, 60);
        public static readonly Brush Ink     = Rgb(244, 246, 250);
        public static readonly Brush InkSoft = Rgb(199, 206, 219);
        public static readonly Brush InkFaint = Rgb(138, 147, 166);
        public static readonly Brush Clay      = Rgb(217, 119, 87);
        public static readonly Brush ClayHover = Rgb(224, 138, 109);
        public static readonly Brush ClayPress = Rgb(200, 85, 46);
        public static readonly Brush OnClay    = Rgb(34, 16, 8);   // text on a filled clay button
        public static readonly Brush Red   = Rgb(240, 122, 122);   // danger
        public static readonly Brush Green = Rgb(95, 208, 122);    // good
        public static readonly Brush Amber = Rgb(240, 180, 60);    // warn
        public static readonly Brush Blue  = Rgb(90, 169, 240);    // functional blue
        /// <summary>
        /// Alpha 0x22 is 34 (about 13%) and the strong tint 0x38 is 56 (about 22%), over the Clay
        /// RGB.
        /// </summary>
        public static readonly Brush ClayTint = Argb(0x22, 217, 119, 87);
        public static readonly Brush ClayTintStrong = Argb(0x38, 217, 119, 87);

        // ---- fonts ----
        public static readonly FontFamily Font = BuildFont();
        public static readonly FontFamily MonoFont = new FontFamily("JetBrains Mono, Consolas");

        // ---- logo (file-loaded from Icons/) ----
        private static ImageSource _logo;
        private static bool _logoTried;
        public static ImageSource LoadLogo()
        {
            // The flag is set before loading, so a missing file or failed decode is not retried;
            // later calls return the cached image or null.
            if (_logoTried) return _logo;
            _logoTried = true;
            try
            {
                string asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                string logoPath = Path.Combine(asmDir, "Icons", "garvavel-logo-light.png");
                if (!File.Exists(logoPath)) return null;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so the PNG is not held open
                // afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(logoPath, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                _logo = bmp;
            }
            catch { _logo = null; }
            return _logo;
        }

        // ---- glass material tokens ----
        public static readonly Color GlassSurfaceColor = Color.FromRgb(0x4e, 0x4e, 0x50);
        /// <summary>
        /// Same RGB as GlassSurfaceColor; keep both in step.
        /// </summary>
        public static readonly Brush GlassSurface = Rgb(0x4e, 0x4e, 0x50);
    }
}
