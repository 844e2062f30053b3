using System.Globalization;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The word on the badge.
    ///
    /// Its own file so it carries no dependency on Revit and can be reasoned about on its own.
    /// </summary>
    internal static class SolrivelBadgeCount
    {
        /// <summary>The label for a count.</summary>
        /// <remarks>
        /// Zero is the empty string, because a badge only appears when something needs looking at.
        /// There is no 0 state.
        /// </remarks>
        public static string Label(int count)
        {
            // Negative counts also give "", so a bad count never shows a badge.
            if (count <= 0) return "";
            // Two digits would not fit, so 10 and above all read "9+".
            if (count > 9) return "9+";
            return count.ToString(CultureInfo.InvariantCulture);
        }
    }
}
