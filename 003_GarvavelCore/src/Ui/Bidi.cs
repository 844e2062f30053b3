using System.Collections.Generic;

namespace Garvavel.Core.Ui
{
    /// <summary>
    /// Bidi isolation for displaying file/drawing names VERBATIM inside Hebrew RTL UI.
    ///
    /// In a Hebrew (RTL) window an English file name renders as one LTR run slotted into the RTL line,
    /// so neighbouring text can be reordered around it. Wrapping the name in Unicode LRI … PDI forces it
    /// to display verbatim with the surrounding Hebrew text kept separated. Applied at the POINT OF
    /// DISPLAY (status text, dialogs) so the underlying file paths / request fields stay untouched and
    /// round-trip correctly.
    /// </summary>
    public static class Bidi
    {
        /// <summary>U+2066 LEFT-TO-RIGHT ISOLATE (LRI).</summary>
        public const char Lri = '\u2066';

        /// <summary>U+2069 POP DIRECTIONAL ISOLATE (PDI): ends the isolate.</summary>
        public const char Pdi = '\u2069';

        /// <summary>
        /// Wrap a file/drawing name for verbatim display inside Hebrew RTL. Returns "" for null/empty
        /// (status lines legitimately pass empty — e.g. a cancelled picker's "").
        /// Idempotent: a name already wrapped is returned as-is so re-formatting cannot double-wrap.
        /// </summary>
        public static string Ltr(string s)
        {
            // Both null and empty give "", never a bare LRI+PDI pair, so an empty name adds no
            // invisible characters.
            if (string.IsNullOrEmpty(s)) return "";
            // A one-character string cannot equal both LRI and PDI at once, so it is always
            // wrapped.
            if (s[0] == Lri && s[s.Length - 1] == Pdi) return s; // already isolated
            return Lri + s + Pdi;
        }

        /// <summary>Join names, each isolated separately. The separator stays OUTSIDE the isolates:
        /// isolating a comma/semicolon makes it a weak-neutral inside an LTR run and it collapses against
        /// the Hebrew text that follows — an invisible delimiter in the rendered UI.</summary>
        public static string LtrList(IEnumerable<string> names, string separator = ", ")
        {
            var isolated = new List<string>();
            // Each name is wrapped on its own, and the separator stays outside the isolates. A
            // null names sequence throws in the loop.
            foreach (string n in names) isolated.Add(Ltr(n));
            return string.Join(separator, isolated);
        }
    }
}
