using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Io;
using Garvavel.Core.Mcp;

namespace Garvavel.Core.State
{
    /// <summary>
    /// What layer and xref edits changed, captured before the first change so Restore can put it
    /// back: display-edits.json in the data folder, per document key. Every record is "if absent":
    /// a later edit never overwrites the true original. Each change is saved at once.
    /// </summary>
    public sealed class DisplayEditStateCache
    {
        private readonly string _path;
        private Dictionary<string, Dictionary<string, LayerOriginalEntry>> _layers;
        private Dictionary<string, List<KeyValuePair<string, XrefOriginalEntry>>> _xrefs;

        /// <param name="configDir">The folder holding the file; null means the data folder.</param>
        public DisplayEditStateCache(string configDir = null)
        {
            _path = Path.Combine(configDir ?? GarvavelConfig.DataDir(), "display-edits.json");
            Read();
        }

        public void RecordLayerOriginalIfAbsent(string docKey, string layerName, long subcatIdValue, byte r, byte g, byte b, int lineWeight)
            => Change(() =>
            {
                var doc = LayersOf(docKey);
                if (doc.ContainsKey(layerName)) return false;
                doc[layerName] = new LayerOriginalEntry(subcatIdValue, r, g, b, lineWeight);
                return true;
            });

        /// <summary>Records the layer's visibility in a view; the layer's original must be recorded first.</summary>
        public void RecordLayerViewVisibilityIfAbsent(string docKey, string layerName, long viewIdValue, bool wasHidden)
            => Change(() =>
            {
                if (!LayersOf(docKey).TryGetValue(layerName, out var layer) || layer.Views.Any(v => v.ViewIdValue == viewIdValue)) return false;
                layer.Views.Add(new DisplayEditViewOriginal(viewIdValue, wasHidden));
                return true;
            });

        /// <summary>Adds the view's previous line override to the layer's view record, once.</summary>
        public void RecordLayerViewOverrideIfAbsent(string docKey, string layerName, long viewIdValue,
            bool hasColor, byte r, byte g, byte b, int weight)
            => Change(() =>
            {
                if (!LayersOf(docKey).TryGetValue(layerName, out var layer)) return false;
                int i = layer.Views.FindIndex(v => v.ViewIdValue == viewIdValue);
                if (i >= 0 && layer.Views[i].OverrideRecorded) return false;
                var view = new DisplayEditViewOriginal(viewIdValue, i >= 0 && layer.Views[i].WasHidden, true, hasColor, r, g, b, weight);
                if (i >= 0) layer.Views[i] = view; else layer.Views.Add(view);
                return true;
            });

        public void RecordXrefOriginalIfAbsent(string docKey, long viewIdValue, string rawName, long subcatIdValue, bool wasHidden)
            => Change(() =>
            {
                var list = XrefsOf(docKey);
                if (list.Any(kv => kv.Key == rawName && kv.Value.ViewIdValue == viewIdValue)) return false;
                list.Add(new KeyValuePair<string, XrefOriginalEntry>(rawName, new XrefOriginalEntry(subcatIdValue, viewIdValue, wasHidden)));
                return true;
            });

        /// <summary>The saved layer originals of a document, keyed by layer name.</summary>
        public IReadOnlyList<KeyValuePair<string, LayerOriginalEntry>> LayersFor(string docKey)
            => _layers.TryGetValue(docKey ?? "", out var doc) ? doc.ToList() : new List<KeyValuePair<string, LayerOriginalEntry>>();

        public void RemoveLayer(string docKey, string layerName) => Change(() => LayersOf(docKey).Remove(layerName));

        /// <summary>The saved xref entries of a document, keyed by raw layer name (one per view).</summary>
        public IReadOnlyList<KeyValuePair<string, XrefOriginalEntry>> XrefsFor(string docKey)
            => _xrefs.TryGetValue(docKey ?? "", out var list) ? list.ToList() : new List<KeyValuePair<string, XrefOriginalEntry>>();

        public void RemoveXref(string docKey, long viewIdValue, string rawName)
            => Change(() => XrefsOf(docKey).RemoveAll(kv => kv.Key == rawName && kv.Value.ViewIdValue == viewIdValue) > 0);

        private Dictionary<string, LayerOriginalEntry> LayersOf(string docKey)
        {
            if (!_layers.TryGetValue(docKey ?? "", out var doc)) _layers[docKey ?? ""] = doc = new Dictionary<string, LayerOriginalEntry>();
            return doc;
        }

        private List<KeyValuePair<string, XrefOriginalEntry>> XrefsOf(string docKey)
        {
            if (!_xrefs.TryGetValue(docKey ?? "", out var list)) _xrefs[docKey ?? ""] = list = new List<KeyValuePair<string, XrefOriginalEntry>>();
            return list;
        }

        // Reads the file again before the change, so entries another instance saved are kept;
        // saves only when the change did something.
        private void Change(Func<bool> change)
        {
            Read();
            if (!change()) return;
            try
            {
                var sb = new StringBuilder("{\"layers\":{");
                sb.Append(string.Join(",", _layers.Select(d => Q(d.Key) + ":{" + string.Join(",", d.Value.Select(l =>
                    Q(l.Key) + ":{\"subcat\":" + l.Value.SubcatIdValue + ",\"r\":" + l.Value.R + ",\"g\":" + l.Value.G + ",\"b\":" + l.Value.B
                    + ",\"lineWeight\":" + l.Value.LineWeight + ",\"hasColor\":" + B(l.Value.HasColor) + ",\"views\":["
                    + string.Join(",", l.Value.Views.Select(v => "{\"view\":" + v.ViewIdValue + ",\"wasHidden\":" + B(v.WasHidden)
                        + ",\"overrideRecorded\":" + B(v.OverrideRecorded) + ",\"overrideHasColor\":" + B(v.OverrideHasColor)
                        + ",\"overrideR\":" + v.OverrideR + ",\"overrideG\":" + v.OverrideG + ",\"overrideB\":" + v.OverrideB
                        + ",\"overrideWeight\":" + v.OverrideWeight + "}")) + "]}")) + "}")));
                sb.Append("},\"xrefs\":{");
                sb.Append(string.Join(",", _xrefs.Select(d => Q(d.Key) + ":[" + string.Join(",", d.Value.Select(x =>
                    "{\"name\":" + Q(x.Key) + ",\"view\":" + x.Value.ViewIdValue + ",\"subcat\":" + x.Value.SubcatIdValue
                    + ",\"wasHidden\":" + B(x.Value.WasHidden) + "}")) + "]")));
                sb.Append("}}\n");
                AtomicFile.WriteAllText(_path, sb.ToString(), new UTF8Encoding(false), null);
            }
            catch (Exception ex) { Diag.Error("layer_edit", "state", DiagReason.state_cache_save_failed, ex); }
        }

        private static string Q(string s) => "\"" + BridgeQueue.Esc(s ?? "") + "\"";
        private static string B(bool b) => b ? "true" : "false";

        private void Read()
        {
            _layers = new Dictionary<string, Dictionary<string, LayerOriginalEntry>>();
            _xrefs = new Dictionary<string, List<KeyValuePair<string, XrefOriginalEntry>>>();
            try
            {
                if (!File.Exists(_path)) return;
                var root = StrictJson.TryParseObject(File.ReadAllText(_path, Encoding.UTF8));
                if (root == null) { Diag.Error("layer_edit", "state", DiagReason.state_cache_corrupt); return; }
                foreach (var d in Obj(root, "layers"))
                    foreach (var l in ((Dictionary<string, object>)d.Value))
                    {
                        var e = (Dictionary<string, object>)l.Value;
                        var views = ((List<object>)e["views"]).Cast<Dictionary<string, object>>().Select(v => new DisplayEditViewOriginal(
                            Num(v, "view"), (bool)v["wasHidden"], (bool)v["overrideRecorded"], (bool)v["overrideHasColor"],
                            (byte)Num(v, "overrideR"), (byte)Num(v, "overrideG"), (byte)Num(v, "overrideB"), (int)Num(v, "overrideWeight"))).ToList();
                        LayersOf(d.Key)[l.Key] = new LayerOriginalEntry(Num(e, "subcat"), (byte)Num(e, "r"), (byte)Num(e, "g"), (byte)Num(e, "b"),
                            (int)Num(e, "lineWeight"), views, (bool)e["hasColor"]);
                    }
                foreach (var d in Obj(root, "xrefs"))
                    foreach (var x in ((List<object>)d.Value).Cast<Dictionary<string, object>>())
                        XrefsOf(d.Key).Add(new KeyValuePair<string, XrefOriginalEntry>((string)x["name"],
                            new XrefOriginalEntry(Num(x, "subcat"), Num(x, "view"), (bool)x["wasHidden"])));
            }
            catch (Exception ex)
            {
                // A damaged file restores nothing rather than something half-read.
                _layers.Clear(); _xrefs.Clear();
                Diag.Error("layer_edit", "state", DiagReason.state_cache_corrupt, ex);
            }
        }

        private static Dictionary<string, object> Obj(Dictionary<string, object> o, string key)
            => o.TryGetValue(key, out object v) && v is Dictionary<string, object> d ? d : new Dictionary<string, object>();

        private static long Num(Dictionary<string, object> o, string key)
            => ((StrictJsonNumber)o[key]).TryLong(out long n) ? n : throw new FormatException(key);
    }
}
