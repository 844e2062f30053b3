/*
 * Builds two fixed color sets, one for light surfaces and one for dark. Both share the clay
 * accent, and each derives its rule color from its own paper and ink. For picks a set by theme
 * name. The brush properties turn the colors into frozen WPF brushes, and PaperDrawing gives a
 * System.Drawing copy of the paper color.
 */
using System.Windows.Media;

namespace Garvavel.Revit2024.Solrivel;

// Paper and ink for the light and dark Revit surfaces, a clay accent, and
// a rule color mixed 80/20 from paper and ink, as a WPF brush set.

internal sealed class SolrivelPalette
{
    public static readonly SolrivelPalette Light =
        Make(false, Color.FromRgb(242, 238, 228), Color.FromRgb(28, 27, 24));

    public static readonly SolrivelPalette DarkTheme =
        Make(true, Color.FromRgb(78, 78, 80), Color.FromRgb(242, 238, 228));

    public readonly bool Dark;
    public readonly Color Paper;
    public readonly Color Ink;
    public readonly Color Clay;
    public readonly Color Rule;

    private SolrivelPalette(bool dark, Color paper, Color ink, Color clay, Color rule)
    {
        Dark = dark;
        Paper = paper;
        Ink = ink;
        Clay = clay;
        Rule = rule;
    }

    /// <summary>
    /// For Light the rule works out to (199, 196, 187): 242*0.8+28*0.2 = 199.2, 238*0.8+27*0.2 =
    /// 195.8 and 228*0.8+24*0.2 = 187.2, each rounded. The same steps give (111, 110, 108) for the
    /// dark set.
    /// </summary>
    private static SolrivelPalette Make(bool dark, Color paper, Color ink)
    {
        Color rule = Color.FromRgb(
            Mix(paper.R, ink.R), Mix(paper.G, ink.G), Mix(paper.B, ink.B));
        return new SolrivelPalette(dark, paper, ink, Rgb(SolrivelColors.Clay), rule);
    }

    private static Color Rgb(int rgb)
    {
        return Color.FromRgb(SolrivelColors.R(rgb), SolrivelColors.G(rgb), SolrivelColors.B(rgb));
    }

    public Color OnClay => Rgb(SolrivelColors.OnClay);

    private static byte Mix(byte under, byte over)
    {
        return (byte)System.Math.Round(under * 0.8 + over * 0.2);
    }

    // Theme handler: "dark" -> Dark; any other value falls through to Light.
    public static SolrivelPalette For(string theme)
    {
        return theme == "dark" ? DarkTheme : Light;
    }

    /// <summary>
    /// Each read builds a new brush. Freezing makes it immutable, so it can be shared between
    /// elements and read from any thread.
    /// </summary>
    public SolidColorBrush PaperBrush => Frozen(Paper);
    public SolidColorBrush InkBrush => Frozen(Ink);
    public SolidColorBrush ClayBrush => Frozen(Clay);
    public SolidColorBrush OnClayBrush => Frozen(OnClay);
    public SolidColorBrush RuleBrush => Frozen(Rule);

    private static SolidColorBrush Frozen(Color c)
    {
        SolidColorBrush b = new(c);
        b.Freeze();
        return b;
    }

    public System.Drawing.Color PaperDrawing =>
        System.Drawing.Color.FromArgb(255, Paper.R, Paper.G, Paper.B);
}
