/*
 * Builds and shows a modal WPF window that collects an activation key and three contact fields,
 * validates them and calls LicenseManager.Activate. The key box and each contact box sit in a Grid
 * with a placeholder TextBlock laid over them, and the placeholder's visibility follows focus and
 * emptiness. Validation errors and activation failures appear in one shared error line and leave
 * the window open. Only a successful activation assigns the local result before the window closes,
 * and Show returns that local value once ShowDialog ends.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;
using Garvavel.Core.Licensing.Server;

namespace Garvavel.Revit2024.UI
{
    /// <summary>Result of the activation dialog: the activated license.</summary>
    public sealed class ActivationResult
    {
        /// <summary>
        /// Built only on the success path, from the entry returned by Activate.
        /// </summary>
        public ActivationResult(LicenseEntry entry) { Entry = entry; }
        public LicenseEntry Entry { get; }
    }

    /// <summary>
    /// Activation dialog: the user enters the activation key plus office, architect and e-mail,
    /// and the license is activated through LicenseManager. A result of null means only
    /// «user cancelled» (cancel / X), which the caller distinguishes from activation success.
    /// </summary>
    public static class ActivationDialog
    {
        public static ActivationResult Show(IntPtr revitHandle)
        {
            var win = new Window
            {
                Title = "Garvavel — " + L.T("activate.title"),
                Width = 520,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                FontSize = 13,
                ShowInTaskbar = false,
                ResizeMode = ResizeMode.NoResize,
            };
            VitWindowStyle.Configure(win, revitHandle);
            var root = new StackPanel { Margin = new Thickness(22) };

            root.Children.Add(new TextBlock
            {
                Text = L.T("activate.heading"),
                FontSize = 22, FontWeight = FontWeights.SemiBold,
                Foreground = VitWindowStyle.Ink,
                Margin = new Thickness(0, 0, 0, 6),
            });
            root.Children.Add(new TextBlock
            {
                Text = L.T("activate.subheading"),
                FontSize = 13, Foreground = VitWindowStyle.Ink2, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 18),
            });

            root.Children.Add(new TextBlock
            {
                Text = L.T("activate.keyLabel"),
                FontSize = 12, Foreground = VitWindowStyle.Ink3, Margin = new Thickness(0, 0, 0, 4),
            });
            // Upper-casing and the 20-character limit apply as the user types, so the text checked
            // by IsWellFormedKey is already upper-case and at most 20 characters long.
            var keyBox = VitWindowStyle.StyleTextBox(new TextBox
            {
                FontSize = 17, FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(10, 8, 10, 8),
                FlowDirection = FlowDirection.LeftToRight,   // key chars don't reverse under RTL UI
                HorizontalContentAlignment = HorizontalAlignment.Left,
                CharacterCasing = CharacterCasing.Upper,
                MaxLength = 20,
                Tag = L.T("activate.keyHint"),   // placeholder text
            });
            keyBox.FontFamily = VitWindowStyle.MonoFont;
            // Overlay placeholder for the key field (IsHitTestVisible=false).
            var keyHint = new TextBlock
            {
                Text = L.T("activate.keyHint"), FontSize = 17, FontFamily = VitWindowStyle.MonoFont,
                Foreground = VitWindowStyle.Ink4, Margin = new Thickness(14, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight,
                IsHitTestVisible = false,
            };
            // The TextBox is added before the hint, so the hint draws on top of it in the same
            // Grid cell.
            var keyGrid = new Grid();
            keyGrid.Children.Add(keyBox);
            keyGrid.Children.Add(keyHint);
            // The hint is hidden on focus. A text change or loss of focus shows it again whenever
            // the box is empty, including when the user clears the text while the box has focus.
            keyBox.TextChanged += (_, __) => keyHint.Visibility = string.IsNullOrEmpty(keyBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            keyBox.GotFocus += (_, __) => keyHint.Visibility = Visibility.Collapsed;
            keyBox.LostFocus += (_, __) => keyHint.Visibility = string.IsNullOrEmpty(keyBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            root.Children.Add(keyGrid);

            var (boxOffice, gridOffice) = MakeField(L.T("activate.field.office.hint"));
            var (boxArchitect, gridArchitect) = MakeField(L.T("activate.field.architect.hint"));
            var (boxEmail, gridEmail) = MakeField(L.T("activate.field.email.hint"));
            // Each label is placed directly above its field grid; the first label gets a larger
            // top margin (14) than the next two (10).
            root.Children.Add(FieldLabel(L.T("activate.field.office"), 14));
            root.Children.Add(gridOffice);
            root.Children.Add(FieldLabel(L.T("activate.field.architect"), 10));
            root.Children.Add(gridArchitect);
            root.Children.Add(FieldLabel(L.T("activate.field.email"), 10));
            root.Children.Add(gridEmail);

            // One error line is shared by every failure path; each path overwrites its text and
            // makes it visible.
            var error = new TextBlock
            {
                FontSize = 12, Foreground = VitWindowStyle.Bad, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed,
            };
            root.Children.Add(error);

            // Only the Activate handler assigns a non-null value, right before closing. Later,
            // Escape and the title-bar close all leave it null.
            ActivationResult result = null;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 22, 0, 0) };
            var btnLater = VitWindowStyle.StyleSecondary(NewBtn(L.T("activate.btn.later")));
            // IsCancel makes Escape trigger this button's Click handler.
            btnLater.IsCancel = true;
            btnLater.Padding = new Thickness(20, 6, 20, 6);
            btnLater.Margin = new Thickness(0, 0, 8, 0);
            btnLater.Click += (_, __) => { result = null; win.Close(); };
            var btnActivate = VitWindowStyle.StylePrimary(NewBtn(L.T("activate.btn.activate")));
            btnActivate.FontWeight = FontWeights.Bold;
            // IsDefault makes Enter trigger the Activate handler, including its validation.
            btnActivate.IsDefault = true;
            btnActivate.Padding = new Thickness(28, 6, 28, 6);
            btnActivate.Click += (_, __) =>
            {
                // Checks run in order: key format, then empty contact fields, then the server
                // call. Each failure shows its message and returns without closing the window.
                string key = keyBox.Text ?? "";
                if (!LicenseManager.IsWellFormedKey(key))
                {
                    error.Text = L.T("activate.err.invalid");
                    error.Visibility = Visibility.Visible;
                    // Selects the whole key so the user can retype it at once.
                    keyBox.SelectAll(); keyBox.Focus();
                    return;
                }
                // Trimmed, so a field containing only spaces counts as empty.
                string office = (boxOffice.Text ?? "").Trim();
                string architect = (boxArchitect.Text ?? "").Trim();
                string email = (boxEmail.Text ?? "").Trim();
                if (office.Length == 0 || architect.Length == 0 || email.Length == 0)
                {
                    error.Text = L.T("activate.err.fields");
                    error.Visibility = Visibility.Visible;
                    return;
                }
                LicenseEntry entry;
                try
                {
                    entry = LicenseManager.Activate(key, office, architect, email);
                }
                catch (LicenseActivationException ex)
                {
                    // Network and Revoked failures get their own messages; any other failure
                    // reason falls back to the invalid-key text.
                    error.Text = ex.Reason == ActivationFailure.Network
                        ? L.T("activate.err.network")
                        : ex.Reason == ActivationFailure.Revoked
                            ? L.T("activate.err.revoked")
                            : L.T("activate.err.invalid");
                    error.Visibility = Visibility.Visible;
                    return;
                }
                catch (Exception ex)
                {
                    // Unexpected exceptions are recorded in diagnostics, but the user sees the
                    // same invalid-key message.
                    LicDiag.Err("activate", "activate_dialog", DiagReason.activate_failed, ex);
                    error.Text = L.T("activate.err.invalid");
                    error.Visibility = Visibility.Visible;
                    return;
                }
                result = new ActivationResult(entry);
                win.Close();
            };
            buttons.Children.Add(btnLater);
            buttons.Children.Add(btnActivate);
            root.Children.Add(buttons);

            VitWindowStyle.SetWindowContent(win, root);
            keyBox.Focus();
            // ShowDialog blocks until a handler or the user closes the window, so result holds its
            // final value when it is returned.
            win.ShowDialog();
            return result;
        }

        private static Button NewBtn(string text) => new Button { Content = text, Padding = new Thickness(12, 6, 12, 6) };

        private static TextBlock FieldLabel(string text, double topMargin) => new TextBlock
        {
            Text = text, FontSize = 12, Foreground = VitWindowStyle.Ink3, Margin = new Thickness(0, topMargin, 0, 4),
        };

        /// <summary>Boxed single-line field with its own placeholder: an overlay TextBlock (IsHitTestVisible=false).
        /// Returns the TextBox plus the Grid wrapping it.</summary>
        private static (TextBox, Grid) MakeField(string placeholder)
        {
            // Unlike the key box, these fields keep the UI flow direction and keep text as typed,
            // capped at 90 characters.
            var box = VitWindowStyle.StyleTextBox(new TextBox { FontSize = 14, FontFamily = VitWindowStyle.Font, Padding = new Thickness(8, 6, 8, 6), MaxLength = 90 });
            var hint = new TextBlock
            {
                Text = placeholder, FontSize = 14, Foreground = VitWindowStyle.Ink4,
                Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            var grid = new Grid();
            grid.Children.Add(box);
            grid.Children.Add(hint);
            box.TextChanged += (_, __) => hint.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
            // Hide the placeholder while the field is focused, so it can't overlap the typed text (free-text fields).
            box.GotFocus += (_, __) => hint.Visibility = Visibility.Collapsed;
            box.LostFocus += (_, __) => hint.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
            return (box, grid);
        }
    }
}
