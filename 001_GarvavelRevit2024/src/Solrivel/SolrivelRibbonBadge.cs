/*
 * Overlays a numeric badge on the large and small images of the Solrivel ribbon button and swaps
 * in a badge tooltip. When the count's label is empty, it puts back the images and tooltip the
 * button had before any badge. Apply finds the button once by tab and name and caches it. It also
 * remembers the images it last set, so it can tell when something else has replaced them, and it
 * keeps the first tooltip it sees as the one to restore. Reapply runs Apply again with the stored
 * count, and the bold typeface for the digits is loaded lazily.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// תג מספרי על כפתור ה-Solrivel ברצועה: מרכיב את המספר על התמונות המקוריות ומחזיר אותן כשאין מה להציג.
    /// </summary>
    internal sealed class SolrivelRibbonBadge
    {
        /// <summary>
        /// The button is matched by this internal name on any panel of this tab.
        /// </summary>
        private const string ButtonName = "Garvavel_Solrivel";
        private const string TabName = "Garvavel";

        private readonly UIControlledApplication _app;
        private readonly string _addinDir;
        /// <summary>
        /// Cached after the first successful Find, so the ribbon is searched only until the button
        /// has been found once.
        /// </summary>
        private PushButton _button;
        /// <summary>
        /// Keeps the missing-button log entry to one per instance, however often Apply runs before
        /// the button exists.
        /// </summary>
        private bool _noButtonLogged;
        private ImageSource _baseLarge;
        private ImageSource _baseSmall;
        /// <summary>
        /// The images Apply itself assigned last, compared by reference to detect that some other
        /// code has replaced the button's images.
        /// </summary>
        private ImageSource _lastLarge;
        private ImageSource _lastSmall;
        private string _baseTip;
        /// <summary>
        /// The tooltip is captured on the first Apply that reaches the button, even when the
        /// captured value is null.
        /// </summary>
        private bool _tipCaptured;
        private Typeface _typeface;
        private bool _typefaceTried;
        private int _count;

        public SolrivelRibbonBadge(UIControlledApplication app, string addinDir)
        {
            _app = app;
            _addinDir = addinDir;
        }

        public int Count { get { return _count; } }

        public void Apply(int count)
        {
            try
            {
                // Negative input clamps to zero, so Apply(-3) stores 0 and is treated like a zero
                // count.
                _count = Math.Max(0, count);
                PushButton button = Find();
                // Without a button the count is still stored, so a later Reapply can badge the
                // button once it exists.
                if (button == null) return;

                // התמונות הוחלפו מבחוץ — הן הבסיס החדש.
                if (button.LargeImage != _lastLarge || button.Image != _lastSmall)
                {
                    _baseLarge = button.LargeImage;
                    _baseSmall = button.Image;
                }
                if (!_tipCaptured)
                {
                    _baseTip = button.ToolTip;
                    _tipCaptured = true;
                }

                string label = SolrivelBadgeCount.Label(_count);
                // An empty label means no badge is shown, so the base images and the first tooltip
                // go back on the button.
                if (label.Length == 0)
                {
                    if (_baseLarge != null) button.LargeImage = _baseLarge;
                    if (_baseSmall != null) button.Image = _baseSmall;
                    if (_tipCaptured) button.ToolTip = _baseTip ?? "";
                }
                else
                {
                    // Only BitmapSource images can be composed; an image of another type is left
                    // on the button unchanged.
                    BitmapSource large = _baseLarge as BitmapSource;
                    if (large != null) button.LargeImage = SolrivelBadgeImage.Compose(large, label, Face());
                    BitmapSource small = _baseSmall as BitmapSource;
                    if (small != null) button.Image = SolrivelBadgeImage.Compose(small, label, Face());
                    button.ToolTip = L.T("ribbon.solrivel.tip") + "\n" + string.Format(L.T("solrivel.host.badge_tip"), _count);
                }

                // Recording what is now on the button means the next call sees a change only if
                // other code replaced the images in between.
                _lastLarge = button.LargeImage;
                _lastSmall = button.Image;
            }
            catch (Exception e)
            {
                // Only the exception type name is logged, and the failure is swallowed, so the
                // button may keep whatever was assigned before the throw.
                SolrivelHostLog.Write("badge_failed", e.GetType().Name);
            }
        }

        public void Reapply()
        {
            Apply(_count);
        }

        private PushButton Find()
        {
            if (_button != null) return _button;
            try
            {
                foreach (RibbonPanel panel in _app.GetRibbonPanels(TabName))
                {
                    foreach (RibbonItem item in panel.GetItems())
                    {
                        PushButton button = item as PushButton;
                        if (button != null && button.Name == ButtonName)
                        {
                            _button = button;
                            return button;
                        }
                    }
                }
            }
            catch (Exception) { }

            if (!_noButtonLogged)
            {
                _noButtonLogged = true;
                SolrivelHostLog.Write("badge_no_button");
            }
            return null;
        }

        /// <summary>הגופן המצורף מתיקיית Solrivel\Fonts; נטען פעם אחת, ואם אין — null.</summary>
        private Typeface Face()
        {
            // Only one load attempt is made, even if it produced null, so a missing Fonts folder
            // is not probed again on every badge.
            if (_typefaceTried) return _typeface;
            _typefaceTried = true;
            try
            {
                string fonts = Path.Combine(_addinDir, "Solrivel", "Fonts");
                if (Directory.Exists(fonts))
                {
                    // The trailing separator makes the folder URI a base directory, and "./#Heebo"
                    // selects that family from the font files in it.
                    _typeface = new Typeface(
                        new FontFamily(new Uri(fonts + Path.DirectorySeparatorChar), "./#Heebo"),
                        FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
                }
            }
            catch (Exception) { }
            return _typeface;
        }
    }
}
