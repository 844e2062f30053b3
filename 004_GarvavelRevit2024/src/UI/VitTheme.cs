using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Garvavel.Revit2024.UI
{
    // "Dark Drafting Room" theme: the panels are dark charcoal (NOT blue),
    // fonts are the embedded Rubik, and the semantic clay accent stays.
    // These brushes are frozen and shared everywhere.
    public static class VitTheme
    {
        // Radii (same constants on every tool window).
        public const double RadiusControl = 7;   // buttons / inputs / chips
        /// <summary>
        /// Every tool window uses these radii; keep them in step with one another.
        /// </summary>
        public const double RadiusButton = 8;    // dialog buttons
        public const double RadiusCard = 10;     // sidebar cards / list cards
        public const double GlassBlurRadius = 8; // shared layer-blur radius
        /// <summary>
        /// 112 of 255 is about 44% opacity.
        /// </summary>
        public const byte GlassTintAlpha = 112;  // live-blur tint alpha (heavy frost)
        public const byte GlassSlabAlpha = 80;   // base titlebar slab alpha (frosted gray over WebView)
        public const byte GlassWindowSlabAlpha = 112; // outer window frame (over live blur)
        public const double BarHeight = 40;      // custom title bar & status bar

        // ── Panels — charcoal neutrals (the accent is clay, the panel is not). ──
        public static readonly System.Windows.Media.Color PanelColor = System.Windows.Media.Color.FromRgb(0x1E, 0x22, 0x2A); // pre-opacity (live glass)
        /// <summary>
        /// This brush matches PanelColor at full opacity; change both together.
        /// </summary>
        public static readonly System.Windows.Media.Brush Panel = Rgb(0x1E, 0x22, 0x2A); // window bg
        public static readonly System.Windows.Media.Brush Panel2 = Rgb(0x26, 0x2B, 0x35); // cards / list / titlebar
        public static readonly System.Windows.Media.Brush Field = Rgb(0x33, 0x39, 0x45); // input fill
        public static readonly System.Windows.Media.Brush Line = Rgb(0x3A, 0x41, 0x50); // inputs & secondary buttons
        public static readonly System.Windows.Media.Brush LineSoft = Rgb(0x2C, 0x32, 0x3C); // card dividers

        // ── Inks ──
        public static readonly System.Windows.Media.Brush Ink = Rgb(0xF4, 0xF6, 0xFA);
        public static readonly System.Windows.Media.Brush InkSoft = Rgb(0xC7, 0xCE, 0xDB);
        public static readonly System.Windows.Media.Brush InkFaint = Rgb(0x8A, 0x93, 0xA6);

        // ── Clay accent (stays bright on the dark panel). ──
        public static readonly System.Windows.Media.Brush Clay = Rgb(0xD9, 0x77, 0x57);
        public static readonly System.Windows.Media.Brush ClayHover = Rgb(0xE0, 0x8A, 0x6D);
        public static readonly System.Windows.Media.Brush ClayPress = Rgb(0xC8, 0x55, 0x2E);
        public static readonly System.Windows.Media.Brush OnClay = Rgb(0x22, 0x10, 0x08);   // text on clay

        // ── Semantic ──
        public static readonly System.Windows.Media.Brush Red = Rgb(0xF0, 0x7A, 0x7A);
        public static readonly System.Windows.Media.Brush Green = Rgb(0x5F, 0xD0, 0x7A);
        public static readonly System.Windows.Media.Brush Amber = Rgb(0xF0, 0xB4, 0x3C);
        public static readonly System.Windows.Media.Brush Blue = Rgb(0x5A, 0xA9, 0xF0);
        public static readonly System.Windows.Media.Brush ClayTint = Argb(0x22, 0xD9, 0x77, 0x57); // resolve dot / draft chip
        public static readonly System.Windows.Media.Brush ClayTintStrong = Argb(0x38, 0xD9, 0x77, 0x57); // draft-accepted card tint

        // Rubik from the embedded fonts beside the plugin; fall back to Segoe UI.
        public static readonly FontFamily Font = BuildFont();
        // Numeric / technical text: dims, ±deltas, venue/source IDs.
        public static readonly FontFamily MonoFont = new FontFamily("JetBrains Mono, Consolas");

        // ── Glass surface (neutral gray). ──
        public static readonly System.Windows.Media.Color GlassSurfaceColor = System.Windows.Media.Color.FromRgb(0x4E, 0x4E, 0x50);
        /// <summary>
        /// This brush matches GlassSurfaceColor; change both together.
        /// </summary>
        public static readonly System.Windows.Media.Brush GlassSurface = Rgb(0x4E, 0x4E, 0x50);

        private static FontFamily BuildFont()
        {
            try
            {
                // GetDirectoryName can return null, which becomes "" here, so Fonts resolves
                // against the current directory rather than throwing.
                string dir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "Fonts");
                // Without the Fonts folder the Rubik lookup could not resolve, so the plain Segoe
                // UI family below is used instead.
                if (Directory.Exists(dir))
                    return new FontFamily(new Uri(dir.TrimEnd('\\', '/') + "\\", UriKind.Absolute), "./#Rubik, Segoe UI");
            }
            catch { }
            // Any failure while building the font path lands here, so Font always gets a usable
            // family.
            return new FontFamily("Segoe UI");
        }

        // Diagnostics: which Rubik face WPF resolves for each weight (Win32 family + physical file).
        public static string ResolvedFont(FontWeight weight)
        {
            try
            {
                // Typeface resolution goes through the same Font family, so this reports the Segoe
                // UI fallback when Rubik is not found.
                var tf = new Typeface(Font, System.Windows.FontStyles.Normal, weight, FontStretches.Normal);
                GlyphTypeface gt;
                return tf.TryGetGlyphTypeface(out gt)
                    ? gt.FontUri.LocalPath + " (family '" + string.Join("/", gt.Win32FamilyNames.Values) + "', weight " + gt.Weight + ")"
                    : "no glyph typeface";
            }
            catch (Exception ex) { return "error: " + ex.Message; }
        }

        // Frozen solid brush from RGB bytes.
        private static System.Windows.Media.SolidColorBrush Rgb(byte r, byte g, byte b)
        {
            var s = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            // A frozen brush is read-only and can be shared across threads and windows; changing a
            // theme brush at runtime would throw.
            s.Freeze();
            return s;
        }

        /// <summary>
        /// The alpha comes first; ClayTint uses 0x22 of 255, about 13% opacity over the panel.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Argb(byte a, byte r, byte g, byte b)
        {
            var s = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(a, r, g, b));
            s.Freeze();
            return s;
        }

        // The logo (the PNG shipped next to the dll), frozen and shared.
        // Null if the asset is missing.
        private static System.Windows.Media.ImageSource _logo;
        private static bool _logoTried;

        public static System.Windows.Media.ImageSource LoadLogo()
        {
            // The load is attempted once; a missing or broken file is not retried, so a PNG added
            // later needs a restart.
            if (_logoTried) return _logo;
            // The flag is set before loading, so a throw still counts as the one attempt.
            _logoTried = true;
            try
            {
                string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
                string png = Path.Combine(dir, "Icons", "garvavel-logo-light.png"); // the dark-panel mark
                if (!File.Exists(png)) return null;
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole file at EndInit, so the PNG is not kept open and the
                // image can be frozen.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.UriSource = new Uri(png, UriKind.Absolute);
                img.EndInit();
                // The logo must be frozen before it is shared across windows.
                img.Freeze();
                _logo = img;
            }
            catch { _logo = null; }
            return _logo;
        }
    }
}
