/*
 * Splits a layer name into an optional xref prefix and the layer's own name. Parse tries the "$0$"
 * separator first and then "|", splitting only at the first occurrence. A separator at the very
 * end, or one that leaves either side blank after trimming, yields a plain layer with no xref.
 */
using System;

namespace Garvavel.Core.Dwg
{
    public readonly struct LayerQualifier
    {
        public LayerQualifier(string xrefName, string layerName)
        {
            XrefName = xrefName;
            LayerName = layerName ?? string.Empty;
        }

        public string XrefName { get; }

        public string LayerName { get; }

        public bool IsXref => !string.IsNullOrEmpty(XrefName);
    }

    public static class XrefQualifier
    {
        public static LayerQualifier Parse(string rawName)
        {
            if (string.IsNullOrWhiteSpace(rawName))
                return new LayerQualifier(null, string.Empty);
            int marker = rawName.IndexOf("$0$", StringComparison.Ordinal);
            // "A$0$B|C" splits at $0$ into xref A and layer B|C; "A|" has nothing after the pipe
            // and is kept whole as the layer name.
            if (marker >= 0 && marker + 3 < rawName.Length)
                return Build(rawName.Substring(0, marker), rawName.Substring(marker + 3));
            int pipe = rawName.IndexOf('|');
            if (pipe >= 0 && pipe + 1 < rawName.Length)
                return Build(rawName.Substring(0, pipe), rawName.Substring(pipe + 1));
            return new LayerQualifier(null, rawName);
        }

        public static string XrefOf(string rawName) { return Parse(rawName).XrefName; }

        public static bool IsXrefLayer(string rawName) { return Parse(rawName).IsXref; }

        private static LayerQualifier Build(string xref, string layer)
        {
            xref = xref.Trim();
            layer = layer.Trim();
            // When one side is blank, the non-blank side becomes the layer name; for example,
            // "|Walls" gives layer Walls with no xref.
            if (xref.Length == 0 || layer.Length == 0) return new LayerQualifier(null, layer.Length > 0 ? layer : xref);
            return new LayerQualifier(xref, layer);
        }
    }
}
