/*
 * Builds and shows a modal WPF window that collects a licence key plus office, architect and
 * email, checks them, and calls LicenseManager.Activate. Show builds every control in code, uses
 * MakeField for the three plain inputs, and lets the two button handlers write into a local result
 * that Show returns once ShowDialog ends. Any error appears in one shared error block and leaves
 * the window open, so only a successful activation sets a non-null result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;

namespace Garvavel.Revit2024.UI;

/// <summary>Modal dialog for entering a Garvavel licence key, styled with
/// <see cref="VitWindowStyle"/>.</summary>
public static class ActivationDialog
{
    /// <summary>Shows the activation modal. Returns the new licence entry on success,
    /// <c>null</c> when the user dismissed the dialog without entering a valid key.</summary>
    public static ActivationResult? Show(IntPtr revitHandle)
    {
        // Width is fixed at 520 and the height follows the content, so adding rows to the panel
        // grows the window downward. Flow direction switches to right-to-left when the current
        // language is RTL.
        var win = new Window
        {
            Title = $"Garvavel — {L.T("activate.title")}",
            Width = 520, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            FontSize = 13, ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize,
        };
        VitWindowStyle.Configure(win, revitHandle);

        var panel = new StackPanel { Margin = new Thickness(22) };

        // Heading.
        panel.Children.Add(new TextBlock
        {
            Text = L.T("activate.heading"),
            FontSize = 22, FontWeight = FontWeights.SemiBold,
            Foreground = VitWindowStyle.Ink,
            Margin = new Thickness(0, 0, 0, 6),
        });
        panel.Children.Add(new TextBlock
        {
            Text = L.T("activate.subheading"),
            FontSize = 13, Foreground = VitWindowStyle.Ink2,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18),
        });

        // Key field.
        panel.Children.Add(new TextBlock
        {
            Text = L.T("activate.keyLabel"), FontSize = 12, Foreground = VitWindowStyle.Ink3,
            Margin = new Thickness(0, 0, 0, 4),
        });
        // The key box stays left-to-right even in RTL languages. Typed letters are upper-cased as
        // entered, and input stops at 20 characters.
        var keyBox = VitWindowStyle.StyleTextBox(new TextBox
        {
            FontSize = 17, FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(10, 8, 10, 8),
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            CharacterCasing = CharacterCasing.Upper, MaxLength = 20,
            Tag = L.T("activate.keyHint"),
        });
        keyBox.FontFamily = VitWindowStyle.MonoFont;
        // The hint sits in the same Grid cell as the key box, on top of it, acting as a
        // placeholder. IsHitTestVisible is false so clicks on the hint pass through to the box.
        var hint = new TextBlock
        {
            Text = L.T("activate.keyHint"), FontSize = 17,
            FontFamily = VitWindowStyle.MonoFont, Foreground = VitWindowStyle.Ink4,
            Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight, IsHitTestVisible = false,
        };
        var keyWrap = new Grid();
        keyWrap.Children.Add(keyBox);
        keyWrap.Children.Add(hint);
        // Together these three handlers show the hint only while the box is empty and unfocused.
        // The TextChanged handler also covers text set from code while the box has no focus.
        keyBox.TextChanged += (_, _) => hint.Visibility = string.IsNullOrEmpty(keyBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        keyBox.GotFocus += (_, _) => hint.Visibility = Visibility.Collapsed;
        keyBox.LostFocus += (_, _) => hint.Visibility = string.IsNullOrEmpty(keyBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        panel.Children.Add(keyWrap);

        // Fields.
        var (boxOffice, fieldOffice) = MakeField(L.T("activate.field.office.hint"));
        var (boxArchitect, fieldArchitect) = MakeField(L.T("activate.field.architect.hint"));
        var (boxEmail, fieldEmail) = MakeField(L.T("activate.field.email.hint"));
        // The first label gets a 14 top margin to set it apart from the key field. The later
        // labels use 10.
        panel.Children.Add(FieldLabel(L.T("activate.field.office"), 14));
        panel.Children.Add(fieldOffice);
        panel.Children.Add(FieldLabel(L.T("activate.field.architect"), 10));
        panel.Children.Add(fieldArchitect);
        panel.Children.Add(FieldLabel(L.T("activate.field.email"), 10));
        panel.Children.Add(fieldEmail);

        // One error block is shared by every failure path. Each path overwrites its text, and it
        // stays visible once shown.
        var error = new TextBlock
        {
            FontSize = 12, Foreground = VitWindowStyle.Bad,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        panel.Children.Add(error);

        // Both click handlers capture this local. Closing by the title bar or Escape leaves it
        // null, which Show then returns.
        ActivationResult? result = null;

        // Buttons.
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 22, 0, 0),
        };
        var cancel = VitWindowStyle.StyleSecondary(NewBtn(L.T("activate.btn.later")));
        // IsCancel lets Escape trigger this button.
        cancel.IsCancel = true; cancel.Padding = new Thickness(20, 6, 20, 6);
        cancel.Margin = new Thickness(0, 0, 8, 0);
        cancel.Click += (_, _) => { result = null; win.Close(); };
        var activate = VitWindowStyle.StylePrimary(NewBtn(L.T("activate.btn.activate")));
        // IsDefault lets Enter trigger activation from the text boxes.
        activate.FontWeight = FontWeights.Bold; activate.IsDefault = true;
        activate.Padding = new Thickness(28, 6, 28, 6);
        activate.Click += (_, _) =>
        {
            var key = keyBox.Text ?? "";
            // The key format is checked first, before the other fields and without calling
            // Activate. On failure the key is selected so that retyping replaces it.
            if (!LicenseManager.IsWellFormedKey(key))
            {
                error.Text = L.T("activate.err.invalid");
                error.Visibility = Visibility.Visible;
                keyBox.SelectAll(); keyBox.Focus();
                return;
            }
            // The values are trimmed, so input made only of whitespace counts as empty and fails
            // the check below.
            var office = (boxOffice.Text ?? "").Trim();
            var architect = (boxArchitect.Text ?? "").Trim();
            var devEmail = (boxEmail.Text ?? "").Trim();
            if (office.Length == 0 || architect.Length == 0 || devEmail.Length == 0)
            {
                error.Text = L.T("activate.err.fields");
                error.Visibility = Visibility.Visible;
                return;
            }
            LicenseEntry entry;
            try
            {
                // Activate is reached only once the key format and all three fields pass.
                entry = LicenseManager.Activate(key, office, architect, devEmail);
            }
            catch (Garvavel.Core.Licensing.Server.LicenseActivationException lex)
            {
                // Failure reasons are mapped to messages: Network gets the network message,
                // Revoked gets the revoked message, and every other reason gets the invalid-key
                // message.
                error.Text = lex.Reason == Garvavel.Core.Licensing.Server.ActivationFailure.Network
                    ? L.T("activate.err.network")
                    : (lex.Reason == Garvavel.Core.Licensing.Server.ActivationFailure.Revoked
                        ? L.T("activate.err.revoked") : L.T("activate.err.invalid"));
                error.Visibility = Visibility.Visible;
                return;
            }
            catch (Exception ex)
            {
                // Any other exception is logged through LicDiag and then shown to the user as an
                // invalid key. The dialog stays open so the user can retry.
                Garvavel.Core.Licensing.LicDiag.Err("activate", "activate_dialog",
                    Garvavel.Core.Diagnostics.DiagReason.Exn, ex);
                error.Text = L.T("activate.err.invalid");
                error.Visibility = Visibility.Visible;
                return;
            }
            // This is the only place result becomes non-null, and it happens just before the
            // window closes.
            result = new ActivationResult(entry);
            win.Close();
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(activate);
        panel.Children.Add(buttons);

        // Content is set before focusing the key box. ShowDialog blocks until the window closes,
        // and only then is result read.
        VitWindowStyle.SetWindowContent(win, panel);
        keyBox.Focus();
        win.ShowDialog();
        return result;
    }

    /// <summary>
    /// The padding here is a default. Both callers overwrite it with their own.
    /// </summary>
    private static Button NewBtn(string text) => new() { Content = text, Padding = new Thickness(12, 6, 12, 6) };

    private static TextBlock FieldLabel(string text, double topMargin) => new()
    {
        Text = text, FontSize = 12, Foreground = VitWindowStyle.Ink3,
        Margin = new Thickness(0, topMargin, 0, 4),
    };

    /// <summary>
    /// MakeField applies the key box's placeholder pattern to a plain text field capped at 90
    /// characters. The hint inherits the window's flow direction instead of forcing left-to-right.
    /// </summary>
    private static (TextBox, Grid) MakeField(string placeholder)
    {
        var box = VitWindowStyle.StyleTextBox(new TextBox { FontSize = 14, FontFamily = VitWindowStyle.Font, Padding = new Thickness(8, 6, 8, 6), MaxLength = 90 });
        var hint = new TextBlock
        {
            Text = placeholder, FontSize = 14,
            Foreground = VitWindowStyle.Ink4, Margin = new Thickness(11, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false,
        };
        var wrap = new Grid();
        wrap.Children.Add(box);
        wrap.Children.Add(hint);
        box.TextChanged += (_, _) => hint.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
        box.GotFocus += (_, _) => hint.Visibility = Visibility.Collapsed;
        box.LostFocus += (_, _) => hint.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
        return (box, wrap);
    }
}
