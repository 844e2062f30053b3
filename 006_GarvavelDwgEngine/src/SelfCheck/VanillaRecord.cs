/*
 * Rebuilds a standalone object stream from one extracted record and runs the vanilla DWG object
 * reader over it, yielding the reader's template. Decode turns that template and its object into a
 * DecodedText of canonical strings (primitive properties, recursively scanned template references,
 * text placement fields), and DecodeMeta pulls provenance data such as the extension dictionary,
 * dictionary keys, table entries and entry name. Both go through ReadTemplate, and the Bounded
 * variants run them under Bounded.RecordDecodeLimit. Text is the single formatter, so equal
 * objects always render to equal strings regardless of culture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.IO.DWG;
using ACadSharp.IO.Templates;
using ACadSharp.Tables;
using ACadSharp.XData;

namespace Garvavel.DwgEngine.SelfCheck
{
    /// <summary>Decodes one extracted record through the vanilla object reader and renders
    /// its properties to a deterministic text form for the reopen comparison. Doubles are
    /// rendered by bit pattern.</summary>
    internal static class VanillaRecord
    {
        /// <summary>Runs <see cref="Decode"/> under Bounded.RecordDecodeLimit.</summary>
        public static BoundedResult<DecodedText> DecodeBounded(string version, Encoding enc, ObjectRecord rec)
            => Bounded.Run(() => Decode(version, enc, rec), Bounded.RecordDecodeLimit);

        public static DecodedText Decode(string version, Encoding enc, ObjectRecord rec)
        {
            var tpl = ReadTemplate(version, enc, rec);
            var o = tpl.CadObject;
            var t = new DecodedText { TypeName = o.GetType().Name };
            // The style handle is only available on the template.
            var styleProp = tpl.GetType().GetProperty("StyleHandle", BindingFlags.Public | BindingFlags.Instance);
            // When the template type has no public StyleHandle property, StyleHandle is left
            // unset.
            if (styleProp != null) t.StyleHandle = (ulong?)styleProp.GetValue(tpl);
            foreach (var p in o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers would need arguments and write-only properties have no getter, so both
                // are skipped.
                if (p.GetIndexParameters().Length != 0 || !p.CanRead) continue;
                var t2 = p.PropertyType;
                // Besides primitives, enums, strings and decimals, value types from the CSMath or
                // ACadSharp namespaces (such as XYZ) are kept; other reference types are left to
                // the template scan.
                bool prim = t2.IsPrimitive || t2.IsEnum || t2 == typeof(string) || t2 == typeof(decimal)
                            || (t2.IsValueType && (t2.Namespace == "CSMath" || t2.Namespace == "ACadSharp"));
                if (!prim) continue;
                object v;
                // A getter that throws only drops that property instead of failing the whole
                // decode.
                try { v = p.GetValue(o); } catch { continue; }
                t.Props[p.Name] = Text(v);
            }
            TemplateRefs(tpl, "", t.Refs, 0);
            // A missing or non-string Value becomes an empty string, so types without text compare
            // equal on this field.
            t.Value = Prop(o, "Value") as string ?? "";
            t.Ins = Xyz(Prop(o, "InsertPoint"));
            var algn = Prop(o, "AlignmentPoint");
            // Text entities record alignment point, mirror and alignments; every other type
            // records attachment and drawing direction. Int gives -1 where the property is absent.
            if (o is TextEntity) { t.Align = Xyz(algn); t.Gen = Int(Prop(o, "Mirror")); t.H = Int(Prop(o, "HorizontalAlignment")); t.V = Int(Prop(o, "VerticalAlignment")); }
            else { t.Attach = Int(Prop(o, "AttachmentPoint")); t.Dir = Int(Prop(o, "DrawingDirection")); }
            return t;
        }

        // ---- generic template reference scan (properties only) ----
        private static void TemplateRefs(object tpl, string prefix, Dictionary<string, string> into, int depth)
        {
            // Recursion stops below depth 3, so at most four template levels are scanned, which
            // also bounds any cycle between sub-templates.
            if (depth > 3) return;
            foreach (var p in tpl.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (p.GetIndexParameters().Length != 0 || !p.CanRead) continue;
                // CadObject is rendered separately through Decode's property loop; these three are
                // excluded from the reference text.
                if (p.Name == "CadObject" || p.Name == "DxfClass" || p.Name == "HasBeenBuilt") continue;
                object v;
                try { v = p.GetValue(tpl); } catch { continue; }
                string key = prefix + p.Name;
                var t = p.PropertyType;
                // Unwrapping Nullable lets ulong? handles take the primitive path, giving "<null>"
                // or the value.
                var nt = Nullable.GetUnderlyingType(t) ?? t;
                if (nt.IsPrimitive || nt.IsEnum || nt == typeof(string))
                { into[key] = v == null ? "<null>" : Text(v); continue; }
                if (v == null) { into[key] = "<null>"; continue; }
                if (v is byte[] bytes) { into[key] = BitConverter.ToString(bytes); continue; }
                // Handle lists are sorted ascending and shown in hex, so reader ordering
                // differences do not count as changes; e.g. {0x1F, 0xA} renders "A,1F".
                if (v is IEnumerable<ulong> uids)
                { into[key] = string.Join(",", uids.OrderBy(h => h).Select(h => h.ToString("X"))); continue; }
                if (v is IDictionary dict)
                {
                    var items = new List<string>();
                    foreach (DictionaryEntry de in dict)
                    {
                        // ulong keys (handles) render in hex, other keys in invariant culture.
                        string kh = de.Key is ulong k ? k.ToString("X") : (Convert.ToString(de.Key, CultureInfo.InvariantCulture) ?? "");
                        items.Add(kh + "=" + EedText(de.Value));
                    }
                    // Ordinal sorting makes the output independent of dictionary enumeration
                    // order.
                    items.Sort(StringComparer.Ordinal);
                    into[key] = string.Join(";", items);
                    continue;
                }
                if (v is ICadObjectTemplate sub) { TemplateRefs(sub, key + ".", into, depth + 1); continue; }
                // Collections not matched above render only their count; any other property kind
                // is silently omitted.
                if (v is ICollection col) { into[key] = "count " + col.Count.ToString(); continue; }
            }
        }

        // EED values as data
        private static string EedText(object v)
        {
            // Each EED record renders as its numeric code and raw value, byte arrays as
            // dash-separated hex.
            if (v is IEnumerable<ExtendedDataRecord> recs)
                return "[" + string.Join("|", recs.Select(r => ((int)r.Code) + ":" + (r.RawValue is byte[] rb ? BitConverter.ToString(rb) : Text(r.RawValue)))) + "]";
            return v == null ? "<null>" : Text(v);
        }

        // ---- shared vanilla-template record reader ----
        private static ICadObjectTemplate ReadTemplate(string version, Encoding enc, ObjectRecord rec)
        {
            // Enum.Parse throws if the version string does not name an ACadVersion member.
            var ver = (ACadVersion)Enum.Parse(typeof(ACadVersion), version);
            var obj = new MemoryStream();
            // The MS size prefix uses 15-bit little-endian words; e.g. 40000 writes 40 9C then 01
            // 00, the 0x8000 bit marking continuation.
            WriteMS(obj, rec.Data.Length);
            // Only AC1024 and later carry the handle stream bit count after the size.
            if (ver >= ACadVersion.AC1024) WriteMC(obj, (ulong)rec.HandleStreamBits);
            obj.Write(rec.Data, 0, rec.Data.Length);
            // Two zero bytes occupy the RS CRC slot that follows the record data.
            obj.WriteByte(0); obj.WriteByte(0); // RS CRC
            obj.Position = 0;
            var reader = ACadSharp.IO.DWG.DwgStreamReaders.DwgStreamReaderBase.GetStreamHandler(ver, obj, enc, false);
            var doc = new CadDocument();
            var builder = new DwgDocumentBuilder(ver, doc, new DwgReaderConfiguration { Failsafe = false });
            // The queue holds just this handle and the offset map points it at position 0, so the
            // reader decodes exactly this one object from the start of the stream.
            new DwgObjectReader(ver, builder, reader, new Queue<ulong>(new[] { rec.Handle }),
                new Dictionary<ulong, long> { { rec.Handle, 0 } }, new ACadSharp.Classes.DxfClassCollection(doc)).Read();
            // Without a template for the handle there is nothing to compare, so the decode fails
            // loudly.
            if (!builder.TryGetObjectTemplate<ICadObjectTemplate>(rec.Handle, out var tpl))
                throw new InvalidOperationException("vanilla reader produced no object for handle " + rec.Handle.ToString("X"));
            return tpl;
        }

        // ---- provenance metadata ----
        public static BoundedResult<DecodedMeta> DecodeMetaBounded(string version, Encoding enc, ObjectRecord rec)
            => Bounded.Run(() => DecodeMeta(version, enc, rec), Bounded.RecordDecodeLimit);

        public static DecodedMeta DecodeMeta(string version, Encoding enc, ObjectRecord rec)
        {
            var tpl = ReadTemplate(version, enc, rec);
            var m = new DecodedMeta { TypeName = tpl.CadObject.GetType().Name };
            if (tpl is CadTemplate ct) m.XDict = ct.XDictHandle;
            if (tpl is CadDictionaryTemplate d) m.DictKeys.AddRange(d.Entries.Keys);
            // EntryHandles is read by reflection; if absent or not a ulong sequence, TableEntries
            // stays empty.
            if (tpl is ICadTableTemplate) { var eh = tpl.GetType().GetProperty("EntryHandles", BindingFlags.Public | BindingFlags.Instance)?.GetValue(tpl) as IEnumerable<ulong>; if (eh != null) m.TableEntries.AddRange(eh); }
            if (tpl.CadObject is TableEntry te) m.Name = te.Name;
            return m;
        }

        // ---- shared canonicalisation ----
        // Doubles render as their exact bit pattern, not decimal text, so -0.0, subnormals
        // and precision differences stay visible. XYZ/XY structs render componentwise the
        // same way instead of through their culture-dependent ToString text.
        private static bool IsXyzLike(object v)
        { var t = v.GetType(); return t.Namespace == "CSMath" && (t.Name == "XYZ" || t.Name == "XY"); }

        /// <summary>
        /// Doubles render as hex bit patterns, e.g. 1.0 gives "3FF0000000000000" and -0.0 gives
        /// "8000000000000000"; floats use round-trip "R" text.
        /// </summary>
        public static string Text(object? v) => v switch
        {
            null => "<null>",
            double x => BitConverter.DoubleToInt64Bits(x).ToString("X", CultureInfo.InvariantCulture),
            float x => x.ToString("R", CultureInfo.InvariantCulture),
            _ when IsXyzLike(v) => string.Join(",", Xyz(v).Select(x => BitConverter.DoubleToInt64Bits(x).ToString("X", CultureInfo.InvariantCulture))),
            _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
        };

        private static object? Prop(object o, string name)
        {
            var p = o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p == null) return null;
            try { return p.GetValue(o); } catch { return null; }
        }
        /// <summary>
        /// Null or non-convertible values give -1; enums convert through their underlying integer.
        /// </summary>
        private static int Int(object? v) => v == null ? -1 : v is Enum ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : v is IConvertible c ? c.ToInt32(CultureInfo.InvariantCulture) : -1;
        /// <summary>
        /// Each axis is taken from a property or field named X, Y or Z when it holds a double;
        /// anything else, including a null input or an XY's Z, stays 0.
        /// </summary>
        public static double[] Xyz(object? v)
        {
            var r = new double[3];
            if (v == null) return r;
            var t = v.GetType();
            string[] axes = { "X", "Y", "Z" };
            for (int i = 0; i < 3; i++)
                if ((t.GetProperty(axes[i])?.GetValue(v) ?? t.GetField(axes[i])?.GetValue(v)) is double d) r[i] = d;
            return r;
        }

        // ---- MS/MC size prefixes ----
        internal static void WriteMS(Stream s, int v) { do { var lo = v & 0x7FFF; v >>= 15; int w = lo | (v != 0 ? 0x8000 : 0); s.WriteByte((byte)w); s.WriteByte((byte)(w >> 8)); } while (v != 0); }
        /// <summary>
        /// MC writes 7-bit groups low first, 0x80 meaning more follow; e.g. 300 writes AC 02, and 0
        /// still writes one 00 byte.
        /// </summary>
        internal static void WriteMC(Stream s, ulong v) { do { byte b = (byte)(v & 0x7F); v >>= 7; if (v != 0) b |= 0x80; s.WriteByte(b); } while (v != 0); }
    }
}
