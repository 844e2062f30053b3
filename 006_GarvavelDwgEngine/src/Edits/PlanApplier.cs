using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using Garvavel.Core.Dwg;
using Garvavel.DwgEngine;
using Garvavel.DwgEngine.SelfCheck;

namespace Garvavel.DwgEngine.Edits
{
    /// <summary>
    /// The commit path: apply each TEXT/ATTRIB/ATTDEF/MTEXT line of a plan to a copy of the
    /// source drawing with FieldSplicer, save it to a temporary file, run the self-check on it and
    /// only then move it to the destination. The source is never edited.
    ///
    /// <para>A text carrying a field chain is not spliced: it is accepted as exempt only when the
    /// plan line changes nothing but its value and that value is the field's own evaluation;
    /// anything else is Unsupported.</para>
    ///
    /// <para>A plan line may name a style. A name the file does not have is created only for
    /// VIT_EN, modelled on an existing STYLE and added to the STYLE_CONTROL.</para>
    /// </summary>
    internal static class PlanApplier
    {
        // Exit codes. 1 is not used.
        public const int Ok = 0, Usage = 2, InputMissing = 3, LoadFailed = 4,
            ReadFailed = 5, WriteFailed = 6, BadPlan = 7, Unsupported = 8,
            SelfCheckFailed = 9;

        // Test seams: TestCorruptSplice alters each spliced record, TestCorruptTables the STYLE
        // records added for a new style, and TestAfterSave runs on the temporary output after it
        // is complete and memory is released, before the self-check.
        [ThreadStatic] internal static Func<ObjectRecord, ObjectRecord> TestCorruptSplice;
        /// <summary>
        /// ThreadStatic, so parallel tests on different threads do not see each other's seams or
        /// results.
        /// </summary>
        [ThreadStatic] internal static Func<ObjectRecord, ObjectRecord> TestCorruptTables;
        [ThreadStatic] internal static Action<string> TestAfterSave;

        /// <summary>
        /// Reset at the start of every Apply; read only after the call returns on the same thread.
        /// </summary>
        [ThreadStatic] internal static SelfCheckReport LastReport;

        [ThreadStatic] internal static string LastFullRead;

        [ThreadStatic] internal static IReadOnlyList<string> LastExempt;

        public const string ExemptReason = "exempt: field-evaluated";

        /// <summary>
        /// Validates the arguments and the plan before the source is opened, builds the output in a
        /// temporary file, self-checks it and only then moves it to dstDwg. On any failure the
        /// result carries an exit code and message, and dstDwg is left untouched.
        /// </summary>
        public static ApplyResult Apply(string srcDwg, IReadOnlyList<DwgTextEdit> plan, string dstDwg, bool forceRebuild)
        {
            ApplyResult result = new ApplyResult();
            // Cleared first, so values from an earlier call on this thread never survive a failed
            // one.
            LastExempt = null;
            LastReport = null;
            LastFullRead = null;
            // Empty means there is nothing for finally to delete; it is set back to empty once the
            // file has been moved.
            string tmp = "";
            try
            {
                if (string.IsNullOrEmpty(srcDwg) || string.IsNullOrEmpty(dstDwg) || plan == null)
                    return Fail(result, Usage, "source, plan and destination are required");
                if (!File.Exists(srcDwg))
                    return Fail(result, InputMissing, "input not found: " + srcDwg);
                // Compared case-insensitively after full-path normalisation, so "a.dwg" and
                // ".\A.DWG" count as the same file.
                if (string.Equals(Path.GetFullPath(srcDwg), Path.GetFullPath(dstDwg), StringComparison.OrdinalIgnoreCase))
                    return Fail(result, Usage, "the destination must differ from the source: the engine never edits the original");

                // Handles are parsed up front, so a malformed plan line fails with BadPlan before
                // the drawing is loaded.
                ulong[] handles = new ulong[plan.Count];
                for (int i = 0; i < plan.Count; i++)
                {
                    if (plan[i] == null)
                        return Fail(result, BadPlan, "plan line " + (i + 1) + " is null");
                    // Hex with no "0x" prefix allowed; handle 0 is refused because it names no
                    // object. A value above 16 hex digits overflows and is rejected.
                    if (!ulong.TryParse(plan[i].Handle, NumberStyles.AllowHexSpecifier,
                                        CultureInfo.InvariantCulture, out handles[i]) || handles[i] == 0)
                        return Fail(result, BadPlan, "plan line " + (i + 1) + ": handle '" + plan[i].Handle +
                            "' is not a hexadecimal handle");
                }

                string version;
                try { version = DwgContainer.ReadVersion(srcDwg); }
                catch (DwgUnsupportedException ex) { return Fail(result, Unsupported, ex.Message); }
                catch (Exception ex) { return Fail(result, LoadFailed, ex.GetType().Name + ": " + ex.Message); }
                // The splice itself also accepts AC1015 and AC1021, but those are refused here
                // because the self-check does not cover them.
                if (version != "AC1018" && version != "AC1024" && version != "AC1027" && version != "AC1032")
                    return Fail(result, Unsupported, "version " + version +
                        ": the runtime self-check (M-5) is implemented for AC1018/AC1024/AC1027/AC1032 only");

                // Kept next to the destination, so File.Replace and File.Move stay on one volume.
                // The process id stops two concurrent runs from sharing a temporary file.
                tmp = dstDwg + ".vde-" + Process.GetCurrentProcess().Id + ".tmp";
                // Clears a leftover from an earlier crashed run with the same id.
                TryDelete(tmp);
                ApplyResult failed = BuildOutput(srcDwg, plan, handles, tmp, forceRebuild, result);
                if (failed != null) return failed;

                // BuildOutput has returned, so the loaded container can be collected before the
                // self-check loads both drawings again.
                ReleaseMemory();
                TestAfterSave?.Invoke(tmp);

                SelfCheckReport report = SelfChecker.Run(srcDwg, tmp, plan);
                LastReport = report;
                LastFullRead = SelfChecker.FullReadStatusOf(report);
                if (!report.Pass)
                    return Fail(result, SelfCheckFailed, "self-check failed: " +
                        (report.Details.Count > 0 ? report.Details[0] : "see report"), report);

                try
                {
                    // File.Replace swaps the files in one step when the destination exists;
                    // File.Move throws if it exists, hence the two branches.
                    if (File.Exists(dstDwg)) File.Replace(tmp, dstDwg, null);
                    else File.Move(tmp, dstDwg);
                    // Once the move has happened, finally must not delete the path.
                    tmp = "";
                }
                catch (Exception ex) { return Fail(result, WriteFailed, ex.GetType().Name + ": " + ex.Message); }

                result.Ok = true;
                result.ExitCode = Ok;
                return result;
            }
            catch (DwgUnsupportedException ex) { return Fail(result, Unsupported, ex.Message); }
            catch (Exception ex) { return Fail(result, WriteFailed, ex.GetType().Name + ": " + ex.Message); }
            finally
            {
                // Every failed or thrown path reaches here and removes the partial output.
                if (tmp.Length > 0) TryDelete(tmp);
            }
        }

        /// <summary>
        /// Clears partial progress, so a failed result never reports edits or added handles as
        /// applied.
        /// </summary>
        private static ApplyResult Fail(ApplyResult r, int code, string message, SelfCheckReport rep = null)
        {
            r.Ok = false;
            r.ExitCode = code;
            r.Error = message;
            r.Applied = 0;
            r.AddedHandles.Clear();
            r.Rebuilt = Array.Empty<string>();
            // Only the self-check failure passes a report; every other failure clears LastReport.
            LastReport = rep;
            LastExempt = null;
            return r;
        }

        // Best effort: a file that cannot be deleted is left behind.
        private static void TryDelete(string p)
        {
            try
            {
                // The length check covers the case where Apply fails before a temporary path was
                // chosen.
                if (p.Length > 0 && File.Exists(p)) File.Delete(p);
            }
            catch { }
        }

        // Not inlined, so the container is unreachable once this returns and ReleaseMemory can
        // reclaim it. Returns null on success, else the failed result.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ApplyResult BuildOutput(string srcDwg, IReadOnlyList<DwgTextEdit> plan, ulong[] handles,
            string tmp, bool forceRebuild, ApplyResult r)
        {
            // The catch order maps errors to exit codes: an unsupported drawing gives Unsupported,
            // out of memory or any other error while opening gives LoadFailed.
            IDwgContainer c;
            try { c = DwgContainer.Open(srcDwg); }
            catch (DwgUnsupportedException ex) { return Fail(r, Unsupported, ex.Message); }
            catch (OutOfMemoryException ex) { return Fail(r, LoadFailed, "out of memory: " + ex.Message); }
            catch (Exception ex) { return Fail(r, LoadFailed, ex.GetType().Name + ": " + ex.Message); }
            using (c)
            {
                // An ArgumentException from EditAll means the plan is at fault, such as unknown
                // handles or an unknown style, and becomes BadPlan.
                try { EditAll(c, plan, handles, r, Path.GetFileName(srcDwg)); }
                catch (DwgUnsupportedException ex) { return Fail(r, Unsupported, ex.Message); }
                catch (ArgumentException ex) { return Fail(r, BadPlan, ex.Message); }
                catch (Exception ex) { return Fail(r, ReadFailed, ex.GetType().Name + ": " + ex.Message); }

                // Returns the names of what was rebuilt; forceRebuild is passed through to Save.
                try { r.Rebuilt = c.Save(tmp, forceRebuild); }
                catch (DwgUnsupportedException ex) { return Fail(r, Unsupported, ex.Message); }
                // Pages are compressed in parallel, which wraps the refusal.
                catch (AggregateException ex) when (ex.InnerException is DwgUnsupportedException) { return Fail(r, Unsupported, ex.InnerException.Message); }
                catch (Exception ex) { return Fail(r, WriteFailed, ex.GetType().Name + ": " + ex.Message); }
            }
            return null;
        }

        private static void ReleaseMemory()
        {
            // Large arrays from the container sit on the large object heap. Compacting it once,
            // plus a second collect after finalizers run, frees them before the self-check.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>
        /// Every plan line is checked. Lines naming a missing or non-text handle are gathered and
        /// reported together at the end, while a field or style problem throws at once.
        /// </summary>
        private static void EditAll(IDwgContainer c, IReadOnlyList<DwgTextEdit> plan, ulong[] handles,
            ApplyResult r, string srcFileName)
        {
            FieldSplicer splicer = new FieldSplicer();
            SpliceContext ctx = new SpliceContext { Version = c.Version, TextEncoding = c.TextEncoding };
            RecCtx rc = new RecCtx(c.Version, c.TextEncoding);
            // Loaded lazily, so a plan with no style override never has to decode the style table.
            StyleTable styles = null;
            // Shared across lines, so a field lookup decoded for one text is not repeated for the
            // next.
            Dictionary<ulong, bool> fieldCache = new Dictionary<ulong, bool>();
            List<string> exempt = new List<string>();
            List<string> rejected = new List<string>();

            for (int i = 0; i < plan.Count; i++)
            {
                DwgTextEdit edit = plan[i];
                ulong handle = handles[i];
                ObjectRecord rec;
                if (!c.Objects.TryGet(handle, out rec))
                {
                    rejected.Add(handle.ToString("X") + ": handle not in the file");
                    continue;
                }
                int type = Frame.Open(rec, rc).Type;
                if (type != ObjTypes.Text && type != ObjTypes.Attrib && type != ObjTypes.Attdef && type != ObjTypes.MText)
                {
                    rejected.Add(handle.ToString("X") + ": object type " + type + " is not TEXT/ATTRIB/ATTDEF/MTEXT");
                    continue;
                }

                // A fresh context per line, so a style handle resolved for one line does not carry
                // into the next.
                SpliceContext lineCtx = new SpliceContext
                {
                    Version = ctx.Version, TextEncoding = ctx.TextEncoding, StyleHandle = 0,
                };
                if (edit.HasStyleOverride)
                {
                    if (styles == null) styles = StyleTable.Load(c, rc);
                    // May add a VIT_EN STYLE to the container, and always before this line's
                    // record is spliced.
                    lineCtx.StyleHandle = styles.Resolve(c, rc, ctx, edit.StyleName, r);
                }

                // Field texts are never spliced: each must pass all three checks below or the
                // whole apply is refused.
                if (FieldGuard.HasField(c.Objects, rec, rc, fieldCache))
                {
                    List<FieldGuard.FieldNode> chain = FieldGuard.Chain(c.Objects, rec, rc);
                    string shape;
                    if (!FieldGuard.IsFieldEvaluated(chain, out shape))
                        throw new DwgUnsupportedException("text " + handle.ToString("X") + " carries a field chain " + shape +
                            " that is not the measured case (a) shape _text(AcVar Filename): accore's treatment of it is not reproduced (R-F1 case b)");
                    // Effective drops every MTEXT property but the value, so an MTEXT line with a
                    // style still passes this test.
                    DwgTextEdit effective = ProductParity.Effective(edit);
                    if (!effective.HasValue || effective.HasStyleOverride || effective.HasPoint10 ||
                        effective.Has71 || effective.Has72 || effective.Has73 || effective.Has74)
                        throw new DwgUnsupportedException("text " + handle.ToString("X") + " carries a field chain " + shape +
                            " and the plan line changes more than its value (or no value): not the measured case (a) (R-F1)");
                    string stored = TextLayout.Analyze(rec, rc).Value;
                    if (!FieldGuard.IsOwnEvaluation(effective.Value, chain, stored, srcFileName))
                        throw new DwgUnsupportedException("text " + handle.ToString("X") + " carries a field chain " + shape +
                            ": the planned value '" + Clip(effective.Value) + "' is neither its stored result '" + Clip(stored) +
                            "' nor its evaluation for " + srcFileName +
                            ", nor a reversal of them: not R-F1 case (a), and case (b) is not reproduced");
                    // Exempt lines are not counted in Applied.
                    exempt.Add(handle.ToString("X") + ": " + ExemptReason + " (" + shape + ")");
                }
                else
                {
                    ObjectRecord spliced = splicer.Splice(rec, ProductParity.Effective(edit), lineCtx);
                    if (TestCorruptSplice != null) spliced = TestCorruptSplice(spliced);
                    // The splicer returns the same instance when nothing changed, so no replace is
                    // made.
                    if (!ReferenceEquals(spliced, rec)) c.Objects.Replace(spliced);
                    r.Applied++;
                }
            }

            // At most five handles are listed, then "; ..." when there are more.
            if (rejected.Count > 0)
                throw new ArgumentException("plan names " + rejected.Count + " handle(s) the engine cannot edit: " +
                    string.Join("; ", rejected.Take(5)) + (rejected.Count > 5 ? "; ..." : ""));
            // Set only when every line succeeded; on a throw Fail leaves it null.
            LastExempt = exempt;
        }

        private static string Clip(string s)
        {
            if (s == null) return "";
            // Keeps long planned or stored values from swamping the error message: at most 60
            // characters plus "...".
            if (s.Length <= 60) return s;
            return s.Substring(0, 60) + "...";
        }

        // A plan line carrying a style: an existing name resolves to its STYLE record; VIT_EN is
        // created from a STYLE of the drawing under the HANDSEED handle and added to the
        // STYLE_CONTROL's entries.

        private sealed class StyleTable
        {
            /// <summary>
            /// Style names compare case-insensitively. On a duplicate, the first entry in control
            /// order wins.
            /// </summary>
            public readonly Dictionary<string, ulong> ByName = new Dictionary<string, ulong>(
                StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Control is swapped for the new record after an entry is added. Model is the record
            /// new styles are copied from.
            /// </summary>
            public ObjectRecord Control, Model;

            public static StyleTable Load(IDwgContainer c, RecCtx rc)
            {
                StyleTable t = new StyleTable();
                ObjectRecord control = null;
                // Handle 3, when it is a STYLE_CONTROL (type 52); else the first record that
                // decodes as one.
                if (c.Objects.TryGet(3UL, out ObjectRecord hc) &&
                    Frame.Open(hc, rc).Type == ObjTypes.StyleControl)
                    control = hc;
                if (control == null)
                    foreach (ulong h in c.Objects.Handles)
                    {
                        // Records that fail to decode are skipped while scanning for the control.
                        if (!c.Objects.TryGet(h, out ObjectRecord r)) continue;
                        int type;
                        try { type = Frame.Open(r, rc).Type; }
                        catch (Exception) { continue; }
                        if (type == ObjTypes.StyleControl) { control = r; break; }
                    }
                if (control == null) throw new DwgUnsupportedException("no STYLE_CONTROL object found");
                t.Control = control;
                foreach (ulong eh in StyleBuilder.ControlEntries(control, c.Version, c.TextEncoding))
                {
                    if (eh == 0 || !c.Objects.TryGet(eh, out ObjectRecord sr)) continue;
                    StyleInfo si;
                    try { si = StyleBuilder.ReadStyle(sr, c.Version, c.TextEncoding); }
                    catch (DwgUnsupportedException) { continue; }
                    if (!t.ByName.ContainsKey(si.Name)) t.ByName[si.Name] = eh;
                    // Model is the first readable STYLE, unless a "Standard" style is found later;
                    // then the last "Standard" is used.
                    if (t.Model == null || string.Equals(si.Name, "Standard", StringComparison.OrdinalIgnoreCase))
                        t.Model = sr;
                }
                return t;
            }

            public ulong Resolve(IDwgContainer c, RecCtx rc, SpliceContext ctx, string name, ApplyResult r)
            {
                // An existing name always wins, including VIT_EN when the drawing already has it.
                if (ByName.TryGetValue(name, out ulong h)) return h;
                if (!string.Equals(name, "VIT_EN", StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("the plan names style '" + name +
                        "', which the file does not have and the engine does not create");
                if (Model == null) throw new DwgUnsupportedException("no existing STYLE to model VIT_EN on");
                // HANDSEED is the next handle the drawing will give out. It must be non-zero and
                // unused, or the new record would collide with an existing one.
                ulong newHandle = c.HandSeed;
                if (newHandle == 0 || c.Objects.TryGet(newHandle, out _))
                    throw new DwgUnsupportedException("HANDSEED " + newHandle.ToString("X") +
                        " is not a free handle");
                ObjectRecord rec = StyleBuilder.BuildEnglishStyle(Model, newHandle, ctx, Control.Handle);
                ObjectRecord ctl = StyleBuilder.AddEntry(Control, newHandle, ctx);
                if (TestCorruptTables != null) { rec = TestCorruptTables(rec); ctl = TestCorruptTables(ctl); }
                // The STYLE record is added before the updated control that lists it replaces the
                // old one.
                c.Objects.Add(rec);
                c.Objects.Replace(ctl);
                Control = ctl;
                // Registered, so later lines naming VIT_EN reuse this handle instead of creating a
                // second style.
                ByName["VIT_EN"] = newHandle;
                r.AddedHandles.Add(newHandle);
                return newHandle;
            }
        }
    }

    /// <summary>The edit as it is applied: an MTEXT line keeps only its handle and value.</summary>
    internal static class ProductParity
    {
        /// <summary>
        /// Every field except Handle, IsMText, HasValue and Value is dropped for MTEXT; other kinds
        /// pass through as the same instance.
        /// </summary>
        public static DwgTextEdit Effective(DwgTextEdit e)
        {
            if (!e.IsMText) return e;
            return new DwgTextEdit
            {
                Handle = e.Handle,
                IsMText = true,
                HasValue = e.HasValue,
                Value = e.Value,
            };
        }
    }

    /// <summary>The drawing version and text encoding a record is parsed under.</summary>
    internal sealed class RecCtx
    {
        public readonly string Version;
        public readonly int V;
        public readonly Encoding Enc;

        public RecCtx(string version, Encoding enc)
        {
            Version = version;
            Enc = enc;
            // The string must be exactly "AC" plus four digits; NumberStyles.None refuses signs
            // and spaces.
            if (version == null || version.Length != 6 ||
                !version.StartsWith("AC", StringComparison.Ordinal) ||
                !int.TryParse(version.Substring(2), NumberStyles.None,
                              CultureInfo.InvariantCulture, out V))
                throw new DwgUnsupportedException("bad DWG version '" + version + "'");
            // R2000, R2004, R2007, R2010, R2013 and R2018.
            if (V != 1015 && V != 1018 && V != 1021 && V != 1024 && V != 1027 && V != 1032)
                throw new DwgUnsupportedException("splice does not support " + version);
        }
        public bool R2004Plus { get { return V >= 1018; } }
        public bool R2007Plus { get { return V >= 1021; } }
        public bool R2010Plus { get { return V >= 1024; } }
        public bool R2013Plus { get { return V >= 1027; } }
        public bool R2018Plus { get { return V >= 1032; } }
        /// <summary>
        /// Only R2000 through R2007 carry the RL main-stream size in the object.
        /// </summary>
        public bool HasRL     { get { return V >= 1015 && V <= 1021; } }
        public bool HasStrings { get { return V >= 1021; } }
    }

    /// <summary>An object record and the boundaries of its streams.</summary>
    internal sealed class Frame
    {
        public RecCtx C;
        public byte[] D = new byte[0];
        public long Total;                 // bits in D
        public int Type;
        public long OtEnd;                 // just past the type
        public long RlPos = -1;            // bit position of the RL, R2000–R2007 only
        public long HandleStart;           // handle stream
        public long FlagPos = -1;          // the single text-stream flag bit, where present
        public bool StrFlag;
        public long StrStart, StrEnd;      // the text stream's bits
        public long MainEnd;               // end of the main bit stream
        public int SizeFieldBits;          // width of the string-size field
        // The entity handle parse is recorded so a later handle append can be byte-identical:
        public bool EntHasXdic;            // the xdic handle is present
        public HandleRef EntXdic;          // its value, when present
        public static Frame Open(ObjectRecord rec, RecCtx c)
        {
            // Total counts bits, e.g. a 40-byte record gives 320.
            Frame f = new Frame { C = c, D = rec.Data, Total = rec.Data.Length * 8L };
            if (f.Total < 16) throw new DwgUnsupportedException("record too short");
            BitReader r = new BitReader(f.D, 0, null);
            f.Type = ReadObjectType(r, c);
            f.OtEnd = r.Pos;

            // Where the handle stream starts: R2000..R2007 carry the main-stream size in bits in
            // an RL here; later versions give the handle stream's size with the record.
            if (c.HasRL)
            {
                f.RlPos = r.Pos;
                // Read unsigned, so a value of 2^31 or more is not negative and fails the range
                // check instead.
                long sz = (long)(uint)r.ReadRL();
                if (sz < r.Pos || sz > f.Total)
                    throw new DwgUnsupportedException("RL size " + sz + " outside record");
                f.HandleStart = sz;
            }
            else
            {
                long hsz = rec.HandleStreamBits;
                if (hsz <= 0 || hsz > f.Total - r.Pos)
                    throw new DwgUnsupportedException("handle stream size " + hsz + " outside record");
                // The handle stream is the last hsz bits; e.g. Total 320 with hsz 48 gives
                // HandleStart 272.
                f.HandleStart = f.Total - hsz;       // the last hsz bits
            }

            if (c.HasStrings)
            {
                // R2007+: the flag is the last bit before the handle stream.
                f.FlagPos = f.HandleStart - 1;
                if (f.FlagPos < r.Pos) throw new DwgUnsupportedException("no room for the string-stream flag");
                r.Pos = f.FlagPos;
                f.StrFlag = r.ReadBit();
                if (f.StrFlag)
                {
                    // The string-stream size sits just before the flag: an RS, and when bit 15 of
                    // it is set, a second RS before that carries the high part.
                    long sizeEnd = f.FlagPos;
                    // The size field must not overlap the object type that was already read.
                    if (sizeEnd - 16 < f.OtEnd) throw new DwgUnsupportedException("string size field outside record");
                    r.Pos = sizeEnd - 16;
                    long w0 = r.ReadRS();
                    long size = w0;
                    long szStart = sizeEnd - 16;
                    f.SizeFieldBits = 16;
                    if ((w0 & 0x8000) != 0)
                    {
                        long hi = sizeEnd - 32;
                        if (hi < f.OtEnd) throw new DwgUnsupportedException("string hi-size field outside record");
                        r.Pos = hi;
                        long w1 = r.ReadRS();
                        // 15 low bits from the word nearest the flag, high bits from the one
                        // before it; e.g. w0 0x8005 and w1 2 give 5 + 2<<15 = 65541 bits.
                        size = (w0 & 0x7FFF) + (w1 << 15);
                        szStart = hi;
                        f.SizeFieldBits = 32;
                    }
                    f.StrEnd = szStart;
                    // The string stream ends where its size field starts and runs back size bits
                    // from there.
                    f.StrStart = szStart - size;
                    if (f.StrStart < f.OtEnd) throw new DwgUnsupportedException("string stream starts before the object data");
                    f.MainEnd = f.StrStart;
                }
                else
                {
                    // With no string stream, the main stream ends at the flag bit.
                    f.StrStart = f.StrEnd = f.FlagPos;
                    f.MainEnd = f.FlagPos;
                }
            }
            else
            {
                // Before R2007 there is no string stream: the main stream ends at the handle stream.
                f.MainEnd = f.HandleStart;
            }
            return f;
        }

        // True when there is a tail after handleEnd and it holds only zero bits.
        public bool PadIsZeros(long handleEnd)
        {
            // A record that ends exactly at handleEnd has no pad, so the answer is false.
            if (handleEnd >= Total) return false;
            BitReader r = new BitReader(D, handleEnd, Total);
            while (r.Pos < Total) if (r.ReadBit()) return false;
            return true;
        }

        // R2010+ prefixes the type with two bits: 0 = a byte, 1 = 0x1F0 + a byte, otherwise an
        // RS. Earlier versions store a BS.
        private static int ReadObjectType(BitReader r, RecCtx c)
        {
            if (!c.R2010Plus)
                return r.ReadBS() & 0xFFFF;
            switch (r.Read2Bits())
            {
                case 0:
                    return r.ReadByte();
                case 1:
                    // e.g. code 1 followed by the byte 0x02 gives type 0x1F2.
                    return 0x1F0 + r.ReadByte();
                default:
                    return r.ReadRS();
            }
        }


        // A BS length, then UTF-16 LE code units (R2007+) or bytes in the drawing's code page;
        // cut at the first NUL. Returns the string and its exact bit span.
        public string ReadTv(BitReader r, out BitSpan span)
        {
            long start = r.Pos;
            int n = r.ReadBS();
            if (n < 0) throw new DwgUnsupportedException("negative TV length");
            string s;
            if (C.R2007Plus)
            {
                // n counts UTF-16 code units, so the byte count is 2n.
                byte[] bytes = r.ReadBytes(n * 2);     // Unicode length is 2 × BS code units
                s = System.Text.Encoding.Unicode.GetString(bytes);
            }
            else
            {
                byte[] bytes = r.ReadBytes(n);
                s = C.Enc.GetString(bytes);
            }
            // The span covers the stored bytes, including any after a NUL, so a rewrite can
            // replace the whole field.
            span = new BitSpan(start, r.Pos);
            int z = s.IndexOf('\0');
            return z < 0 ? s : s.Substring(0, z);
        }

        // ---------------------------------------------------------------- entity

        // Returns the entity handle; m reads the main stream, h the handle stream.
        public ulong ParseEntityCommon(BitReader m, BitReader h)
        {
            ulong own = m.ReadHandle().Value;

            // EED
            for (int size = m.ReadBS(); size != 0; size = m.ReadBS())
            {
                // Each EED block is led by an application handle, then size bytes of data.
                m.ReadHandle();
                if (size < 0) throw new DwgUnsupportedException("negative EED size");
                SkipBits(m, (long)size * 8);
            }

            // Graphics
            if (m.ReadBit())
            {
                // The graphics size is a BLL from R2010 and an RL before it, in bytes; it is
                // converted to bits for the skip.
                long gsz = C.R2010Plus ? m.ReadBLL() : (uint)m.ReadRL();
                SkipBits(m, gsz * 8);
            }

            // Entity mode
            int mode = m.Read2Bits();
            if (mode == 3) throw new DwgUnsupportedException("entity mode 3");
            // Mode 0 means the owner handle is stored explicitly.
            if (mode == 0) h.ReadHandle();

            int reactors = m.ReadBL();
            // Capped at 100000, so a corrupt count fails at once instead of looping through the
            // handle stream.
            if (reactors < 0 || reactors > 100000) throw new DwgUnsupportedException("reactor count " + reactors);
            for (int i = 0; i < reactors; i++) h.ReadHandle();

            bool xdicMissing = false;
            if (C.R2004Plus) xdicMissing = m.ReadBit();
            // Before R2004 there is no flag bit, so an xdic handle is always read.
            EntHasXdic = !xdicMissing;
            if (!xdicMissing) EntXdic = h.ReadHandle();

            if (C.R2013Plus) m.ReadBit(); // has AcDsPrototype (R2013+)

            // Below R2004 a flag bit follows; when it is clear, two handles follow.
            if (!C.R2004Plus && !m.ReadBit()) { h.ReadHandle(); h.ReadHandle(); }

            bool hasColorHandle = false;
            int plot = 0; int lt = 0;
            if (C.R2004Plus)
            {
                int col = m.ReadBS() & 0xFFFF;
                // Colour flags sit in the high byte; 0x4000 means a linked colour handle, 0x8000
                // an RGB BL and 0x2000 a transparency BL.
                if (col != 0)
                {
                    int cf = col & 0xFF00;
                    if ((cf & 0x4000) != 0) hasColorHandle = true;
                    else if ((cf & 0x8000) != 0) m.ReadBL();
                    if ((cf & 0x2000) != 0) m.ReadBL();
                }
            }
            else
            {
                m.ReadBS();                                  // R2000 color
            }
            // The colour handle is read before the layer handle, matching the order of the handle
            // stream.
            if (hasColorHandle) h.ReadHandle();
            m.ReadBD();                                      // linetype scale
            h.ReadHandle();                                  // layer
            lt = m.Read2Bits();
            plot = m.Read2Bits();
            int mat = 0;
            if (C.R2007Plus) { mat = m.Read2Bits(); m.ReadByte(); }   // material, shadow flags
            bool hs = false, hp = false, hm = false;
            if (C.R2010Plus) { hs = m.ReadBit(); hp = m.ReadBit(); hm = m.ReadBit(); }
            m.ReadBS();                                      // invisibility
            m.ReadByte();                                    // line weight
            // A value of 3 marks a handle held in the handle stream, for linetype, material and
            // plot style alike.
            if (lt == 3) h.ReadHandle();                     // linetype
            if (plot == 3 && mat == 3) throw new DwgUnsupportedException(
                "plotstyle and material handles both present: order not established");
            if (mat == 3) h.ReadHandle();                    // material
            if (plot == 3) h.ReadHandle();                   // plotstyle
            if (hs) h.ReadHandle();
            if (hp) h.ReadHandle();
            if (hm) h.ReadHandle();
            return own;
        }

        // -------------------------------------------------------- object

        public sealed class ObjCommon
        {
            public ulong Own;
            public bool HasEed;
            public HandleRef Owner;
            public int Reactors;
            public bool XdicMissing;
            public bool HasXdicHandle;
            public HandleRef Xdic;
        }

        public ObjCommon ParseObjectCommon(BitReader m, BitReader h)
        {
            ObjCommon o = new ObjCommon { Own = m.ReadHandle().Value };
            // EED
            for (int size = m.ReadBS(); size != 0; size = m.ReadBS())
            {
                o.HasEed = true;
                m.ReadHandle();
                if (size < 0) throw new DwgUnsupportedException("negative EED size");
                SkipBits(m, (long)size * 8);
            }
            o.Owner = h.ReadHandle();
            int reactors = m.ReadBL();
            if (reactors < 0 || reactors > 100000) throw new DwgUnsupportedException("reactor count " + reactors);
            o.Reactors = reactors;
            for (int i = 0; i < reactors; i++) h.ReadHandle();
            if (C.R2004Plus) o.XdicMissing = m.ReadBit();
            if (!o.XdicMissing) { o.Xdic = h.ReadHandle(); o.HasXdicHandle = true; }
            if (C.R2013Plus) m.ReadBit();
            return o;
        }

        private static void SkipBits(BitReader r, long n)
        {
            // Bounded by the reader's Limit, so a bad EED or graphics size cannot move past the
            // stream.
            if (n < 0 || r.Pos + n > r.Limit) throw new DwgUnsupportedException("skip beyond the stream");
            r.Pos += n;
        }
    }
}
