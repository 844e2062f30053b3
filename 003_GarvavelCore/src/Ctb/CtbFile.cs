namespace Garvavel.Core.Ctb
{
    /// <summary>
    /// A colour-dependent plot style table (.ctb) as <see cref="CtbParser"/> reads it: one pen per
    /// AutoCAD colour index 1..255 (plot_style entry N belongs to ACI N + 1).
    /// </summary>
    public sealed class CtbFile
    {
        private readonly CtbPen[] _penByAci;

        internal CtbFile(CtbPen[] penByAci)
        {
            _penByAci = penByAci;
        }

        /// <summary>The pen for an ACI index, or null when the table has none for it.</summary>
        internal CtbPen PenFor(int aci) => aci >= 1 && aci <= 255 ? _penByAci[aci] : null;
    }

    /// <summary>One plot_style entry, already resolved to what it plots.</summary>
    internal sealed class CtbPen
    {
        /// <summary>0xRRGGBB, or null for "use object color".</summary>
        public int? Rgb { get; set; }

        /// <summary>Millimetres, or null for "use object lineweight".</summary>
        public double? LineweightMm { get; set; }

        /// <summary>Ink intensity in percent; 100 plots the colour as it is.</summary>
        public int Screen { get; set; } = 100;

        /// <summary>color_policy flag 2: the pen plots in grey.</summary>
        public bool Grayscale { get; set; }
    }
}
