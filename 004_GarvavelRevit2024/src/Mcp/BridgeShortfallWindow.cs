/*
 * Builds and shows a modal WPF window with a title, a source line, body text and one close button,
 * styled through VitWindowStyle. It centres on the owner when a handle is given and on the screen
 * otherwise, and it mirrors its layout for right-to-left languages. The button and Escape both
 * close it, and focus moves to the button once the window has loaded. Any failure while building
 * or showing is swallowed after an attempt to close the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Garvavel.Core.I18n;
using Garvavel.Revit2024.UI;
using RtTextBlock = System.Windows.Controls.TextBlock;

namespace Garvavel.Revit2024.Mcp
{
    /// <summary>
    /// The plain window behind a refused request. Same runtime window style as the card:
    /// the theme's fonts and close button, RTL and owner-centring from <see cref="L"/>;
    /// closed by its one button or by Escape.
    /// </summary>
    internal static class BridgeShortfallWindow
    {
        internal static void Show(nint owner, string title, string source, string body, string close)
        {
            // Declared outside the try block so the catch block can close a window that was
            // already created.
            Window? window = null;
            try
            {
                window = new Window
                {
                    Title = title, SizeToContent = SizeToContent.Height, Width = 430,
                    ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                    FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                    WindowStartupLocation = owner != IntPtr.Zero ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
                };
                VitWindowStyle.Configure(window, owner);
                // A non-null copy for the event handlers below, since window is nullable so that
                // the catch block can reach it.
                var w = window;
                // IsCancel lets Escape press this button in a WPF dialog, in addition to the
                // KeyDown handler below.
                var closeButton = new System.Windows.Controls.Button
                {
                    Content = close, Padding = new Thickness(24, 9, 24, 9), FontSize = 15,
                    IsCancel = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Left
                };
                // The button returned here is the one that gets the click handler and goes into
                // the panel.
                var btn = VitWindowStyle.StyleSecondary(closeButton);
                btn.Click += (_, _) => w.Close();
                var panel = new StackPanel { Margin = new Thickness(17, 16, 17, 16) };
                panel.Children.Add(new RtTextBlock
                {
                    Text = title, FontSize = 19, FontWeight = FontWeights.Bold,
                    Foreground = VitWindowStyle.Ink, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 4)
                });
                panel.Children.Add(new RtTextBlock
                {
                    Text = source, FontSize = 13, Foreground = VitWindowStyle.Ink2,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
                });
                panel.Children.Add(new RtTextBlock
                {
                    Text = body, FontSize = 15, Foreground = VitWindowStyle.Ink, LineHeight = 23,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14)
                });
                panel.Children.Add(btn);
                VitWindowStyle.SetWindowContent(window, panel);
                // Marking the key handled stops Escape from going on to other handlers after the
                // window has closed.
                window.KeyDown += (_, e) => { if (e.Key == Key.Escape) { w.Close(); e.Handled = true; } };
                window.Loaded += (_, _) => btn.Focus();
                // Blocks until the window is closed by the button, by Escape or by its own close
                // control.
                window.ShowDialog();
            }
            catch
            {
                // A failure to close is ignored too, since this method must not throw.
                try { window?.Close(); } catch { /* shown but unclosable: leave it */ }
            }
        }
    }
}
