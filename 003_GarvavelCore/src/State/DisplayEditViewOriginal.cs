namespace Garvavel.Core.State
{
    /// <summary>
    /// Per-view snapshot for one category record — view visibility for layer
    /// hide/show undo; when <see cref="OverrideRecorded"/> also the layer's
    /// line override before the first layer color/weight apply for this
    /// (layer, view), so Undo restores the previous override instead of
    /// leaving the new one behind.
    /// </summary>
    public sealed class DisplayEditViewOriginal
    {
        /// <param name="viewIdValue">View element id.</param>
        /// <param name="wasHidden">Whether the category was hidden in this
        /// view BEFORE the edit (undo restores it).</param>
        /// <param name="overrideRecorded">True when the line graphics were
        /// read BEFORE the first application of the new color/weight
        /// (stays false after a failed read).</param>
        /// <param name="overrideHasColor">Whether the previous projection
        /// line color was an actual RGB color (false if it was the
        /// "by category" null).</param>
        /// <param name="overrideR">Previous projection line color, red;
        /// meaningful only when <paramref name="overrideHasColor"/>.</param>
        /// <param name="overrideG">Previous projection line color,
        /// green; meaningful only when <paramref name="overrideHasColor"/>.</param>
        /// <param name="overrideB">Previous projection line color, blue;
        /// meaningful only when <paramref name="overrideHasColor"/>.</param>
        /// <param name="overrideWeight">Previous projection line weight;
        /// -1 = by category.</param>
        public DisplayEditViewOriginal(
            long viewIdValue,
            bool wasHidden,
            bool overrideRecorded = false,
            bool overrideHasColor = false,
            byte overrideR = 0,
            byte overrideG = 0,
            byte overrideB = 0,
            int overrideWeight = -1)
        {
            ViewIdValue = viewIdValue;
            WasHidden = wasHidden;
            OverrideRecorded = overrideRecorded;
            OverrideHasColor = overrideHasColor;
            OverrideR = overrideR;
            OverrideG = overrideG;
            OverrideB = overrideB;
            // A weight of -1 means "by category"; R, G and B count only when OverrideHasColor is
            // true.
            OverrideWeight = overrideWeight;
        }

        public long ViewIdValue { get; }
        public bool WasHidden { get; }

        /// <summary>
        /// True when <see cref="OverrideHasColor"/>,
        /// <see cref="OverrideR"/>/<see cref="OverrideG"/>/<see
        /// cref="OverrideB"/> and <see cref="OverrideWeight"/> hold the
        /// line graphics read BEFORE the first application of the new
        /// color/weight — restore puts them back (recorded null color →
        /// "by category"). Stays false if the reading failed, so restore
        /// does nothing there instead of guessing.
        /// </summary>
        public bool OverrideRecorded { get; }
        public bool OverrideHasColor { get; }
        public byte OverrideR { get; }
        public byte OverrideG { get; }
        public byte OverrideB { get; }
        public int OverrideWeight { get; }
    }

    /// <summary>
    /// One category's original state, snapshotted BEFORE the first edit:
    /// the category's line color/weight plus per-view visibility. Undo uses it
    /// to put everything back.
    /// </summary>
    public sealed class LayerOriginalEntry
    {
        /// <param name="subcatIdValue">Category element-id value.</param>
        /// <param name="r">Captured original line color, red
        /// (meaningful only when <paramref name="hasColor"/>).</param>
        /// <param name="g">Captured original line color, green (same note).</param>
        /// <param name="b">Captured original line color, blue (same note).</param>
        /// <param name="lineWeight">Captured original line weight as
        /// stored in the file.</param>
        /// <param name="views">Captured original per-view visibility
        /// (defaults to empty).</param>
        /// <param name="hasColor">False when the category's captured
        /// color was null ("by category").</param>
        public LayerOriginalEntry(long subcatIdValue, byte r, byte g, byte b, int lineWeight,
            System.Collections.Generic.List<DisplayEditViewOriginal> views = null,
            bool hasColor = true)
        {
            SubcatIdValue = subcatIdValue;
            // R, G and B are meaningful only when HasColor is true.
            R = r; G = g; B = b;
            LineWeight = lineWeight;
            // A null views list becomes a new empty list, so Views is never null.
            Views = views ?? new System.Collections.Generic.List<DisplayEditViewOriginal>();
            HasColor = hasColor;
        }
        public long SubcatIdValue { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public int LineWeight { get; }
        public System.Collections.Generic.List<DisplayEditViewOriginal> Views { get; }
        public bool HasColor { get; }
    }

    /// <summary>
    /// One link's per-view visibility for one category + the view id's integer value
    /// — the unit "Hide in linked view" saves and "Restore to default" reads back.
    /// </summary>
    public sealed class XrefOriginalEntry
    {
        /// <param name="subcatIdValue">Category element-id value.</param>
        /// <param name="viewIdValue">View element id.</param>
        /// <param name="wasHidden">Whether the category was hidden in
        /// this link view before the change.</param>
        public XrefOriginalEntry(long subcatIdValue, long viewIdValue, bool wasHidden)
        {
            SubcatIdValue = subcatIdValue;
            ViewIdValue = viewIdValue;
            WasHidden = wasHidden;
        }
        public long SubcatIdValue { get; }
        public long ViewIdValue { get; }
        public bool WasHidden { get; }
    }
}
