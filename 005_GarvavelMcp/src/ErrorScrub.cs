using System.Text.RegularExpressions;

namespace Garvavel.Mcp
{
    /// <summary>
    /// Takes local identifying text out of error text before it reaches the client: e-mail
    /// addresses and Windows profile names (C:\Users\&lt;name&gt;\...), the same patterns the
    /// add-in's issue reports redact. The text is usually JSON, so a separator may be an escaped
    /// backslash.
    /// </summary>
    public static class ErrorScrub
    {
        public const string Redacted = "[redacted]";

        private static readonly Regex EmailLike = new Regex(
            @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant);

        private static readonly Regex UserProfile = new Regex(
            @"([A-Za-z]:(?:\\\\|\\|/)[Uu][Ss][Ee][Rr][Ss](?:\\\\|\\|/))([^\\/\s'""]+)", RegexOptions.CultureInvariant);

        public static string Clean(string text)
        {
            if (text == null) return null;
            string clean = EmailLike.Replace(text, Redacted);
            return UserProfile.Replace(clean, "$1" + Redacted);
        }
    }
}
