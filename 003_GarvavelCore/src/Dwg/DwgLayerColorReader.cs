/*
 * Reads the layer table of a DXF file through the IxMilia.Dxf library. It returns each named
 * layer's index color and on/off state in a scan that can be looked up by name. The path-based
 * reads report failure as an empty scan plus a reason string in failureReason. I/O, access and
 * parse errors are also logged as diagnostics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IxMilia.Dxf;
using IxMilia.Dxf.Entities;

namespace Garvavel.Core.Dwg {

    /// <summary>
    /// AciIndex is null when the layer color is not an index from 1 to 255.
    /// </summary>
    public sealed class DwgLayerColor {
        public DwgLayerColor(string name, int? aciIndex, bool isOff) {
            Name = name;
            AciIndex = aciIndex;
            IsOff = isOff;
        }
        public string Name { get; }
        public int? AciIndex { get; }
        public bool IsOff { get; }
    }

    public sealed class DwgLayerColorScan {
        public DwgLayerColorScan(IReadOnlyList<DwgLayerColor> layers) {
            Layers = layers;
            // Lookup ignores case. For names differing only in case, ByName keeps the last layer
            // while Layers keeps them all.
            var byName = new Dictionary<string, DwgLayerColor>(StringComparer.OrdinalIgnoreCase);
            foreach (DwgLayerColor layer in layers) byName[layer.Name] = layer;
            ByName = byName;
        }
        public IReadOnlyList<DwgLayerColor> Layers { get; }
        public IReadOnlyDictionary<string, DwgLayerColor> ByName { get; }
    }

    public sealed class DwgLayerColorReader {
        public DwgLayerColorScan ReadFromDxfPath(string dxfPath, out string failureReason) =>
            ReadFromDxfPath(dxfPath, false, out failureReason);
        /// <summary>
        /// failureReason is null on success. Otherwise it is empty_path, source_missing, or a text
        /// starting with io:, access: or parse: followed by exception details.
        /// </summary>
        public DwgLayerColorScan ReadFromDxfPath(string dxfPath, bool engineDxf, out string failureReason) {
            failureReason = null;
            if (string.IsNullOrWhiteSpace(dxfPath)) {
                failureReason = "empty_path";
                return Empty();
            }
            if (!File.Exists(dxfPath)) {
                failureReason = "source_missing";
                return Empty();
            }
            try {
                // The stream returned by LayerTrueColorFixup.Open is disposed after loading,
                // whether Build succeeds or throws.
                Stream stream = LayerTrueColorFixup.Open(dxfPath, engineDxf, out _);
                using (stream) return Build(DxfFile.Load(stream));
            } catch (IOException ex) {
                failureReason = "io:" + ex.GetType().Name + ":" + ex.Message;
                Diagnostics.Diag.Error("fix_text", "scan", Diagnostics.DiagReason.read_io, ex);
                return Empty();
            } catch (UnauthorizedAccessException ex) {
                failureReason = "access:" + ex.Message;
                Diagnostics.Diag.Error("fix_text", "scan", Diagnostics.DiagReason.read_access, ex);
                return Empty();
            } catch (Exception ex) {
                failureReason = "parse:" + ex.GetType().Name + ":" + ex.Message;
                Diagnostics.Diag.Error("fix_text", "scan", Diagnostics.DiagReason.read_parse, ex);
                return Empty();
            }
        }

        public DwgLayerColorScan ReadFromDxfPath(string dxfPath) {
            return ReadFromDxfPath(dxfPath, out _);
        }

        /// <summary>
        /// Unlike the path overloads, a null file throws instead of returning an empty scan.
        /// </summary>
        public DwgLayerColorScan ReadFromDxfFile(DxfFile file) {
            if (file == null) throw new ArgumentNullException(nameof(file));
            return Build(file);
        }

        private static DwgLayerColorScan Build(DxfFile file) {
            var list = new List<DwgLayerColor>();
            foreach (DxfLayer layer in file.Layers) {
                // Layers with a null or empty name are skipped.
                if (layer == null || string.IsNullOrEmpty(layer.Name)) continue;
                int? aci = null;
                DxfColor color = layer.Color;
                if (color != null && color.IsIndex) {
                    int idx = color.Index;
                    // Only indexes 1 to 255 are kept; any other value leaves aci null.
                    if (idx >= 1 && idx <= 255) aci = idx;
                }
                // A layer counts as off when IsLayerOn is false.
                list.Add(new DwgLayerColor(layer.Name, aci, isOff: !layer.IsLayerOn));
            }
            return new DwgLayerColorScan(list);
        }

        private static DwgLayerColorScan Empty() => new DwgLayerColorScan(new List<DwgLayerColor>());
    }
}
