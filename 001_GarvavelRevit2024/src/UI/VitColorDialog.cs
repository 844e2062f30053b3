/*
 * Shows a modal WPF colour picker and writes the chosen RGB back through the ref bytes only when
 * OK closes it. Swatch clicks, typed codes and drags on the spectrum all end in the setColor
 * lambda. setColor updates the captured cr/cg/cb, the preview, the code text and the shared
 * hue/sat/val state, then redraws the spectrum. The spectrum keeps its own HSV values, so a drag
 * does not lose its hue on colours that have none. A setting flag stops the code box's TextChanged
 * handler from reacting to text that setColor writes itself.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Garvavel.Core.I18n;
using Garvavel.Core.Ui;

namespace Garvavel.Revit2024.UI
{
    /// <summary>
    /// Custom colour dialog in the plugin's design language: 48 base
    /// colours in an 8x6 swatch grid, a code field for direct entry,
    /// and a "more colours" spectrum (HSV field + hue strip) hidden
    /// behind one button.
    /// </summary>
    internal static class VitColorDialog
    {
        /// <summary>base colours, 8 per row, row-major</summary>
        private static readonly uint[] Palette = new uint[]
        {
            0xFF8080, 0xFFFF80, 0x80FF80, 0x00FF80, 0x80FFFF, 0x0080FF, 0xFF80C0, 0xFF80FF,
            0xFF0000, 0xFFFF00, 0x80FF00, 0x00FF40, 0x00FFFF, 0x0080C0, 0x8080C0, 0xFF00FF,
            0x804040, 0xFF8040, 0x00FF00, 0x008080, 0x004080, 0x8080FF, 0x800040, 0xFF0080,
            0x800000, 0xFF8000, 0x008000, 0x008040, 0x0000FF, 0x0000A0, 0x800080, 0x8000FF,
            0x400000, 0x804000, 0x004000, 0x004040, 0x000080, 0x000040, 0x400040, 0x400080,
            0x000000, 0x808000, 0x808040, 0x808080, 0x408080, 0xC0C0C0, 0x400040, 0xFFFFFF
        };

        /// <summary>
        /// The caller's colour is the starting selection. A zero owner handle centres the window on
        /// screen instead of on the owner.
        /// </summary>
        public static bool Pick(IntPtr owner, ref byte r, ref byte g, ref byte b)
        {
            // Working copies are needed because C# lambdas cannot capture ref parameters; they are
            // copied back only after OK.
            byte cr = r, cg = g, cb = b;
            bool ok = false;
            var win = new Window
            {
                Title = "Garvavel — " + L.T("colorDlg.title"),
                Width = 344,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = owner != IntPtr.Zero ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                FontSize = 13, ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize
            };
            VitWindowStyle.Configure(win, owner);

            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(VitWindowStyle.SectionLabel(L.T("colorDlg.title"), 15));

            var preview = new Border
            {
                Width = 56,
                Height = 28,
                CornerRadius = new CornerRadius(4),
                BorderBrush = VitWindowStyle.Line,
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Kept left-to-right even in a right-to-left UI, so the colour code always reads in
            // one direction.
            var code = VitWindowStyle.StyleTextBox(new TextBox
            {
                Width = 110,
                FlowDirection = FlowDirection.LeftToRight,
                FontFamily = VitWindowStyle.MonoFont,
                MaxLength = 9,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            });

            // live spectrum state: hue in degrees, sat/value 0..1
            double hue = 0, sat = 0, val = 0;
            // Set true while setColor writes code.Text, so the TextChanged handler ignores that
            // write instead of parsing it back.
            bool setting = false;
            // Saturation/value field, 270 x 150: x maps saturation 0..1 left to right, y maps
            // value 1..0 top to bottom. Its background holds the pure hue, set by redrawSpectrum.
            var field = new Canvas { Width = 270, Height = 150, ClipToBounds = true, Cursor = Cursors.Cross };
            // White on the left fading to transparent on the right (angle 0), which lowers
            // saturation toward the left edge.
            field.Children.Add(new Rectangle
            {
                Width = 270,
                Height = 150,
                Fill = new LinearGradientBrush(Colors.White, Color.FromArgb(0, 255, 255, 255), 0)
            });
            // Transparent at the top to black at the bottom (angle 90); drawn over the white
            // layer, it lowers value toward the bottom edge.
            field.Children.Add(new Rectangle
            {
                Width = 270,
                Height = 150,
                Fill = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Colors.Black, 90)
            });
            // The marker is not hit-testable, so clicks on it still reach the field.
            var ring = new Ellipse
            {
                Width = 12,
                Height = 12,
                Stroke = Brushes.White,
                StrokeThickness = 2,
                IsHitTestVisible = false,
                Effect = new DropShadowEffect { BlurRadius = 2, ShadowDepth = 0, Opacity = 0.8 }
            };
            field.Children.Add(ring);

            var stops = new GradientStopCollection();
            // Seven stops at hue i*60, placed at offset i/6, so hues 0 to 360 span the strip from
            // top to bottom.
            for (int i = 0; i <= 6; i++)
            {
                byte hr, hg, hb;
                ColorHsv.ToRgb(i * 60, 1, 1, out hr, out hg, out hb);
                stops.Add(new GradientStop(Color.FromRgb(hr, hg, hb), i / 6.0));
            }
            var bar = new Canvas
            {
                Width = 24,
                Height = 150,
                ClipToBounds = true,
                Cursor = Cursors.Hand,
                Background = new LinearGradientBrush(stops, 90)
            };
            // The 4 px notch is centred on the current hue by the -2 offset in redrawSpectrum.
            var notch = new Border
            {
                Width = 24,
                Height = 4,
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(1.5),
                Background = Brushes.Transparent,
                IsHitTestVisible = false
            };
            bar.Children.Add(notch);
            // Collapsed until "more" is clicked. It is forced left-to-right so the field stays
            // left of the hue strip in RTL layouts too.
            var spectrum = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Thickness(0, 0, 0, 12),
                Visibility = Visibility.Collapsed
            };
            spectrum.Children.Add(new Border { BorderBrush = VitWindowStyle.Line, BorderThickness = new Thickness(1), Child = field });
            spectrum.Children.Add(new Border { BorderBrush = VitWindowStyle.Line, BorderThickness = new Thickness(1), Child = bar, Margin = new Thickness(10, 0, 0, 0) });

            // dragging the panels must not move the window
            WindowDrag.SetNoDrag(field, true);
            WindowDrag.SetNoDrag(bar, true);

            // Positions the markers from the HSV state, centring the 12 px ring with -6. Example:
            // sat 0.5, val 0.25 puts the ring at left 129, top 106.5; hue 180 puts the notch at
            // top 73.
            Action redrawSpectrum = () => {
                byte hr, hg, hb;
                ColorHsv.ToRgb(hue, 1, 1, out hr, out hg, out hb);
                field.Background = new SolidColorBrush(Color.FromRgb(hr, hg, hb));
                Canvas.SetLeft(ring, sat * 270 - 6);
                Canvas.SetTop(ring, (1 - val) * 150 - 6);
                Canvas.SetTop(notch, hue / 360 * 150 - 2);
            };
            // writeCode is false when the text box is the source, so typed text is not reformatted
            // under the cursor. fromField is true when the spectrum is the source, so HSV is not
            // recomputed from rounded RGB.
            Action<byte, byte, byte, bool, bool> setColor = (rr, gg, bb, writeCode, fromField) => {
                cr = rr; cg = gg; cb = bb;
                preview.Background = new SolidColorBrush(Color.FromRgb(rr, gg, bb));
                if (writeCode)
                {
                    setting = true;
                    code.Text = ColorCode.Format(rr, gg, bb);
                    setting = false;
                }
                // a swatch or typed value re-seats the spectrum from the
                // colour; white has no hue, so a dragged hue survives it
                if (!fromField)
                {
                    double h = 0, s = 0, v = 0;
                    ColorHsv.FromRgb(rr, gg, bb, out h, out s, out v);
                    // The same applies to any colour whose saturation or value is 0, black
                    // included: the hue is kept while sat and val are always taken.
                    if (s > 0 && v > 0) hue = h;
                    sat = s;
                    val = v;
                }
                redrawSpectrum();
            };
            // Converts the current HSV to RGB and pushes it through setColor with the code
            // rewritten and the spectrum state left as dragged.
            Action fromSpectrum = () => {
                byte hr, hg, hb;
                ColorHsv.ToRgb(hue, sat, val, out hr, out hg, out hb);
                setColor(hr, hg, hb, true, true);
            };
            Action<System.Windows.Input.MouseEventArgs> fieldAt = e => {
                var p = e.GetPosition(field);
                // Clamping keeps drags that leave the field at the edge. Example: X 135 gives sat
                // 0.5, and Y -10 clamps to 0, giving val 1.
                sat = Math.Max(0, Math.Min(1, p.X / 270));
                val = 1 - Math.Max(0, Math.Min(1, p.Y / 150));
                fromSpectrum();
            };
            Action<System.Windows.Input.MouseEventArgs> barAt = e => {
                var p = e.GetPosition(bar);
                // Capped just below 360 so the bottom edge stays inside the range. Example: Y 75
                // gives hue 180.
                hue = Math.Max(0, Math.Min(359.999, p.Y / 150 * 360));
                fromSpectrum();
            };
            // Capturing the mouse keeps updates coming while the drag leaves the field. Marking
            // the press handled stops it from travelling further up the tree.
            field.MouseLeftButtonDown += (s, e) => { field.CaptureMouse(); fieldAt(e); e.Handled = true; };
            // Updates happen only while captured, that is, during a drag started on the field.
            field.MouseMove += (s, e) => { if (field.IsMouseCaptured) fieldAt(e); };
            field.MouseLeftButtonUp += (s, e) => field.ReleaseMouseCapture();
            bar.MouseLeftButtonDown += (s, e) => { bar.CaptureMouse(); barAt(e); e.Handled = true; };
            bar.MouseMove += (s, e) => { if (bar.IsMouseCaptured) barAt(e); };
            bar.MouseLeftButtonUp += (s, e) => bar.ReleaseMouseCapture();

            // palette: 8 swatches per row
            var grid = new UniformGrid { Columns = 8, Margin = new Thickness(0, 12, 0, 12), FlowDirection = FlowDirection.LeftToRight };
            foreach (uint c in Palette)
            {
                // Unpacks 0xRRGGBB by shifting; the byte cast drops the higher bits. Example:
                // 0xFF8040 gives 255, 128, 64.
                byte pr = (byte)(c >> 16), pg = (byte)(c >> 8), pb = (byte)c;
                var sw = new Border
                {
                    Height = 28,
                    Margin = new Thickness(2),
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(Color.FromRgb(pr, pg, pb)),
                    BorderBrush = VitWindowStyle.Line,
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    ToolTip = ColorCode.Format(pr, pg, pb)
                };
                WindowDrag.SetNoDrag(sw, true);
                // Gives each swatch its colour code as an accessible name, since it has no text
                // content.
                AutomationProperties.SetName(sw, ColorCode.Format(pr, pg, pb));
                // pr, pg and pb are declared inside the loop, so each handler keeps its own swatch
                // colour.
                sw.MouseLeftButtonUp += (s, e) => setColor(pr, pg, pb, true, false);
                grid.Children.Add(sw);
            }
            panel.Children.Add(grid);

            var codeRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 16)
            };
            codeRow.Children.Add(preview);
            codeRow.Children.Add(code);
            var more = VitWindowStyle.StyleSecondary(new Button
            {
                Content = L.T("colorDlg.more"),
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            // Once shown, the spectrum stays open; the button is disabled rather than toggling.
            more.Click += (s, e) => { spectrum.Visibility = Visibility.Visible; more.IsEnabled = false; };
            codeRow.Children.Add(more);
            panel.Children.Add(codeRow);
            panel.Children.Add(spectrum);
            // Seeds the preview, code and spectrum from the caller's colour once every control
            // exists. The TextChanged handler is attached afterwards, so this write is not parsed
            // back.
            setColor(cr, cg, cb, true, false);

            code.TextChanged += (s, e) => {
                if (setting) return;
                byte pr, pg, pb;
                // Text that does not parse is ignored, so the last valid colour stays selected
                // while the user is still typing.
                if (ColorCode.TryParse(code.Text, out pr, out pg, out pb)) setColor(pr, pg, pb, false, false);
            };

            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            // IsDefault lets Enter confirm; the cancel button's IsCancel lets Esc close without
            // applying.
            var okButton = VitWindowStyle.StylePrimary(new Button { Content = L.T("common.ok"), Padding = new Thickness(22, 6, 22, 6), FontWeight = FontWeights.Bold, IsDefault = true });
            okButton.Click += (s, e) => { ok = true; win.Close(); };
            var cancelButton = VitWindowStyle.StyleSecondary(new Button { Content = L.T("common.cancel"), Padding = new Thickness(20, 6, 20, 6), IsCancel = true, Margin = new Thickness(0, 0, 8, 0) });
            cancelButton.Click += (s, e) => { ok = false; win.Close(); };
            // Cancel is added first so it sits before OK in the row.
            actions.Children.Add(cancelButton);
            actions.Children.Add(okButton);
            panel.Children.Add(actions);

            VitWindowStyle.SetWindowContent(win, panel);
            // Blocks until the window closes. Closing it by the title bar leaves ok false, which
            // is the same as Cancel.
            win.ShowDialog();
            if (!ok) return false;
            r = cr; g = cg; b = cb;
            return true;
        }
    }
}
