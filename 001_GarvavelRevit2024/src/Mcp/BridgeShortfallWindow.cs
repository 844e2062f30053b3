/*
 * Builds and shows a modal WPF window with a bold title, a smaller source line, a wrapped body and
 * one close button, centred on the owner when a handle is given and on the screen otherwise. Any
 * failure while building or showing it closes the window if one exists and is swallowed, so the
 * caller never sees an exception.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Garvavel.Core.I18n;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Mcp
{
    /// <summary>
    /// The shortfall card — modal, in an owned WPF window, its one way out being "Close".
    /// </summary>
    internal static class BridgeShortfallWindow
    {
        internal static void Show(IntPtr owner, string title, string source, string body, string close)
        {
            // Declared before the try so the catch can close a window that was created before the
            // failure.
            Window w = null;
            try
            {
                w = new Window
                {
                    Title = title,
                    SizeToContent = SizeToContent.Height,
                    Width = 430,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                    WindowStartupLocation = owner != IntPtr.Zero ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
                };
                VitWindowStyle.Configure(w, owner);
                // The click, key and load handlers capture this local, which is never reassigned.
                var win = w;
                // IsCancel makes the Escape key press this button in WPF, so Escape and the button
                // close the window the same way.
                var close2 = VitWindowStyle.StyleSecondary(new Button
                {
                    Content = close, Padding = new Thickness(24, 9, 24, 9), FontSize = 15,
                    IsCancel = true, HorizontalAlignment = HorizontalAlignment.Left
                });
                close2.Click += (s, e) => win.Close();

                var panel = new StackPanel { Margin = new Thickness(17, 16, 17, 16) };
                panel.Children.Add(new TextBlock { Text = title, FontSize = 19, FontWeight = FontWeights.Bold,
                    Foreground = VitWindowStyle.Ink, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 4) });
                panel.Children.Add(new TextBlock { Text = source, FontSize = 13,
                    Foreground = VitWindowStyle.Ink2, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10) });
                panel.Children.Add(new TextBlock { Text = body, FontSize = 15,
                    Foreground = VitWindowStyle.Ink, LineHeight = 23, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 14) });
                panel.Children.Add(close2);
                VitWindowStyle.SetWindowContent(w, panel);
                // Escape is also handled at window level and marked handled, so it closes the
                // window even when the button lacks focus.
                w.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) { win.Close(); e.Handled = true; } };
                w.Loaded += (s, e) => close2.Focus();
                // ShowDialog blocks until the window closes, which makes the card modal to the
                // caller.
                w.ShowDialog();
            }
            catch { try { w?.Close(); } catch { } }
        }
    }
}
