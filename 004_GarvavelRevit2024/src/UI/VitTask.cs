using System.Diagnostics;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.UI
{
    // TaskDialog replacement: a themed VitDialog used as a notice, confirm prompt, or
    // message pane. Revit is the owner (captured at show time).
    internal static class VitTask
    {
        // Revit's main window handle — dialogs attach to it so they center/focus with the host.
        private static System.IntPtr Handle()
        {
            // The main window handle is zero when the process has no main window, and then dialogs
            // open without an owner.
            try { return Process.GetCurrentProcess().MainWindowHandle; }
            catch { return System.IntPtr.Zero; }
        }

        // Simple modal dialog: headline + body copy + Close.
        public static void Notice(string title, string text)
        {
            var d = new VitDialog(title);
            // Only use the dialog title as a headline when the message carries substance;
            // short, single-line messages become the headline themselves and the title
            // stays as the dialog title.
            if (text.Length <= 60 && text.IndexOf('\n') < 0) d.Head(text);
            else d.Head(Plain(title)).Text(text);
            d.Primary(L.T("common.close")).Show(Handle());
        }

        // Expandable message dialog: instruction + body + optional expandable details pane
        // + optional footer note, with a Close button.
        public static void Info(string title, string instruction, string content, string expanded = null, string footer = null)
        {
            // Info is always dismissed with Close, so it returns nothing.
            Build(title, instruction, content, expanded, footer).Primary(L.T("common.close")).Show(Handle());
        }

        // OK/Cancel confirmation; returns true on OK.
        public static bool Confirm(string title, string instruction, string content, string expanded = null, string footer = null)
        {
            // Cancel is the default button, so pressing Enter does not confirm; only the Primary
            // button returns true.
            return Build(title, instruction, content, expanded, footer)
                .Primary(L.T("common.ok"))
                .Secondary(L.T("common.cancel"))
                .DefaultSecondary(true)
                .Show(Handle()) == VitResult.Primary;
        }

        // VitDialog has no footer slot, so the footer note joins the body text.
        private static VitDialog Build(string title, string instruction, string content, string expanded, string footer)
        {
            // An empty content or footer drops out, so no stray blank lines are added.
            var body = string.IsNullOrWhiteSpace(footer) ? content
                     : string.IsNullOrWhiteSpace(content) ? footer
                     : content.TrimEnd() + "\n\n" + footer;
            var d = new VitDialog(title).Head(instruction).Text(body);
            // The scrolling details pane is added only when there is expanded text.
            if (!string.IsNullOrWhiteSpace(expanded)) d.Scrolling(expanded);
            return d;
        }

        // For text that must replace the dialog's Title: use everything after the em-dash, so
        // callers can keep a Title prefix for the window caption.
        private static string Plain(string title)
        {
            int i = title.IndexOf('—');
            // Only the first em-dash counts; everything after it is kept, trimmed.
            return i < 0 ? title : title.Substring(i + 1).Trim();
        }
    }
}
