/*
 * Collects a problem report through a modal WPF dialog and returns it as an immutable
 * ReportIssueInput. Show builds the panel top-down and wires the Cancel and Send handlers to a
 * captured local, result, then blocks in ShowDialog and returns that local. Send refuses a blank
 * message, trims every field, and maps a blank name or email to null. Cancel, Esc or closing the
 * window any other way leaves result null. Sending the report itself is left to the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.UI
{
    /// <summary>
    /// What the member typed into the Report a Problem dialog. Optional fields are
    /// null when left blank.
    /// </summary>
    public sealed class ReportIssueInput
    {
        /// <summary>
        /// Stores the values exactly as given; trimming and mapping blanks to null happen in the
        /// Send handler, not here.
        /// </summary>
        public ReportIssueInput(string message, string name, string email, bool attachDiagnostics)
        {
            Message = message; Name = name; Email = email; AttachDiagnostics = attachDiagnostics;
        }
        public string Message { get; }
        public string Name { get; }
        public string Email { get; }
        public bool AttachDiagnostics { get; }
    }

    /// <summary>
    /// The Report a Problem dialog: message box plus the optional name/email, and an
    /// "include diagnostics" checkbox. Shows the support-inbox address. Returns null on
    /// cancel, or the member's input on Submit — actually submitting is left to the host.
    /// </summary>
    public static class ReportIssueDialog
    {
        /// <summary>
        /// Blocks until the dialog closes. prefill seeds the message only when it is non-empty, and
        /// attachDiagnostics sets the checkbox's starting state. The return is non-null only after
        /// a Send that passed validation.
        /// </summary>
        public static ReportIssueInput Show(IntPtr revitHandle, string prefill = null, bool attachDiagnostics = false)
        {
            var win = new Window
            {
                Title = "Garvavel — " + L.T("report.title"),
                Width = 520,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection = L.IsRtl ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight,
                FontSize = 13,
                ShowInTaskbar = false,
                ResizeMode = System.Windows.ResizeMode.NoResize,
            };
            VitWindowStyle.Configure(win, revitHandle);

            var panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(new TextBlock { Text = L.T("report.heading"), FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = VitWindowStyle.Ink, Margin = new Thickness(0, 0, 0, 6) });
            panel.Children.Add(new TextBlock { Text = L.T("report.intro"), FontSize = 13, Foreground = VitWindowStyle.Ink2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });

            panel.Children.Add(FieldLabel(L.T("report.messageLabel")));
            // MaxLength limits what the user types; WPF does not apply it when Text is set in
            // code, so a prefill longer than 4000 characters is kept whole.
            var messageBox = VitWindowStyle.StyleTextBox(new TextBox
            {
                FontSize = 14,
                Padding = new Thickness(10, 8, 10, 8),
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 110,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxLength = 4000,
            });
            if (!string.IsNullOrEmpty(prefill)) messageBox.Text = prefill;
            panel.Children.Add(messageBox);

            // Shown (and focus returned to the box) only when Submit is attempted blank
            var messageError = new TextBlock { Text = L.T("report.err.emptyMessage"), FontSize = 12, Foreground = VitWindowStyle.Bad, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
            panel.Children.Add(messageError);

            panel.Children.Add(FieldLabel(L.T("report.nameLabel"), topMargin: 14));
            var nameBox = VitWindowStyle.StyleTextBox(new TextBox { FontSize = 14, Padding = new Thickness(8, 6, 8, 6), MaxLength = 120 });
            panel.Children.Add(nameBox);

            panel.Children.Add(FieldLabel(L.T("report.emailLabel"), topMargin: 10));
            // Left-to-right with left alignment so an email address reads correctly inside an RTL
            // window.
            var emailBox = VitWindowStyle.StyleTextBox(new TextBox
            {
                FontSize = 14,
                Padding = new Thickness(8, 6, 8, 6),
                FlowDirection = System.Windows.FlowDirection.LeftToRight,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                MaxLength = 200,
            });
            panel.Children.Add(emailBox);

            var diagCheck = VitWindowStyle.StyleCheckBox(new CheckBox
            {
                Content = L.T("report.attachDiagnostics"),
                IsChecked = attachDiagnostics,
                FontSize = 13,
                Margin = new Thickness(0, 16, 0, 2),
            });
            panel.Children.Add(diagCheck);
            panel.Children.Add(new TextBlock { Text = L.T("report.attachDiagnostics.explain"), FontSize = 11.5, Foreground = VitWindowStyle.Ink3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });

            var contactLine = new TextBlock { FontSize = 11.5, Foreground = VitWindowStyle.Ink3, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
            contactLine.Inlines.Add(new Run(L.T("report.contactPrefix")));
            // Forced LTR so the address within the Hebrew line stays readable
            contactLine.Inlines.Add(new Run("contact@support.example") { FlowDirection = System.Windows.FlowDirection.LeftToRight });
            panel.Children.Add(contactLine);

            // Captured by both click handlers and read after ShowDialog returns. Only Send assigns
            // a non-null value, so closing from the title bar also returns null.
            ReportIssueInput result = null;
            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 18, 0, 0) };
            var cancel = VitWindowStyle.StyleSecondary(NewBtn(L.T("common.cancel")));
            // IsCancel makes Esc close through this handler, which returns null.
            cancel.IsCancel = true;
            cancel.Padding = new Thickness(20, 6, 20, 6);
            cancel.Margin = new Thickness(0, 0, 8, 0);
            cancel.Click += (_, _) => { result = null; win.Close(); };
            var send = VitWindowStyle.StylePrimary(NewBtn(L.T("report.send")));
            send.FontWeight = FontWeights.Bold;
            // IsDefault lets Enter submit, except while focus is in the message box, which accepts
            // returns and keeps Enter for itself.
            send.IsDefault = true;
            send.Padding = new Thickness(26, 6, 26, 6);
            send.Click += (_, _) =>
            {
                // Whitespace-only input counts as empty: "   " trims to "", so the error is shown,
                // focus goes back to the box, and the window stays open.
                var msg = (messageBox.Text ?? "").Trim();
                if (msg.Length == 0)
                {
                    messageError.Visibility = Visibility.Visible;
                    messageBox.Focus();
                    return;
                }
                // A name or email of only spaces becomes null. Otherwise the value is trimmed, so
                // " Dana " is stored as "Dana".
                var senderName = string.IsNullOrWhiteSpace(nameBox.Text) ? null : nameBox.Text.Trim();
                var senderEmail = string.IsNullOrWhiteSpace(emailBox.Text) ? null : emailBox.Text.Trim();
                // IsChecked is a nullable bool; comparing with true maps both null and false to
                // false.
                result = new ReportIssueInput(msg, senderName, senderEmail, diagCheck.IsChecked == true);
                win.Close();
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(send);
            panel.Children.Add(buttons);

            VitWindowStyle.SetWindowContent(win, panel);
            // Focus is requested before the modal loop starts, so typing can begin in the message
            // box as soon as the dialog appears.
            messageBox.Focus();
            // Blocks here until a handler or the title bar closes the window; result holds
            // whatever the handlers left in it.
            win.ShowDialog();
            return result;
        }

        /// <summary>
        /// Both callers overwrite this default padding after styling, so it only matters for new
        /// buttons that keep it.
        /// </summary>
        private static Button NewBtn(string text) => new Button { Content = text, Padding = new Thickness(12, 6, 12, 6) };

        /// <summary>
        /// topMargin sets the gap above each label: 0 for the first field, larger values for later
        /// fields so they are spaced from the box above.
        /// </summary>
        private static TextBlock FieldLabel(string text, double topMargin = 0)
            => new TextBlock { Text = text, FontSize = 12, Foreground = VitWindowStyle.Ink3, Margin = new Thickness(0, topMargin, 0, 4) };
    }
}
