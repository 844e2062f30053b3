/*
 * Holds one STYLE record's decoded fields; the style table keys each record's handle by Name,
 * ignoring case.
 */
using Garvavel.DwgEngine;

namespace Garvavel.DwgEngine.Edits
{
    public sealed class StyleInfo
    {
        public ulong Handle;
        public string Name = "";
        public string Font = "";
        public string BigFont = "";
        public double Height, Width, Oblique, LastHeight;
        public byte Generation;
    }
}
