using Garvavel.Core;

namespace Garvavel.Revit2024.UI
{
    /// <summary>
    /// Task-dialog style helpers shown through the custom VitDialog.
    /// </summary>
    internal static class VitTask
    {
        /// <summary>
        /// Handle lookup must never throw; 0 means no owner, so the dialog centers on the screen.
        /// </summary>
        static nint Handle()
        {
            try { return System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; }
            catch { return 0; }
        }

        public static void Notice(string title, string text)
        {
            var d = new VitDialog(title);
            // Short single-line notices become the heading alone: 60 characters or fewer with no
            // line break. Longer text goes in the body under the title's plain part. A null text
            // throws here.
            if (text.Length <= 60 && text.IndexOf('\n') < 0) d.Head(text); else d.Head(Plain(title)).Text(text);
            d.Primary(I18n.L.T("common.close")).Show(Handle());
        }

        public static void Info(string title, string instruction, string content, string expanded = null, string footer = null)
            => Build(title, instruction, content, expanded, footer).Primary(I18n.L.T("common.close")).Show(Handle());

        public static bool Confirm(string title, string instruction, string content,
                                   string expanded = null, string footer = null)
            => Build(title, instruction, content, expanded, footer).Primary(I18n.L.T("common.ok")).Secondary(I18n.L.T("common.cancel"))
               .DefaultSecondary().Show(Handle()) == VitResult.Primary;

        static VitDialog Build(string title, string instruction, string content,
                               string expanded, string footer)
        {
            // footer ("how to continue") goes LAST — right above the button — so it
            // is the sentence the eye lands on, not one to hunt for mid-block.
            string body = string.IsNullOrWhiteSpace(footer) ? content
                : string.IsNullOrWhiteSpace(content) ? footer
                : content.TrimEnd() + "\n\n" + footer;
            var d = new VitDialog(title).Head(instruction).Text(body);
            if (!string.IsNullOrWhiteSpace(expanded)) d.Scrolling(expanded);
            return d;
        }

        // title arrives as "PROG — …"; keep everything after the first em-dash
        static string Plain(string title)
        {
            // Without an em-dash the whole title is kept; text after the dash is trimmed, so "X —
            // Y" gives "Y".
            int i = title.IndexOf('—');
            return i >= 0 ? title.Substring(i + 1).Trim() : title;
        }

    }
}
