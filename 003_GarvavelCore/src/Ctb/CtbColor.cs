namespace Garvavel.Core.Ctb
{
    /// <summary>An RGB colour a CTB pen plots in.</summary>
    public readonly struct CtbColor
    {
        public CtbColor(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
    }
}
