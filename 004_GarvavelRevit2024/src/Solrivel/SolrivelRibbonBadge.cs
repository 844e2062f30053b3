using System;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.Solrivel
{
    // Paints the unread count onto the Solrivel ribbon button. One button, two
    // icon sizes (large button, small tool), planted on both.
    //
    // The number comes from SolrivelBadgeCount; nothing here keeps its own count
    // beyond the last one asked for. Anything off the happy path (no button,
    // no font folder, a painter that refuses) leaves the plain icon; the
    // ribbon keeps working.
    internal sealed class SolrivelRibbonBadge
    {
        const string ButtonName = "Garvavel_Solrivel";
        const string TabName = "Garvavel";

        readonly UIControlledApplication _app;
        readonly string _addinDir;

        PushButton _button;
        bool _noButtonLogged;

        ImageSource _baseLarge;
        ImageSource _baseSmall;
        ImageSource _lastLarge;
        ImageSource _lastSmall;

        string _baseTip;
        bool _tipCaptured;

        System.Windows.Media.Typeface _typeface;
        bool _typefaceTried;

        int _count;

        public SolrivelRibbonBadge(UIControlledApplication app, string addinDir)
        {
            _app = app;
            _addinDir = addinDir;
        }

        // Last count asked for — what the next repaint will draw.
        public int Count { get { return _count; } }

        // Paint this count. Zero is the plain icon, back exactly as it shipped.
        public void Apply(int count)
        {
            try
            {
                // Negative counts clamp to zero, so they paint the plain icon like zero does.
                _count = Math.Max(0, count);

                PushButton btn = Find();
                if (btn == null) return;

                // Remember the icons as they shipped. When the button no longer
                // shows what we last painted, something else rewrote it — capture
                // again then.
                if (!ReferenceEquals(btn.LargeImage, _lastLarge) ||
                    !ReferenceEquals(btn.Image, _lastSmall))
                {
                    // Taken whenever the button's images aren't the exact objects last painted,
                    // including the first call when both "last" fields are null.
                    _baseLarge = btn.LargeImage;
                    _baseSmall = btn.Image;
                }

                if (!_tipCaptured)
                {
                    // Captured once and never refreshed, so a tooltip rewritten elsewhere later is
                    // overwritten by the first one seen here.
                    _baseTip = btn.ToolTip;
                    _tipCaptured = true;
                }

                string label = SolrivelBadgeCount.Label(_count);
                // An empty label means nothing to show; both icons and the tooltip go back to what
                // was captured.
                if (label.Length == 0)
                {
                    if (_baseLarge != null) btn.LargeImage = _baseLarge;
                    if (_baseSmall != null) btn.Image = _baseSmall;
                    if (_tipCaptured) btn.ToolTip = _baseTip ?? "";
                }
                else
                {
                    // Draw from the base, never from what we last painted, so a
                    // number can't sit on top of itself across beats. A source
                    // that isn't a bitmap stays the shipped icon.
                    System.Windows.Media.Imaging.BitmapSource largeBase = _baseLarge as System.Windows.Media.Imaging.BitmapSource;
                    if (largeBase != null) btn.LargeImage = SolrivelBadgeImage.Compose(largeBase, label, Face());

                    System.Windows.Media.Imaging.BitmapSource smallBase = _baseSmall as System.Windows.Media.Imaging.BitmapSource;
                    if (smallBase != null) btn.Image = SolrivelBadgeImage.Compose(smallBase, label, Face());

                    // Replaces the tooltip outright from localized text; the captured tooltip is
                    // only used when restoring.
                    btn.ToolTip = L.T("ribbon.solrivel.tip")
                                + "\n" + string.Format(L.T("solrivel.host.badge_tip"), _count);
                }

                // What we set decides who counts as a repaint next time.
                _lastLarge = btn.LargeImage;
                _lastSmall = btn.Image;
            }
            catch (Exception ex)
            {
                // Only the exception type is logged; the button keeps whatever state it reached
                // before the failure.
                SolrivelHostLog.Write("badge_failed", ex.GetType().Name);
            }
        }

        // Paint it again as it stands, for when the ribbon has replaced the icon.
        public void Reapply()
        {
            // Goes through Apply, so a replaced icon is recaptured as the new base before
            // painting.
            Apply(_count);
        }

        PushButton Find()
        {
            // The button is cached once found; a miss is searched for again on every call.
            if (_button != null) return _button;

            try
            {
                foreach (RibbonPanel panel in _app.GetRibbonPanels(TabName))
                {
                    foreach (RibbonItem item in panel.GetItems())
                    {
                        PushButton pb = item as PushButton;
                        if (pb != null && pb.Name == ButtonName)
                        {
                            _button = pb;
                            return pb;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A tab Revit won't list to us right then; looked for again next beat.
            }

            // Logged once per instance however many times the lookup misses, so a missing button
            // doesn't flood the log.
            if (!_noButtonLogged)
            {
                _noButtonLogged = true;
                SolrivelHostLog.Write("badge_no_button");
            }
            return null;
        }

        // The bold Heebo face from the add-in's font folder. Cached at first use;
        // a null result falls back to the painter's default.
        System.Windows.Media.Typeface Face()
        {
            // One attempt only; a failed or absent font folder leaves null for the life of this
            // instance.
            if (_typefaceTried) return _typeface;
            _typefaceTried = true;

            try
            {
                string fonts = System.IO.Path.Combine(_addinDir, "Solrivel", "Fonts");
                if (System.IO.Directory.Exists(fonts))
                {
                    // The trailing separator makes the folder URI a base directory, so "./#Heebo"
                    // resolves to a family inside it.
                    System.Windows.Media.FontFamily family =
                        new System.Windows.Media.FontFamily(
                            new Uri(fonts + System.IO.Path.DirectorySeparatorChar),
                            "./#Heebo");

                    _typeface = new System.Windows.Media.Typeface(
                        family,
                        System.Windows.FontStyles.Normal,
                        System.Windows.FontWeights.Bold,
                        System.Windows.FontStretches.Normal);
                }
            }
            catch (Exception)
            {
                // No face of its own — the painter draws in its default.
            }

            return _typeface;
        }
    }
}
