/*
 * Shows a small borderless, topmost toast near the bottom-right of the screen with a colored dot
 * and a line of text, then closes it on a timer. ShowSuccess forwards to Show with non-error
 * styling. Show builds the window, makes it visible but transparent, measures it, places it, makes
 * it opaque, and then starts a DispatcherTimer that closes it. Error toasts use the Bad brush for
 * the border and dot; other toasts use the clay brushes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.UI
{
    // Bottom-right notice, ~3s. Auto-dismisses.
    public static class GarvavelToast
    {
        public static void ShowSuccess(string text, IntPtr ownerHandle, int durationMs = 3000)
        {
            Show(text, false, ownerHandle, durationMs);
        }

        public static void Show(string text, bool isError, IntPtr ownerHandle, int durationMs)
        {
            // Opacity starts at 0 so the window can be shown and measured before it is moved into
            // place, then revealed.
            var win = new Window
            {
                Title = "Garvavel",
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                Topmost = true,
                SizeToContent = SizeToContent.WidthAndHeight,
                FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                FontFamily = VitWindowStyle.Font,
                ResizeMode = ResizeMode.NoResize,
                Focusable = false,
                Opacity = 0
            };
            if (ownerHandle != IntPtr.Zero)
            {
                // The owner is set through the interop helper because only a native handle is
                // available, not a WPF Window.
                var h = new System.Windows.Interop.WindowInteropHelper(win) { Owner = ownerHandle };
            }

            var border = new Border
            {
                Background = VitWindowStyle.Paper,
                BorderBrush = isError ? VitWindowStyle.Bad : VitWindowStyle.ClayInk,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(VitTheme.RadiusControl + 1), // 8
                Padding = new Thickness(20, 14, 20, 14),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 14, ShadowDepth = 3, Opacity = 0.35, Color = Colors.Black
                }
            };
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            panel.Children.Add(new Ellipse
            {
                Width = 10, Height = 10,
                Fill = isError ? VitWindowStyle.Bad : VitWindowStyle.Clay,
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = VitWindowStyle.Ink,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            });
            border.Child = panel;
            win.Content = border;

            var work = System.Windows.SystemParameters.WorkArea;
            // Show must run before ActualWidth and ActualHeight are read, since SizeToContent only
            // measures once the window is displayed. For example, a work-area right edge of 1920
            // and a width of 300 give Left = 1590.
            win.Show();
            win.Left = work.Right - win.ActualWidth - 30;
            win.Top = work.Bottom - win.ActualHeight - 60;
            // The work-area position is a first estimate. Glass.PlaceBottomRightOn then receives
            // the same 30 and 60 margins along with the owner handle.
            Glass.PlaceBottomRightOn(win, ownerHandle, 30, 60); // 30,60 margins
            win.Opacity = 1;

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(durationMs) };
            timer.Tick += delegate
            {
                // The timer is stopped first so Tick runs only once, and any exception thrown by
                // Close is ignored.
                timer.Stop();
                try { win.Close(); } catch { }
            };
            timer.Start();
        }
    }
}
