/*
 * Builds and compares fingerprints of every object in two DWG files read with ACadSharp: an
 * original and a rewritten output. ScanOriginal reads the original, records header values, text
 * style names and the handles from a plan whose extension dictionary holds ACAD_FIELD. It then
 * hashes each object below a handle seed. ScanOutput reads the output, hashes its objects the same
 * way and matches them by handle against the original's hashes, sorting them into changed,
 * output-only and original-only lists. Both scans run inside Bounded.Run under a time limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;

namespace Garvavel.DwgEngine.SelfCheck
{
    /// <summary>
    /// Result of one scan; the same shape serves the original and the output, so their header maps,
    /// style tables and counts can be compared field by field.
    /// </summary>
    internal sealed class DocScan
    {
        /// <summary>
        /// Maps each object handle below the file seed to its Fingerprint.
        /// </summary>
        public Dictionary<ulong, ulong> Hash = new Dictionary<ulong, ulong>();
        /// <summary>
        /// Style names are compared case-insensitively, and when two styles share a name the first
        /// one enumerated keeps its handle.
        /// </summary>
        public Dictionary<string, ulong> StyleByName = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Header = new Dictionary<string, string>();
        public HashSet<ulong> FieldBearing = new HashSet<ulong>();
        public ulong StyleControl, HandSeed;
        /// <summary>
        /// Counted from the reader's notification callback in ReadDoc, not from exceptions.
        /// </summary>
        public int Errors, Warnings;
        public int Objects, StyleCount;
        public string Exception;
        public TimeSpan Elapsed;
    }

    internal sealed class DocDiff
    {
        public List<ulong> Changed = new List<ulong>(), OnlyInX = new List<ulong>(), OnlyInF = new List<ulong>();
    }

    internal static class VanillaDoc
    {
        /// <summary>
        /// The FNV-1a 64-bit offset basis and prime; Mix folds in a whole 64-bit value per step
        /// rather than one byte.
        /// </summary>
        private const ulong Basis = 1469598103934665603UL, Prime = 1099511628211UL;

        private static readonly Dictionary<Type, PropertyInfo[]> Cache = new Dictionary<Type, PropertyInfo[]>();
        private static readonly object CacheLock = new object();

        private static bool Simple(Type t)
        {
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)
                || t == typeof(DateTime) || t == typeof(TimeSpan)
                || t.IsValueType && (t.Namespace == "CSMath" || t.Namespace == "ACadSharp");
        }

        /// <summary>
        /// Reflects once per type and caches the result under a lock, so concurrent scans share it.
        /// Properties are sorted by ordinal name so the hash order does not depend on reflection
        /// order.
        /// </summary>
        private static PropertyInfo[] PropsOf(Type t)
        {
            lock (CacheLock)
            {
                PropertyInfo[] p;
                if (Cache.TryGetValue(t, out p)) return p;
                p = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                     .Where(x => x.CanRead && x.GetIndexParameters().Length == 0 && Simple(x.PropertyType))
                     .OrderBy(x => x.Name, StringComparer.Ordinal).ToArray();
                Cache[t] = p;
                return p;
            }
        }

        private static ulong Mix(ulong h, ulong v)
        {
            h ^= v;
            return h * Prime;
        }

        /// <summary>
        /// The 0xFFFF terminator after the characters keeps adjacent strings apart, so the
        /// name/value pair "ab","c" hashes differently from "a","bc".
        /// </summary>
        private static ulong MixStr(ulong h, string s)
        {
            foreach (char c in s) h = Mix(h, c);
            return Mix(h, 0xFFFF);
        }

        /// <summary>
        /// Each value is reduced to a 64-bit number by type. Doubles use their raw bits, so 0.0 and
        /// -0.0 hash differently, and null gets its own marker.
        /// </summary>
        private static ulong MixValue(ulong h, object v)
        {
            if (v == null) return Mix(h, 0xA1);
            if (v is string) return MixStr(h, (string)v);
            if (v is double) return Mix(h, (ulong)BitConverter.DoubleToInt64Bits((double)v));
            if (v is bool) return Mix(h, (bool)v ? 2UL : 1UL);
            if (v is ulong) return Mix(h, (ulong)v);
            if (v is Enum) return Mix(h, (ulong)Convert.ToInt64((Enum)v, CultureInfo.InvariantCulture));
            if (v is DateTime) return Mix(h, (ulong)((DateTime)v).Ticks);
            if (v is TimeSpan) return Mix(h, (ulong)((TimeSpan)v).Ticks);
            Type t = v.GetType();
            if (t.IsPrimitive) return Mix(h, (ulong)Convert.ToInt64(v, CultureInfo.InvariantCulture));
            // CSMath and ACadSharp value types are hashed through whatever double X, Y, Z and W
            // members they expose; a type with none of these falls through to its invariant string
            // form.
            if (t.Namespace == "CSMath" || t.Namespace == "ACadSharp")
            {
                bool any = false;
                foreach (string n in new[] { "X", "Y", "Z", "W" })
                {
                    object fv = t.GetProperty(n)?.GetValue(v) ?? t.GetField(n)?.GetValue(v);
                    if (fv is double) { h = Mix(h, (ulong)BitConverter.DoubleToInt64Bits((double)fv)); any = true; }
                }
                if (any) return h;
            }
            return MixStr(h, Convert.ToString(v, CultureInfo.InvariantCulture) ?? "");
        }

        /// <summary>
        /// Hashes the concrete type name, every simple public property as a name/value pair, the
        /// owner's handle, and, for entities, the layer and linetype names. The result changes
        /// whenever any of these changes.
        /// </summary>
        public static ulong Fingerprint(CadObject o)
        {
            ulong h = MixStr(Basis, o.GetType().Name);
            foreach (PropertyInfo p in PropsOf(o.GetType()))
            {
                object v;
                // A getter that throws hashes as a fixed marker string, so the fingerprint stays
                // stable instead of aborting the scan.
                try { v = p.GetValue(o); } catch { v = "<throws>"; }
                h = MixStr(h, p.Name);
                h = MixValue(h, v);
            }
            // A missing owner hashes as handle 0.
            h = Mix(h, o.Owner == null ? 0UL : o.Owner.Handle);
            Entity e = o as Entity;
            if (e != null)
            {
                h = MixStr(h, e.Layer?.Name ?? "");
                h = MixStr(h, e.LineType?.Name ?? "");
            }
            return h;
        }

        /// <summary>
        /// Enumerates the document's private handle-to-object map through reflection, so objects
        /// not reachable from public collections are also covered; if the field is not found, this
        /// throws before any object is yielded.
        /// </summary>
        private static IEnumerable<CadObject> AllObjects(CadDocument doc)
        {
            FieldInfo fi = typeof(CadDocument).GetField("_cadObjects", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?? throw new InvalidOperationException("CadDocument._cadObjects not found");
            System.Collections.IDictionary dict = (System.Collections.IDictionary)fi.GetValue(doc);
            foreach (object v in dict.Values)
            {
                CadObject o = v as CadObject;
                if (o != null) yield return o;
            }
        }

        /// <summary>
        /// Collects simple header properties as text keyed by ordinal name. HandleSeed is left out
        /// because Common stores it separately.
        /// </summary>
        internal static Dictionary<string, string> HeaderProps(ACadSharp.Header.CadHeader h)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (PropertyInfo p in h.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!p.CanRead || p.GetIndexParameters().Length != 0 || !Simple(p.PropertyType)) continue;
                if (p.Name == "HandleSeed") continue;
                object v;
                try { v = p.GetValue(h); } catch { continue; }
                if (v is DateTime)
                {
                    DateTime t = (DateTime)v;
                    // Timestamps within ten minutes of the current time are dropped, so values
                    // stamped when a file was just written do not count as differences.
                    if (Math.Abs((DateTime.UtcNow - t.ToUniversalTime()).TotalMinutes) < 10) continue;
                }
                // DateTime and TimeSpan values are turned into their tick counts before being
                // formatted.
                d[p.Name] = VanillaRecord.Text(v is DateTime ? (object)((DateTime)v).Ticks : (v is TimeSpan ? (object)((TimeSpan)v).Ticks : v));
            }
            return d;
        }

        private static CadDocument ReadDoc(string path, DocScan s)
        {
            return DwgReader.Read(path, (sender, e) =>
            {
                if (e.NotificationType == NotificationType.Error) s.Errors++;
                else if (e.NotificationType == NotificationType.Warning) s.Warnings++;
            });
        }

        private static void Common(CadDocument doc, DocScan s)
        {
            s.HandSeed = doc.Header.HandleSeed;
            s.Header = HeaderProps(doc.Header);
            s.StyleControl = doc.TextStyles.Handle;
            foreach (TextStyle st in doc.TextStyles)
            {
                s.StyleCount++;
                // Only the first style with a given name is kept, but StyleCount still counts
                // every style.
                if (!s.StyleByName.ContainsKey(st.Name)) s.StyleByName[st.Name] = st.Handle;
            }
        }

        /// <summary>
        /// When planHandles is given, each handle whose object has an ACAD_FIELD entry in its
        /// extension dictionary goes into FieldBearing. A lookup that throws just leaves that
        /// handle out.
        /// </summary>
        public static BoundedResult<DocScan> ScanOriginal(string path, ulong fileSeed, TimeSpan limit, IEnumerable<ulong> planHandles = null)
        {
            return Bounded.Run(() =>
            {
                DocScan s = new DocScan();
                Stopwatch sw = Stopwatch.StartNew();
                CadDocument doc = ReadDoc(path, s);
                Common(doc, s);
                if (planHandles != null)
                {
                    foreach (ulong h in planHandles)
                    {
                        CadObject o = null;
                        try { o = doc.GetCadObject(h); } catch (Exception) { }
                        CadDictionary xd = o?.XDictionary;
                        if (xd != null && xd.ContainsKey("ACAD_FIELD")) s.FieldBearing.Add(h);
                    }
                }
                foreach (CadObject o in AllObjects(doc))
                {
                    // Objects at or above fileSeed are skipped in both scans, so only handles that
                    // already existed below the seed are hashed and matched.
                    if (o.Handle >= fileSeed) continue;
                    s.Objects++;
                    s.Hash[o.Handle] = Fingerprint(o);
                }
                doc = null;
                s.Elapsed = sw.Elapsed;
                return s;
            }, limit);
        }

        /// <summary>
        /// Example: original hashes {10:a, 11:b}; output has 10 with a different hash and a new 12.
        /// The result is Changed [10], OnlyInX [12], OnlyInF [11].
        /// </summary>
        public static BoundedResult<KeyValuePair<DocScan, DocDiff>> ScanOutput(string path, DocScan f, ulong fileSeed, TimeSpan limit)
        {
            return Bounded.Run(() =>
            {
                DocScan s = new DocScan();
                DocDiff d = new DocDiff();
                Stopwatch sw = Stopwatch.StartNew();
                CadDocument doc = ReadDoc(path, s);
                Common(doc, s);
                // This is the original scan's own dictionary, not a copy: matched handles are
                // removed from it, so after the call f.Hash holds only the OnlyInF handles.
                Dictionary<ulong, ulong> left = f.Hash;
                foreach (CadObject o in AllObjects(doc))
                {
                    if (o.Handle >= fileSeed) continue;
                    s.Objects++;
                    ulong h = Fingerprint(o), was;
                    if (left.TryGetValue(o.Handle, out was))
                    {
                        if (was != h) d.Changed.Add(o.Handle);
                        left.Remove(o.Handle);
                    }
                    else d.OnlyInX.Add(o.Handle);
                }
                d.OnlyInF.AddRange(left.Keys);
                s.Elapsed = sw.Elapsed;
                return new KeyValuePair<DocScan, DocDiff>(s, d);
            }, limit);
        }
    }

    internal sealed class DecodedText
    {
        public string TypeName = "";
        /// <summary>
        /// Ins starts as a three-element array; Align stays null until assigned.
        /// </summary>
        public double[] Ins = new double[3], Align;
        /// <summary>
        /// These integers start at -1.
        /// </summary>
        public int Gen = -1, H = -1, V = -1, Attach = -1, Dir = -1;
        public string Value = "";
        public ulong? StyleHandle;
        public Dictionary<string, string> Props = new Dictionary<string, string>();
        public Dictionary<string, string> Refs = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    internal sealed class DecodedMeta
    {
        public string TypeName = "";
        public ulong? XDict;
        public List<string> DictKeys = new List<string>();
        public List<ulong> TableEntries = new List<ulong>();
        public string Name;
    }
}
