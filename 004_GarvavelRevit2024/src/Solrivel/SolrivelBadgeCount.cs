using System.Globalization;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The ribbon badge as one pure function, so the thresholds are testable.
    ///
    /// <para>Empty for zero or less, the count itself up to 9, then <c>"9+"</c>, so
    /// the label never grows past two characters. <c>"9+"</c> is locale-neutral.</para>
    /// </summary>
    internal static class SolrivelBadgeCount
    {
        public static string Label(int count)
        {
            // Zero or negative counts give an empty label, which hides the badge.
            if (count <= 0) return "";
            // Anything from 10 up shows as "9+", so the label is at most two characters.
            if (count > 9) return "9+";
            return count.ToString(CultureInfo.InvariantCulture);
        }
    }
}
