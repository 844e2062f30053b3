using System.Collections.Generic;
using Garvavel.Core.Dwg;

namespace Garvavel.Core.Ctb
{
    /// <summary>One layer's display override: the colour and lineweight its pen plots with.</summary>
    public sealed class CtbLayerApplyAction
    {
        public CtbLayerApplyAction(string layerName, CtbColor? overrideColor, double? lineweightMm)
        {
            LayerName = layerName;
            OverrideColor = overrideColor;
            LineweightMm = lineweightMm;
        }

        public string LayerName { get; }

        /// <summary>Null leaves the layer's colour as it is.</summary>
        public CtbColor? OverrideColor { get; }

        /// <summary>Null leaves the layer's lineweight as it is.</summary>
        public double? LineweightMm { get; }

        public bool ChangesAnything => OverrideColor.HasValue || LineweightMm.HasValue;
    }

    /// <summary>One action per scanned layer, in scan order.</summary>
    public sealed class CtbApplyPlan
    {
        public CtbApplyPlan(IReadOnlyList<CtbLayerApplyAction> actions, int aciHits, int aciMisses)
        {
            Actions = actions;
            AciHits = aciHits;
            AciMisses = aciMisses;
            foreach (CtbLayerApplyAction a in actions) if (a.ChangesAnything) ActiveChanges++;
        }

        public IReadOnlyList<CtbLayerApplyAction> Actions { get; }

        /// <summary>Layers whose ACI colour has a pen in the table.</summary>
        public int AciHits { get; }

        /// <summary>Layers with a true colour or no colour, or whose ACI has no pen.</summary>
        public int AciMisses { get; }

        public int ActiveChanges { get; }
    }

    public static class CtbApplyService
    {
        /// <summary>
        /// Looks up each layer's pen by its ACI colour (pens are colour-dependent: a layer plots
        /// with the pen of its colour number).
        /// </summary>
        public static CtbApplyPlan BuildPlan(CtbFile ctb, DwgLayerColorScan scan)
        {
            var actions = new List<CtbLayerApplyAction>();
            int hits = 0, misses = 0;
            foreach (DwgLayerColor layer in scan.Layers)
            {
                CtbPen pen = layer.AciIndex.HasValue ? ctb.PenFor(layer.AciIndex.Value) : null;
                if (pen == null)
                {
                    misses++;
                    actions.Add(new CtbLayerApplyAction(layer.Name, null, null));
                    continue;
                }
                hits++;
                actions.Add(new CtbLayerApplyAction(layer.Name, PlotColor(pen, layer.AciIndex.Value), pen.LineweightMm));
            }
            return new CtbApplyPlan(actions, hits, misses);
        }

        /// <summary>
        /// The pen's own colour, or the layer's ACI colour when the pen uses the object colour;
        /// then grey and screening as the plotter applies them. Null when the pen plots the
        /// layer's own colour unchanged.
        /// </summary>
        private static CtbColor? PlotColor(CtbPen pen, int aci)
        {
            if (pen.Rgb == null && pen.Screen == 100 && !pen.Grayscale) return null;
            int rgb = pen.Rgb ?? AciPalette.RgbOf(aci);
            int r = (rgb >> 16) & 0xFF, g = (rgb >> 8) & 0xFF, b = rgb & 0xFF;
            if (pen.Grayscale) r = g = b = (r * 30 + g * 59 + b * 11) / 100;
            return new CtbColor(Screen(r, pen.Screen), Screen(g, pen.Screen), Screen(b, pen.Screen));
        }

        // Screening thins the ink toward the white paper: 100 % keeps the colour, 0 % is white.
        private static byte Screen(int c, int screen) => (byte)(255 - (255 - c) * screen / 100);
    }
}
