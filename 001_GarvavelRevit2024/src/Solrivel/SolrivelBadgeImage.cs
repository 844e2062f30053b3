using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// Composes a small round badge carrying a short label onto the top-left
    /// corner of a ribbon icon. Defaults to the "Segoe UI" bold typeface.
    /// </summary>
    internal static class SolrivelBadgeImage
    {
        public static BitmapSource Compose(BitmapSource baseImg, string label, Typeface typeface = null)
        {
            // A null or empty label returns the original image unchanged, with no copy made.
            if (string.IsNullOrEmpty(label)) return baseImg;

            int wpx = baseImg.PixelWidth;
            int hpx = baseImg.PixelHeight;
            // Only the width picks the badge size, so a 32px-wide icon gets the large disc
            // whatever its height.
            bool small = wpx >= 32;
            // 32px and larger: 14px disc / 9px text; smaller icons: 9px disc / 6px text.
            double size = small ? 14 : 9;
            double fontSize = small ? 9 : 6;

            Typeface tf = typeface ?? new Typeface(new FontFamily("Segoe UI"),
                FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawImage(baseImg, new Rect(0, 0, wpx, hpx));

                SolidColorBrush discBrush = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(SolrivelColors.R(0xD97757),
                        SolrivelColors.G(0xD97757), SolrivelColors.B(0xD97757)));
                // Frozen brushes cannot change, which lets the drawing be rendered and the result
                // used from other threads.
                discBrush.Freeze();
                SolidColorBrush inkBrush = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(SolrivelColors.R(0x2A1712),
                        SolrivelColors.G(0x2A1712), SolrivelColors.B(0x2A1712)));
                inkBrush.Freeze();

                // The disc is tangent to the top and left edges: for a 14px disc, r is 7 and the
                // centre is (7, 7).
                double r = size / 2;
                Point center = new Point(r, r);
                dc.DrawEllipse(discBrush, null, center, r, r);

                // Every letter of the label (never just the first).
                FormattedText ft = new FormattedText(label, CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, tf, fontSize, inkBrush, 1.0);
                // Text is centred on the disc by its measured size, so a long label spills past
                // the disc rather than being clipped to it.
                dc.DrawText(ft, new Point(center.X - ft.Width / 2, center.Y - ft.Height / 2));
            }

            // Rendering at 96 DPI makes one device-independent unit equal one pixel, so the
            // drawing coordinates above are the pixel coordinates.
            RenderTargetBitmap rtb = new RenderTargetBitmap(wpx, hpx, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(visual);
            rtb.Freeze();
            return rtb;
        }
    }
}
