/*
 * Shows this machine's offline code in a read-only box so the user can copy it, then passes pasted
 * keyfile text to OfflineKey.ActivateHere. The constructor builds the whole panel from top to
 * bottom. The copy handler and Submit share _msg as the one place for feedback. Exceptions from
 * both OfflineKey calls are logged through LicDiag and turned into on-screen state, so the window
 * stays open. Callers learn the outcome from Activated after the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;
using Garvavel.Core.Licensing.Server;
using Garvavel.Core.State;

namespace Garvavel.Revit2024.UI
{
    /// <summary>
    /// The offline-activation flow: shows this PC's machine code for the member to
    /// copy, then takes the keyfile text the member pastes and verifies + installs it.
    /// No network. Styled to match the rest of the dialogs (owned by the Revit window,
    /// RTL/Hebrew) via <see cref="VitWindowStyle"/>.
    /// </summary>
    internal sealed class OfflineActivationWindow : Window
    {
        /// <summary>
        /// Set to true only by a successful Submit, right before Close; it stays false if the user
        /// dismisses the window.
        /// </summary>
        public bool Activated { get; private set; }

        /// <summary>
        /// Left-to-right even when the window is RTL, so pasted key text keeps its own order;
        /// AcceptsReturn keeps line breaks in multi-line pastes.
        /// </summary>
        private readonly TextBox _paste = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            Height = 90, FlowDirection = System.Windows.FlowDirection.LeftToRight, FontSize = 11, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        /// <summary>
        /// Shared feedback line written by the copy handler and by Submit; assigning an empty
        /// string clears whatever was shown before.
        /// </summary>
        private readonly TextBlock _msg = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Foreground = VitWindowStyle.Bad, FontSize = 13 };

        public OfflineActivationWindow(IntPtr owner)
        {
            Title = "Garvavel"; Width = 480; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FlowDirection = L.IsRtl ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
            VitWindowStyle.Configure(this, owner);
            VitWindowStyle.StyleTextBox(_paste);

            string code;
            // If the machine code cannot be computed, the failure is logged and code becomes
            // empty, so the window still opens with an empty box and the copy button copies an
            // empty string.
            try { code = OfflineKey.MachineCodeHere(); } catch (Exception ex) { LicDiag.Err("sign_in", "offline_window", DiagReason.machine_code_failed, ex); code = ""; }
            var panel = new StackPanel { Margin = new Thickness(20) };

            panel.Children.Add(new TextBlock { Text = L.T("license.offline.title"), FontSize = 17, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) });
            panel.Children.Add(new TextBlock { Text = L.T("license.offline.step1"), TextWrapping = TextWrapping.Wrap, FontSize = 13 });
            panel.Children.Add(new TextBlock { Text = L.T("license.offline.machineCode"), Margin = new Thickness(0, 10, 0, 2), FontSize = 12 });
            var codeBox = VitWindowStyle.StyleTextBox(new TextBox
            {
                Text = code, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                FlowDirection = System.Windows.FlowDirection.LeftToRight,
                FontFamily = VitWindowStyle.MonoFont, FontSize = 12, Padding = new Thickness(6),
            });
            panel.Children.Add(codeBox);
            var copy = VitWindowStyle.NewUtilityButton(L.T("license.offline.copy"));
            copy.Margin = new Thickness(0, 6, 0, 0);
            copy.HorizontalAlignment = HorizontalAlignment.Left;
            // The handler captures the local code, so it copies exactly what the read-only box was
            // filled with.
            copy.Click += (_, _) =>
            {
                // Three setters are handed over in order: the native Win32 call on this window's
                // handle (EnsureHandle creates it if needed), then WPF SetDataObject with copy set
                // to true so the data outlives the application, then plain Clipboard.SetText.
                // Failures are sent to GarvavelLog.
                bool ok = ClipboardRetry.TrySet(code, new Action<string>[]
                {
                    s => Win32Clipboard.SetText(new WindowInteropHelper(this).EnsureHandle(), s),
                    s => System.Windows.Clipboard.SetDataObject(s, true),
                    s => System.Windows.Clipboard.SetText(s),
                }, ms => System.Threading.Thread.Sleep(ms), ex => GarvavelLog.Exception("offline.copy", ex), 5, 80);
                // On success the button label changes to the localized "copied" text and any
                // earlier copy-failure message is cleared.
                if (ok)
                {
                    copy.Content = L.T("license.offline.copied");
                    _msg.Text = "";
                }
                else
                {
                    // When every clipboard attempt fails, the code is focused and selected so the
                    // user can copy it by hand.
                    codeBox.Focus();
                    codeBox.SelectAll();
                    _msg.Text = L.T("license.offline.copyFail");
                }
            };
            panel.Children.Add(copy);

            panel.Children.Add(new TextBlock { Text = L.T("license.offline.step2"), TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 14, 0, 4) });
            panel.Children.Add(_paste);
            panel.Children.Add(_msg);

            var activate = VitWindowStyle.StylePrimary(new Button { Content = L.T("license.offline.activate"), Padding = new Thickness(22, 5, 22, 5), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left });
            activate.Click += (_, _) => Submit();
            panel.Children.Add(activate);

            VitWindowStyle.SetWindowContent(this, panel);
        }

        private void Submit()
        {
            OfflineKeyResult r;
            // Any exception is logged and mapped to Reason "malformed", so the user sees the same
            // message as for unreadable text.
            try { r = OfflineKey.ActivateHere(_paste.Text); }
            catch (Exception ex) { LicDiag.Err("sign_in", "offline_window", DiagReason.offline_activation_failed, ex); r = new OfflineKeyResult { Ok = false, Reason = "malformed" }; }
            // On failure the window stays open for another try, and the message is built from the
            // reason and Exp.
            if (r.Ok) { Activated = true; Close(); }
            else _msg.Text = OfflineKeyMessages.Body(r.Reason, r.Exp);
        }
    }
}
