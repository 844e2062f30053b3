/*
 * Shows a small borderless, topmost notice window near the bottom-right corner and closes it on a
 * timer. It stays invisible until it has been placed. ShowSuccess forwards to Show with the
 * non-error colours. Show builds a card holding a coloured dot and the text, shows the window,
 * positions it, makes it visible, then starts a DispatcherTimer that closes it once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Garvavel.Core;

namespace Garvavel.Revit2024.UI
{
    /// <summary>
    /// Non-modal transient feedback that closes itself after a delay.
    /// </summary>
    public static class GarvavelToast
    {
        public static void ShowSuccess(string text, IntPtr ownerHandle, int durationMs = 3000)
        {
            // A success toast gets the clay border and dot; only isError true switches both to the
            // Bad brush.
            Show(text, isError: false, ownerHandle, durationMs);
        }

        public static void Show(string text, bool isError, IntPtr ownerHandle, int durationMs)
        {
            var win = new Window
            {
                Title = "Garvavel", WindowStyle = WindowStyle.None, AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent, ShowInTaskbar = false,
                Topmost = true, SizeToContent = SizeToContent.WidthAndHeight,
                FlowDirection = I18n.L.IsRtl ? System.Windows.FlowDirection.RightToLeft
                                    : System.Windows.FlowDirection.LeftToRight,
                FontFamily = VitWindowStyle.Font, ResizeMode = ResizeMode.NoResize,
                Focusable = false,
                Opacity = 0,                      // hidden until placed below
            };
            // A zero handle leaves the toast unowned; otherwise the native owner is set on the WPF
            // window before it is shown.
            if (ownerHandle != IntPtr.Zero)
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(win);
                helper.Owner = ownerHandle;
            }

            var card = new Border
            {
                Background = VitWindowStyle.Paper,
                BorderBrush = isError ? VitWindowStyle.Bad : VitWindowStyle.ClayInk,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20, 14, 20, 14),
                Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Opacity = 0.35, Color = System.Windows.Media.Colors.Black },
            };
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var mark = new Ellipse
            {
                Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center,
                Fill = isError ? VitWindowStyle.Bad : VitWindowStyle.Clay,
            };
            row.Children.Add(mark);
            row.Children.Add(new TextBlock
            {
                Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = VitWindowStyle.Ink, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
            });
            card.Child = row;
            win.Content = card;

            var area = SystemParameters.WorkArea;
            // Show must come before positioning, because with SizeToContent the ActualWidth and
            // ActualHeight are only measured once the window is shown; Opacity 0 hides it
            // meanwhile.
            win.Show();
            // Example: a work area ending at x=1920 and a 300-wide toast give Left = 1920 - 300 -
            // 30 = 1590.
            win.Left = area.Right - win.ActualWidth - 30;
            win.Top = area.Bottom - win.ActualHeight - 60;
            // Receives the same 30 and 60 margins plus the owner handle, and may move the toast
            // again before it becomes visible on the next line.
            Glass.PlaceBottomRightOn(win, ownerHandle, 30, 60);
            win.Opacity = 1;

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(durationMs) };
            // Stopping the timer first makes the tick act only once, and any exception from Close
            // is swallowed inside the timer callback.
            timer.Tick += (_, __) =>
            {
                timer.Stop();
                try { win.Close(); } catch { }
            };
            timer.Start();
        }
    }
}
