using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.UI;

/// <summary>
/// "Report a licensing issue" form: cause radios plus a free-text field revealed for "other".
/// Returns the collected input, or null when the user cancels.
/// </summary>
public static class LicenseIssueDialog
{
    /// <summary>
    /// Tag of the one cause that needs free text; the Send handler and the radio handlers compare
    /// against it, so it must match the tag yielded in Causes().
    /// </summary>
    public const string CategoryOther = "other";

    // Stable tags paired with localised human labels. The list is rebuilt from current
    // strings on each invocation, so the labels follow the current language.
    private static IEnumerable<(string Tag, string Label)> Causes()
    {
        yield return ("subscription_blocked",  L.T("license.report.cause.blocked"));
        yield return ("activation_key_rejected", L.T("license.report.cause.keyRejected"));
        yield return ("machine_changed",       L.T("license.report.cause.machineChanged"));
        yield return ("network_unreachable",   L.T("license.report.cause.network"));
        yield return (CategoryOther,           L.T("license.report.cause.other"));
    }

    /// <summary>
    /// Blocks until the window closes. The result is non-null only when Send passes validation;
    /// Cancel, Esc or closing the window returns null.
    /// </summary>
    public static LicenseIssueInput? Show(nint revitHandle)
    {
        var win = new Window { Title = $"Garvavel — {L.T("license.report.title")}",
            Width = 520, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            FontSize = 13, ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize };
        VitWindowStyle.Configure(win, revitHandle);

        var stack = new StackPanel { Margin = new Thickness(22) };
        stack.Children.Add(new TextBlock { Text = L.T("license.report.heading"), FontSize = 20, FontWeight = FontWeights.SemiBold,
            Foreground = VitWindowStyle.Ink, Margin = new Thickness(0, 0, 0, 6) });
        stack.Children.Add(new TextBlock { Text = L.T("license.report.intro"), FontSize = 13,
            Foreground = VitWindowStyle.Ink2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });

        // Cause radios.
        var buttons = new List<(string Tag, RadioButton Rb)>();
        foreach (var (tag, label) in Causes())
        {
            var rb = VitWindowStyle.StyleRadioButton(
                new RadioButton { Content = label, GroupName = "cause", FontSize = 13.5, Margin = new Thickness(0, 0, 0, 8) });
            stack.Children.Add(rb);
            buttons.Add((tag, rb));
        }
        // Shown when Send is pressed without a cause selected.
        var causeError = ErrorLine(L.T("license.report.err.noCause"));
        stack.Children.Add(causeError);

        // Free-text shown when "other". Sits directly below the cause list so the relationship
        // is unambiguous: this is where the user explains *what* "other" actually is.
        var otherLabel = FieldLabel(L.T("license.report.otherLabel"), topMargin: 10);
        otherLabel.Visibility = Visibility.Collapsed;
        stack.Children.Add(otherLabel);

        var otherBox = VitWindowStyle.StyleTextBox(new TextBox
        {
            FontSize = 14, Padding = new Thickness(10, 8, 10, 8),
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxLength = 4000,
            Visibility = Visibility.Collapsed
        });
        stack.Children.Add(otherBox);

        var otherError = ErrorLine(L.T("license.report.err.noText"));
        stack.Children.Add(otherError);

        // Show the help field only when someone explicitly picked "other".
        foreach (var (tag, rb) in buttons)
        {
            // Copy of the loop tag captured per radio, so each Checked handler compares its own
            // cause.
            var captured = tag;
            rb.Checked += (_, _) =>
            {
                causeError.Visibility = Visibility.Collapsed;
                // Picking any cause clears both error lines; only "other" reveals and focuses the
                // text box, and switching away hides it again but keeps its typed text.
                bool showText = captured == CategoryOther;
                otherLabel.Visibility = showText ? Visibility.Visible : Visibility.Collapsed;
                otherBox.Visibility   = showText ? Visibility.Visible : Visibility.Collapsed;
                otherError.Visibility = Visibility.Collapsed;
                if (showText) otherBox.Focus();
            };
        }

        stack.Children.Add(FieldLabel(L.T("license.report.emailLabel"), topMargin: 12));
        // Email is always left-to-right regardless of the dialog's RTL, so the localized
        // label stays in reading order while the address field keeps LTR caret/alignment.
        var emailBox = VitWindowStyle.StyleTextBox(new TextBox
        {
            FontSize = 14, Padding = new Thickness(8, 6, 8, 6),
            FlowDirection = FlowDirection.LeftToRight, HorizontalContentAlignment = HorizontalAlignment.Left,
            MaxLength = 200
        });
        stack.Children.Add(emailBox);

        // Contact note; the address itself stays LTR under RTL layouts.
        var contactNote = new TextBlock { FontSize = 11.5, Foreground = VitWindowStyle.Ink3,
            Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap };
        contactNote.Inlines.Add(new System.Windows.Documents.Run(L.T("report.contactPrefix")));
        // The support address is a separate Run forced LTR so its punctuation is not reordered
        // when the dialog runs RTL.
        contactNote.Inlines.Add(new System.Windows.Documents.Run("contact@product-support.example") { FlowDirection = FlowDirection.LeftToRight });
        stack.Children.Add(contactNote);

        LicenseIssueInput? result = null;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 18, 0, 0) };
        var cancel = VitWindowStyle.StyleSecondary(NewBtn(L.T("common.cancel")));
        cancel.IsCancel = true;
        cancel.Padding = new Thickness(20, 6, 20, 6);
        cancel.Margin = new Thickness(0, 0, 8, 0);
        // Cancel resets result explicitly, so a cancelled dialog never returns input even if Send
        // had set it earlier.
        cancel.Click += (_, _) => { result = null; win.Close(); };

        var send = VitWindowStyle.StylePrimary(NewBtn(L.T("license.report.send")));
        send.FontWeight = FontWeights.Bold;
        send.IsDefault = true;
        send.Padding = new Thickness(26, 6, 26, 6);
        send.Click += (_, _) =>
        {
            string? catTag = null;
            string baseLabel = "";
            foreach (var (tag, rb) in buttons)
            {
                if (rb.IsChecked == true)
                {
                    catTag   = tag;
                    // Label is the localized radio text at send time; the tag is the fallback if
                    // Content is not a string.
                    baseLabel = (rb.Content as string) ?? tag;
                    break;
                }
            }
            // No cause chosen: show the error and keep the window open; nothing is returned yet.
            if (catTag == null) { causeError.Visibility = Visibility.Visible; return; }

            // Free text is required for "other" and replaces the cause label.
            string finalLabel;
            // For "other" the trimmed free text becomes the label sent; whitespace-only text
            // counts as empty and blocks sending.
            if (catTag == CategoryOther)
            {
                string txt = (otherBox.Text ?? "").Trim();
                if (txt.Length == 0) { otherError.Visibility = Visibility.Visible; otherBox.Focus(); return; }
                finalLabel = txt;
            }
            else
            {
                finalLabel = baseLabel;
            }

            // Blank or whitespace e-mail becomes null rather than an empty string; otherwise it is
            // trimmed but not validated.
            string? email = string.IsNullOrWhiteSpace(emailBox.Text) ? null : emailBox.Text.Trim();
            result = new LicenseIssueInput(catTag, finalLabel, email);
            win.Close();
        };

        actions.Children.Add(cancel);
        actions.Children.Add(send);
        stack.Children.Add(actions);

        VitWindowStyle.SetWindowContent(win, stack);
        win.ShowDialog();
        return result;
    }

    /// <summary>Plain button with the default padding.</summary>
    private static Button NewBtn(string text) =>
        new Button { Content = text, Padding = new Thickness(12, 6, 12, 6) };

    /// <summary>
    /// Small grey caption above a field; topMargin separates it from the block above.
    /// </summary>
    private static TextBlock FieldLabel(string text, double topMargin = 0) =>
        new TextBlock { Text = text, FontSize = 12, Foreground = VitWindowStyle.Ink3, Margin = new Thickness(0, topMargin, 0, 4) };

    /// <summary>
    /// Red validation line, collapsed until a handler makes it visible.
    /// </summary>
    private static TextBlock ErrorLine(string text) =>
        new TextBlock { Text = text, FontSize = 12, Foreground = VitWindowStyle.Bad, Margin = new Thickness(0, 2, 0, 0),
            TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
}
