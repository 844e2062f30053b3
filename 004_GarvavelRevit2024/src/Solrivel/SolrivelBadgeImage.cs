/*
 * Draws a small filled disc with a centered text label over the top-left corner of a bitmap and
 * returns a new frozen bitmap of the same pixel size. An empty or null label skips all drawing and
 * hands back the input image itself.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Garvavel.Revit2024.Solrivel;

internal static class SolrivelBadgeImage
{
    // Corner badge over a ribbon PNG: a clay disc in the top-left corner
    // with a short dark label centered on it. Sizes scale down below 32 px.
    public static BitmapSource Compose(BitmapSource baseImg, string label, Typeface? typeface = null)
    {
        if (string.IsNullOrEmpty(label))
        {
            return baseImg;
        }
        int w = baseImg.PixelWidth;
        int h = baseImg.PixelHeight;
        // Icons 32 px wide or wider get a 14 px disc and 9 px text. Smaller ones, such as a 16 px
        // icon, get a 9 px disc (radius 4.5, centered at 4.5,4.5) and 6 px text.
        bool large = w >= 32;
        double circle = large ? 14 : 9;
        double font = large ? 9 : 6;
        Typeface tf = typeface ?? new Typeface(
            new FontFamily("Segoe UI"),
            FontStyles.Normal,
            FontWeights.Bold,
            FontStretches.Normal);
        DrawingVisual v = new();
        using (DrawingContext dc = v.RenderOpen())
        {
            dc.DrawImage(baseImg, new Rect(0, 0, w, h));
            SolidColorBrush fill = new(Color.FromRgb(
                SolrivelColors.R(SolrivelColors.Clay),
                SolrivelColors.G(SolrivelColors.Clay),
                SolrivelColors.B(SolrivelColors.Clay)));
            fill.Freeze();
            SolidColorBrush glyph = new(Color.FromRgb(
                SolrivelColors.R(SolrivelColors.OnClay),
                SolrivelColors.G(SolrivelColors.OnClay),
                SolrivelColors.B(SolrivelColors.OnClay)));
            glyph.Freeze();
            double r = circle / 2.0;
            Point center = new(r, r);
            dc.DrawEllipse(fill, null, center, r, r);
            FormattedText text = new(
                label,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                tf,
                font,
                glyph,
                1.0);
            // Subtracting half the measured text width and height from the disc center puts the
            // middle of the label on the middle of the disc.
            dc.DrawText(text, new Point(
                center.X - text.Width / 2.0,
                center.Y - text.Height / 2.0));
        }
        // Rendering at 96 DPI makes one device-independent unit equal one pixel, so the w by h
        // rectangle drawn above fills exactly w by h output pixels.
        RenderTargetBitmap rtb = new(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(v);
        rtb.Freeze();
        return rtb;
    }
}
