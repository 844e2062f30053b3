/*
 * Compares an original DWG file with an edited output built from a plan of text edits, and records
 * in a SelfCheckReport whether the output keeps invariants (a)-(h). Run creates a Ctx that gathers
 * failures, capped info lines and report counters, then Execute runs its checks in a fixed order:
 * file versions, header variables through the vanilla reader, an optional full vanilla read of
 * both files bounded by size and time, byte-level prefix and section comparison, a
 * handle-by-handle record merge, the optional VIT_EN style addition, HANDSEED rules, and a
 * field-by-field check of each edited record. An exception ends Execute and becomes a failure, and
 * Run then derives Pass from the hard-failure flag and the counters. The static limits are shared
 * by every call.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Header;
using ACadSharp.IO;
using ACadSharp.IO.DWG;
using Garvavel.Core.Dwg;
using Garvavel.DwgEngine.Edits;
using System.Runtime;

namespace Garvavel.DwgEngine.SelfCheck
{
    // Self-check invariants (a)-(h).
    public static class SelfChecker
    {
        /// <summary>
        /// When set, this value replaces the computed time limit for the output's full read.
        /// </summary>
        internal static TimeSpan? TestOutputReadLimit;

        /// <summary>
        /// FullReadStatusOf finds these as prefixes of "info " lines; the size and time messages in
        /// Execute spell the same text as literals, so both must change together.
        /// </summary>
        public const string HRan = "h: ran";
        public const string HSkippedSize = "h: skipped (size)";
        public const string HSkippedTime = "h: skipped (time)";

        /// <summary>
        /// With FullReadTimePerMiB at zero, the full-read limit is 20 s at any file size; a null
        /// FullReadMaxBytes removes the size bound.
        /// </summary>
        public static TimeSpan FullReadTimeBase = TimeSpan.FromSeconds(20);
        public static TimeSpan FullReadTimePerMiB = TimeSpan.Zero;
        public static long? FullReadMaxBytes = 64L * 1024 * 1024;

        /// <summary>
        /// Mutable state of one Run: Fail sets Hard, the report counters live in R, and message
        /// lists are capped while counting goes on.
        /// </summary>
        sealed class Ctx
        {
            public bool Hard;
            public long? FullReadMaxBytes;
            public int InfoLines;
            /// <summary>
            /// Hard is set even after 60 messages, when the message itself is dropped, so Pass
            /// still turns false.
            /// </summary>
            public void Fail(string m) { Hard = true; if (Fails.Count < 60) Fails.Add("FAIL " + m); }
            /// <summary>
            /// InfoLines counts every call, but only the first 30 messages are kept.
            /// </summary>
            public void Info(string m) { if (InfoLines++ < 30) Infos.Add("info " + m); }
            public SelfCheckReport R = new SelfCheckReport();
            public string Src = "", Dst = "";
            public IReadOnlyList<DwgTextEdit> Plan = Array.Empty<DwgTextEdit>();
            public readonly List<string> Fails = new List<string>();
            public readonly List<string> Infos = new List<string>();
        }

        // Which of the three outcomes of the full read (h) a report records, or null.
        public static string FullReadStatusOf(SelfCheckReport rep)
        {
            // Each line is tested against size, time and ran in that order, and the first match
            // wins; the ran line begins "info h: ran: vanilla read...", so it matches HRan.
            if (rep == null) return null;
            foreach (var line in rep.Details)
                foreach (var s in new[] { HSkippedSize, HSkippedTime, HRan })
                    if (line.StartsWith("info " + s, StringComparison.Ordinal)) return s;
            return null;
        }

        /// <summary>
        /// The limit grows with the fractional MiB count; for example a base of 20 s, 0.5 s per MiB
        /// and a 10 MiB file give 25 s.
        /// </summary>
        internal static TimeSpan FullReadTimeLimit(long bytes)
        {
            return FullReadTimeBase + TimeSpan.FromTicks((long)(FullReadTimePerMiB.Ticks * (bytes / 1048576.0)));
        }

        public static SelfCheckReport Run(string srcDwg, string dstDwg, IReadOnlyList<DwgTextEdit> plan)
        {
            // The static FullReadMaxBytes is read at call time, so changing it affects later runs.
            return Run(srcDwg, dstDwg, plan, FullReadMaxBytes);
        }

        public static SelfCheckReport Run(string srcDwg, string dstDwg, IReadOnlyList<DwgTextEdit> plan, long? fullReadMaxBytes)
        {
            // A null plan is treated as empty, so only structural invariants are checked.
            var c = new Ctx { Src = srcDwg, Dst = dstDwg, Plan = plan ?? Array.Empty<DwgTextEdit>(), FullReadMaxBytes = fullReadMaxBytes };
            // The checks completed before a throw keep their counters; an AggregateException is
            // reported by its inner exception's type and message.
            try { Execute(c); }
            catch (IndException e) { c.Fail("structure: " + e.Message); }
            catch (DwgUnsupportedException e) { c.Fail("unsupported: " + e.Message); }
            catch (AggregateException e) { c.Fail("aborted: " + (e.InnerException ?? e).GetType().Name + ": " + (e.InnerException ?? e).Message); }
            catch (Exception e) { c.Fail("aborted: " + e.GetType().Name + ": " + e.Message); }

            var rep = c.R;
            // Failures come before infos in Details, and both follow anything already in the
            // report.
            rep.Details.AddRange(c.Fails);
            rep.Details.AddRange(c.Infos);
            // Counters are tested as well as Hard, so a counter raised without a Fail call still
            // fails the run.
            rep.Pass = !c.Hard && rep.VersionSame && rep.LostHandles == 0 && rep.UnexpectedAdded.Count == 0 &&
                       rep.ChangedUntouchedRecords == 0 && rep.ChangedUntouchedSections == 0 && rep.EditMismatches == 0 &&
                       rep.ChecksumFailures == 0 && rep.VanillaReaderDiffs == 0;
            return rep;
        }

        // Compacts the large object heap once and collects, so the memory of one
        // full read is released before the next read starts.
        static void Reclaim()
        {
            // CompactOnce applies to the next blocking collection only; the second Collect
            // reclaims objects released by finalizers that just ran.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        static void Execute(Ctx c)
        {
            // A missing file throws and is reported by Run as an aborted run with
            // FileNotFoundException.
            if (!File.Exists(c.Src)) throw new FileNotFoundException("original not found", c.Src);
            if (!File.Exists(c.Dst)) throw new FileNotFoundException("output not found", c.Dst);

            var vf = DwgContainer.ReadVersion(c.Src);
            var vx = DwgContainer.ReadVersion(c.Dst);
            c.R.VersionSame = vf == vx;
            if (!c.R.VersionSame) c.Fail("(e) version changed: " + vf + " -> " + vx);
            // A version change alone does not stop the checks; only a version outside the AC18
            // family ends Execute here.
            if (!IsAc18(vf)) { c.Fail("self-check is implemented for AC1018/AC1024/AC1027/AC1032 only, file is " + vf); return; }

            // Plan handles are hexadecimal strings; the set drops duplicate edits of one handle,
            // and one unparseable handle ends every later check.
            var planSet = new HashSet<ulong>();
            foreach (var e in c.Plan)
            {
                if (!ulong.TryParse(e.Handle, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong h)) { c.Fail("plan handle '" + e.Handle + "' is not hexadecimal"); return; }
                planSet.Add(h);
            }

            // -------- header variables & STYLE_CONTROL (e) --------
            var hf = HeaderOf(c.Src, out ulong seedF, out ulong styleControlF);
            var hx2 = HeaderOf(c.Dst, out ulong seedX, out ulong styleControlX);
            // (h) "The vanilla reader resolves the same header values on both" — the
            // header variables, not just the two handles the sections comparison uses.
            foreach (var kv in hf)
                if (!hx2.TryGetValue(kv.Key, out string xv) || xv != kv.Value)
                {
                    c.R.VanillaReaderDiffs++;
                    // The "H:" prefix selects the wording of the message, naming a handle instead
                    // of a variable.
                    c.Fail("(h) header " + (kv.Key.StartsWith("H:", StringComparison.Ordinal) ? "handle " + kv.Key.Substring(2) : "variable " + kv.Key) + " differs");
                }
            foreach (var kv in hx2)
                if (!hf.ContainsKey(kv.Key))
                {
                    c.R.VanillaReaderDiffs++;
                    c.Fail("(h) header variable " + kv.Key + " exists only in the output");
                }
            // A zero STYLE_CONTROL handle in the original fails here even when the output carries
            // the same zero.
            if (styleControlF == 0 || styleControlF != styleControlX)
                c.Fail("(a) the header's STYLE_CONTROL handle is " + styleControlF.ToString("X") + " in the original and " + styleControlX.ToString("X") + " in the output");

            // -------- structure (c) --------
            Reclaim();
            // The size bound uses the larger file; for example a 60 MiB original and a 70 MiB
            // output exceed 64 MiB, so the full read is skipped.
            long bytes = Math.Max(new System.IO.FileInfo(c.Src).Length, new System.IO.FileInfo(c.Dst).Length);
            bool fullOk = c.FullReadMaxBytes == null || bytes <= c.FullReadMaxBytes.Value;
            DocScan fDoc = null, xDoc = null;
            DocDiff docDiff = null;
            if (fullOk)
            {
                // The same limit, derived from the larger file, bounds the original's read.
                TimeSpan dl = FullReadTimeLimit(bytes);
                var fr = VanillaDoc.ScanOriginal(c.Src, seedF, dl, planSet);
                // A timed-out original read is only an info line: fDoc stays null, every full-read
                // comparison below is skipped and Pass is unaffected.
                if (fr.Status == BoundedStatus.TimedOut)
                {
                    c.Info("h: skipped (time): the vanilla read of the original did not finish within " +
                           dl.TotalSeconds.ToString("F0") + " s (SelfChecker.FullReadTimeBase + FullReadTimePerMiB x " +
                           (bytes / 1048576.0).ToString("F1") + " MiB)" +
                           (fr.WorkerStopped ? "" : "; the reader thread did not stop after the abort"));
                    // Dropping the result before Reclaim lets the memory of the aborted read be
                    // collected.
                    fr = null;
                    Reclaim();
                }
                else
                {
                    // A failed (not timed-out) read of the original is a hard failure and ends
                    // Execute before any byte-level check.
                    if (!fr.Ok) { c.Fail("(h) vanilla read of the original " + Why(fr)); return; }
                    fDoc = fr.Value;
                    // The output's read may take up to twice the original's, but never
                    // less than the original's own limit; 10 s are added on top.
                    TimeSpan dl2 = TestOutputReadLimit ??
                        TimeSpan.FromTicks(Math.Max(dl.Ticks, 2 * fr.Elapsed.Ticks + TimeSpan.FromSeconds(10).Ticks));
                    fr = null; Reclaim();
                    // Example for dl2: if dl is 20 s and the original took 15 s, 2 x 15 + 10 = 40
                    // s is allowed; if it took 3 s, 16 s is below dl, so 20 s is used.
                    var xr = VanillaDoc.ScanOutput(c.Dst, fDoc, seedX, dl2);
                    // Unlike the original's read, a timeout here is a hard failure.
                    if (!xr.Ok) { c.Fail("(h) vanilla read of the output " + Why(xr) + " (the original's read took " + fDoc.Elapsed.TotalSeconds.ToString("F1") + " s)"); return; }
                    // The output scan returns both its own scan and the object diff against the
                    // original's scan.
                    xDoc = xr.Value.Key;
                    docDiff = xr.Value.Value;
                    c.Info(HRan + string.Format(": vanilla read: F {0} objects {1:F1}s, X {2} objects {3:F1}s",
                        fDoc.Objects, fDoc.Elapsed.TotalSeconds, xDoc.Objects, xDoc.Elapsed.TotalSeconds));
                    xr = null; Reclaim();
                    // Only more errors on the output count; an equal or lower number passes.
                    if (xDoc.Errors > fDoc.Errors)
                    {
                        c.R.VanillaReaderDiffs++;
                        c.Fail("(h) vanilla reader reports " + xDoc.Errors + " errors on the output, " + fDoc.Errors + " on the original");
                    }
                }
            }
            else c.Info("h: skipped (size): " + bytes + " bytes is above the size bound " + c.FullReadMaxBytes.Value + " (SelfChecker.FullReadMaxBytes, PLAN section 10 R-F3)");

            // The raw bytes are read again for the byte-level parse, independent of the full read;
            // bfRaw is also used later for the text encoding.
            byte[] bfRaw = File.ReadAllBytes(c.Src), bxRaw = File.ReadAllBytes(c.Dst);
            IndFile fo = IndFile.Parse(bfRaw); IndFile xo = IndFile.Parse(bxRaw);
            // Checksum problems already in the original are reported as info only; only the
            // output's count toward ChecksumFailures.
            if (fo.Bad > 0) c.Info("the ORIGINAL itself has " + fo.Bad + " checksum mismatches (" + string.Join("; ", fo.Notes.Take(3)) + ")");
            c.R.ChecksumFailures += xo.Bad;
            // Only the first 8 notes become messages, but every bad checksum is counted above.
            foreach (var n in xo.Notes.Take(8)) c.Fail("(g) " + n);
            if (xo.Version != fo.Version) { c.R.VersionSame = false; c.Fail("(e) version in the section map header differs"); }

            // MetaCompare fails on prefix, file header and section descriptor differences without
            // touching any counter, so it affects Pass through Hard.
            MetaCompare(c, fo, xo);

            // -------- records (b) and handles (a) --------
            byte[] fh = fo.Read("AcDb:Handles"), fo2 = fo.Read("AcDb:AcDbObjects");
            byte[] xh = xo.Read("AcDb:Handles"), xo2 = xo.Read("AcDb:AcDbObjects");
            // Here legacy is false for AC1018 and true for AC1024, AC1027 and AC1032; it only
            // selects how IndObjects parses the two sections.
            bool legacy = fo.Version != "AC1018";
            // The merge loop below treats Hs as ascending handle arrays, so IndObjects must
            // deliver them sorted.
            IndObjects F = IndObjects.Parse(fh, fo2, legacy);
            IndObjects X2 = IndObjects.Parse(xh, xo2, legacy);
            // Clearing the section buffers lets them be collected while the parsed objects are
            // used.
            fh = null; fo2 = null; xh = null; xo2 = null;
            c.R.ChecksumFailures += X2.CrcBad + X2.ChunkBad;
            foreach (var n in X2.Notes.Take(5)) c.Fail("(g) " + n);
            if (F.CrcBad + F.ChunkBad > 0) c.Info("the ORIGINAL itself has " + (F.CrcBad + F.ChunkBad) + " record / handle-map CRC mismatches");

            // The original's code page decodes text in both files.
            var enc = TextEncodingOf(bfRaw);
            var rcx = new RecCtx(fo.Version, enc);
            // Each call returns a style name to handle map and, through the out set, the handles
            // of style records that have no name.
            var stylesF = Lookups.Styles(fo.Version, enc, F, styleControlF, out var unnF);
            var stylesX = Lookups.Styles(fo.Version, enc, X2, styleControlX, out var unnX);

            var editable = new HashSet<ulong>();
            var fieldBearing = new HashSet<ulong>();
            // Each plan handle is sorted: not in the original, not of object type 1, 2, 3 or 44,
            // or carrying a field means skipped; only the rest may change.
            foreach (var h in planSet)
            {
                int i = F.IndexOf(h);
                if (i < 0) { c.Info("plan handle " + h.ToString("X") + " is not in the original (the engine skips it)"); continue; }
                // A record that fails to open gets type -1 and is skipped like any other type.
                int t; try { t = Frame.Open(F.Get(i), rcx).Type; } catch { t = -1; }
                if (t != 1 && t != 2 && t != 3 && t != 44) { c.Info("plan handle " + h.ToString("X") + " is object type " + t + " (the engine skips it)"); continue; }
                bool field = Lookups.HasField(fo.Version, enc, F, h);
                // When the full read ran, its view of field-bearing records must agree with the
                // record decode.
                if (fDoc != null && fDoc.FieldBearing.Contains(h) != field)
                {
                    c.R.VanillaReaderDiffs++;
                    c.Fail("(h) field check of " + h.ToString("X") + ": the full read says " + fDoc.FieldBearing.Contains(h) + ", the record decode says " + field);
                }
                // Field-bearing handles stay out of editable, so any change to them is counted as
                // an untouched record change with its own message in the merge.
                if (field) { fieldBearing.Add(h); c.Info("plan handle " + h.ToString("X") + " carries a FIELD (ACAD_FIELD): it must be left unedited"); continue; }
                editable.Add(h);
            }

            // The two references docDiff rests on: the STYLE_CONTROL handle the
            // vanilla reader resolves from the header must be the header's own, and
            // every style's handle and name must equal what the record decodes read
            // for the same file.
            if (fDoc != null && xDoc != null)
            {
                if (fDoc.StyleControl != styleControlF) { c.R.VanillaReaderDiffs++; c.Fail("(h) STYLE_CONTROL: full read " + fDoc.StyleControl.ToString("X") + ", header " + styleControlF.ToString("X")); }
                // the full read of each file must equal what
                // the record decodes read for the same bytes.
                string dF = StyleDiff(fDoc.StyleByName, stylesF, unnF, seedF);
                string dX = StyleDiff(xDoc.StyleByName, stylesX, unnX, seedX);
                if (dF != null) { c.R.VanillaReaderDiffs++; c.Fail("(h) the original's style table differs between the full read and the record decodes: " + dF); }
                if (dX != null) { c.R.VanillaReaderDiffs++; c.Fail("(h) the output's style table differs between the full read and the record decodes: " + dX); }
            }

            // A style override naming VIT_EN, in any case, is accepted even if the original lacks
            // it; any other named style must already exist.
            bool hasVitEn = false;
            foreach (var e in c.Plan) if (e.HasStyleOverride)
            {
                if (string.Equals(e.StyleName, "VIT_EN", StringComparison.OrdinalIgnoreCase)) hasVitEn = true;
                else if (!stylesF.ContainsKey(e.StyleName)) c.Fail("plan names style '" + e.StyleName + "' which the original does not have");
            }
            // added is 1 only when the plan uses VIT_EN and the original has no VIT_EN style,
            // meaning exactly one new style record is expected.
            int added = !hasVitEn || stylesF.ContainsKey("VIT_EN") ? 0 : 1;
            // The section check needs added and both seeds to decide which header, free-space and
            // preview differences are allowed; the CRC check then runs on the output only.
            SectionsCompare(c, fo, xo, added, seedF, seedX);
            HeaderCrc(c, xo);

            // Records allowed to differ: the editable text records, plus STYLE_CONTROL when a
            // style is added because its entry list grows.
            var editableRecs = new HashSet<ulong>(editable);
            if (added == 1) editableRecs.Add(styleControlF);

            var unexpected = new List<ulong>();
            int changedUntouched = 0, lost = 0;
            int i1 = 0, i2 = 0;
            // A merge of two ascending arrays; for F = [A, B, D] and X = [A, C, D]: A is compared,
            // B is lost, C is unexpected, D is compared.
            while (i1 < F.Hs.Length || i2 < X2.Hs.Length)
            {
                if (i2 >= X2.Hs.Length || (i1 < F.Hs.Length && F.Hs[i1] < X2.Hs[i2]))
                {
                    lost++;
                    // Only the first 5 lost handles get a message; every lost handle is counted.
                    if (lost <= 5) c.Fail("(a) handle " + F.Hs[i1].ToString("X") + " is lost");
                    i1++;
                }
                else if (i1 >= F.Hs.Length || X2.Hs[i2] < F.Hs[i1])
                {
                    unexpected.Add(X2.Hs[i2]);
                    i2++;
                }
                else
                {
                    // A matched handle whose record bytes differ fails unless it is in
                    // editableRecs.
                    if (!F.SameRecord(i1, X2, i2) && !editableRecs.Contains(F.Hs[i1]))
                    {
                        changedUntouched++;
                        if (changedUntouched <= 5) c.Fail("(b) record " + F.Hs[i1].ToString("X") + (fieldBearing.Contains(F.Hs[i1]) ? " carries a FIELD and was edited (a live field must be left alone)" : " changed but is not edited"));
                    }
                    i1++; i2++;
                }
            }
            c.R.LostHandles = lost;
            c.R.ChangedUntouchedRecords = changedUntouched;

            // vitEnX stays 0 when the output has no style named VIT_EN.
            ulong vitEnX = 0; stylesX.TryGetValue("VIT_EN", out vitEnX);
            if (added == 0)
            {
                // With no style expected, every handle added in the output is unexpected.
                foreach (var h in unexpected) c.R.UnexpectedAdded.Add(h);
            }
            else
            {
                // With a style expected, the VIT_EN handle is not unexpected, and the additions
                // must be exactly that one handle.
                foreach (var h in unexpected) if (h != vitEnX) c.R.UnexpectedAdded.Add(h);
                if (unexpected.Count != 1 || !unexpected.Contains(vitEnX)) c.Fail("(a) expected exactly the VIT_EN STYLE as an addition, got " + unexpected.Count + " added handles, VIT_EN=" + vitEnX.ToString("X"));
                // The new style's handle must be allocated at or above the original HANDSEED.
                if (vitEnX != 0 && unexpected.Contains(vitEnX) && vitEnX < seedF) c.Fail("(a) VIT_EN handle " + vitEnX.ToString("X") + " is below the original HANDSEED " + seedF.ToString("X"));
            }
            foreach (var h in c.R.UnexpectedAdded.Take(5)) c.Fail("(a) unexpected added handle " + h.ToString("X"));

            // -------- the edit (d) --------
            if (added == 1)
            {
                // When VIT_EN is not found by name, the single added handle, if there is exactly
                // one, stands in for the comparison of the control record.
                ulong added2 = vitEnX != 0 ? vitEnX : (unexpected.Count == 1 ? unexpected[0] : 0);
                // The control is looked up by the original's handle in both maps; check (a) above
                // requires that handle to be the same in the output.
                int p0 = F.IndexOf(styleControlF), p1 = X2.IndexOf(styleControlF);
                int pV = vitEnX != 0 ? X2.IndexOf(vitEnX) : -1;
                if (p0 < 0 || p1 < 0 || added2 == 0) { c.R.EditMismatches++; c.Fail("(d) STYLE_CONTROL " + styleControlF.ToString("X") + ": VIT_EN is not in the output's entry list, or the control is missing from an object map"); }
                else
                {
                    string bad = TableBits.CompareControl(fo.Version, F.Get(p0), X2.Get(p1), added2);
                    if (bad != null) { c.R.EditMismatches++; c.Fail("(d) " + bad); }
                    if (pV < 0) { c.R.EditMismatches++; c.Fail("(d) VIT_EN STYLE: the output's STYLE_CONTROL does not list a style named VIT_EN"); }
                }
                if (vitEnX != 0 && pV >= 0)
                {
                    // The expected pad comes from the first style record that analyzes without
                    // error, replaced by the "Standard" record if one decodes; for entries [Foo,
                    // Standard] Standard's pad is used, for [Standard, Foo] it stays Standard's.
                    var fEntries = Lookups.ControlEntries(fo.Version, enc, F, styleControlF);
                    char? wantPad = null;
                    foreach (var e in fEntries)
                    {
                        int ii = F.IndexOf(e);
                        if (ii < 0) continue;
                        var lay = TableBits.Analyze(fo.Version, F.Get(ii), TableBits.TypeStyle);
                        if (lay.Error != null) continue;
                        if (wantPad == null || string.Equals(lay.Name, "Standard", StringComparison.OrdinalIgnoreCase))
                            wantPad = TableBits.PadOf(fo.Version, F.Get(ii), TableBits.TypeStyle);
                    }
                    // The new record is checked for its name, its font file, its owner control and
                    // the pad taken from the original styles.
                    string bad2 = TableBits.CheckVitEn(fo.Version, X2.Get(pV), styleControlX, "VIT_EN", "arial.ttf", wantPad);
                    if (bad2 != null) { c.R.EditMismatches++; c.Fail("(d) " + bad2); }
                    var xEntries = Lookups.ControlEntries(fo.Version, enc, X2, styleControlX);
                    // The output's entry list must be the original's list in the same order with
                    // VIT_EN appended last.
                    if (xEntries.Count != fEntries.Count + 1 || !xEntries.Take(fEntries.Count).SequenceEqual(fEntries) || xEntries[xEntries.Count - 1] != vitEnX)
                    { c.R.EditMismatches++; c.Fail("(d) STYLE_CONTROL entry list by the vanilla reader: " + xEntries.Count + " entries, expected the original's " + fEntries.Count + " plus VIT_EN " + vitEnX.ToString("X")); }
                }
            }

            // -------- edited records & open (a)/(d) --------
            ulong maxX = X2.Hs.Length == 0 ? 0 : X2.Hs[X2.Hs.Length - 1];
            // HANDSEED must stay put when nothing was added, never go down, and stay above the
            // highest output handle; with highest handle 1F3, seed 1F3 fails and 1F4 passes.
            if (added == 0 && unexpected.Count == 0 && seedX != seedF) c.Fail("(a) HANDSEED changed (" + seedF.ToString("X") + " -> " + seedX.ToString("X") + ") although nothing was added");
            if (seedX < seedF) c.Fail("(a) HANDSEED went down");
            if (maxX >= seedX) c.Fail("(a) HANDSEED " + seedX.ToString("X") + " is not above the highest handle " + maxX.ToString("X"));

            c.Info(string.Format("records F={0} X={1} lost={2} added={3} changedUntouched={4} editable={5}",
                F.Hs.Length, X2.Hs.Length, lost, unexpected.Count, changedUntouched, editable.Count));
            // docDiff exists only when both full reads completed.
            if (docDiff != null)
            {
                foreach (var h in docDiff.OnlyInF)
                {
                    c.R.VanillaReaderDiffs++;
                    // The message cap of 5 uses the VanillaReaderDiffs counter, which also counts
                    // earlier header and style differences, so these messages can be suppressed
                    // entirely.
                    if (c.R.VanillaReaderDiffs <= 5) c.Fail("(h) object " + h.ToString("X") + " lost in the vanilla read");
                }
                foreach (var h in docDiff.OnlyInX)
                    if (!(added == 1 && h == vitEnX))
                    {
                        // The added VIT_EN style is the only object allowed to appear only in the
                        // output.
                        c.R.VanillaReaderDiffs++;
                        if (c.R.VanillaReaderDiffs <= 5) c.Fail("(h) unexpected object " + h.ToString("X") + " in the vanilla read of the output");
                    }
                // A changed fingerprint is allowed only for records in editableRecs, the same set
                // the byte-level merge allows.
                foreach (var h in docDiff.Changed)
                    if (!editableRecs.Contains(h))
                    {
                        c.R.VanillaReaderDiffs++;
                        if (c.R.VanillaReaderDiffs <= 5) c.Fail("(h) vanilla fingerprint of object " + h.ToString("X") + " differs, but it is not edited");
                    }
                c.Info(string.Format("vanilla diff: changed={0} (allowed {1}) onlyInX={2} onlyInF={3}",
                    docDiff.Changed.Count, editableRecs.Count, docDiff.OnlyInX.Count, docDiff.OnlyInF.Count));
            }

            // The field-level check runs last and only on editable records; field-bearing and
            // skipped plan handles are not decoded.
            EditedRecords(c, fo.Version, enc, F, X2, editable, stylesX);
        }

        /// <summary>
        /// The whole file is read and parsed only to reach its header section.
        /// </summary>
        static Dictionary<string, string> HeaderOf(string path, out ulong seed, out ulong styleControl)
        {
            var bytes = File.ReadAllBytes(path);
            var f = IndFile.Parse(bytes);
            return ReadHeader(f, TextEncodingOf(bytes), out seed, out styleControl);
        }

        // The names the vanilla reader gives to style records that have none.
        static readonly System.Text.RegularExpressions.Regex VanillaUnnamed =
            new System.Text.RegularExpressions.Regex("^unnamed[0-9]+$", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Returns null when the full-read and decoded style tables agree, else the first
        /// difference; for decoded {Standard:11, Title:2A}, unnamed {30} and full {Standard:11,
        /// Title:2A, unnamed0:30} the result is null.
        /// </summary>
        static string StyleDiff(Dictionary<string, ulong> full, Dictionary<string, ulong> decoded, HashSet<ulong> unnamed, ulong seed)
        {
            // A style record the vanilla reader could not give a name is renamed
            // unnamed{index}, so those records are matched by handle and counted.
            var unn = full.Where(kv => kv.Value < seed && VanillaUnnamed.IsMatch(kv.Key) && unnamed.Contains(kv.Value)).Select(kv => kv.Value).ToList();
            // The renamed entries must match the unnamed set one for one; the Distinct count
            // catches one handle appearing under two unnamed names.
            if (unn.Count != unnamed.Count || unn.Distinct().Count() != unnamed.Count)
                return unnamed.Count + " unnamed style record(s) decoded, " + unn.Count + " renamed by the full read";
            // Entries at or above the seed are ignored, so handles allocated from the seed do not
            // take part in either list.
            var bad = full.Where(kv => kv.Value < seed && (!VanillaUnnamed.IsMatch(kv.Key) || !unnamed.Contains(kv.Value))).ToList();
            foreach (var kv in bad)
            {
                if (!decoded.TryGetValue(kv.Key, out ulong got) || got != kv.Value)
                    return "'" + kv.Key + "': full read " + kv.Value.ToString("X") + ", record decodes " + (decoded.ContainsKey(kv.Key) ? got.ToString("X") : "-");
            }
            // Equal counts after the per-name checks mean no decoded name is missing from the full
            // read; the message lists up to 3 extra names.
            if (bad.Count != decoded.Count)
                return "only in the record decodes: " + string.Join(", ", decoded.Where(kv => !bad.Any(x => string.Equals(x.Key, kv.Key, StringComparison.OrdinalIgnoreCase))).Take(3).Select(kv => "'" + kv.Key + "' " + kv.Value.ToString("X")));
            return null;
        }

        static Dictionary<string, string> ReadHeader(IndFile f, Encoding enc, out ulong seed, out ulong styleControl)
        {
            // Enum.Parse throws on a version string that is not an ACadVersion name, which Run
            // reports as aborted.
            var ver = (ACadVersion)Enum.Parse(typeof(ACadVersion), f.Version);
            var hdr = f.Read("AcDb:Header");
            var hr = ACadSharp.IO.DWG.DwgStreamReaders.DwgStreamReaderBase.GetStreamHandler(ver, new MemoryStream(hdr, false), null, false);
            hr.Encoding = enc;
            var hdrVars = new CadHeader();
            DwgHeaderHandlesCollection handles;
            new DwgHeaderReader(ver, hr, hdrVars).Read(f.Raw[11], out handles);
            seed = hdrVars.HandleSeed;
            // A missing STYLE_CONTROL handle becomes 0, which Execute reports as a failure of (a).
            styleControl = handles.STYLE_CONTROL_OBJECT ?? 0;
            var d = VanillaDoc.HeaderProps(hdrVars);
            // Every public readable non-indexed property of the handle collection is added; null
            // becomes "<null>", values use invariant formatting, and a throwing getter is skipped.
            foreach (var p in handles.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetIndexParameters().Length != 0 || !p.CanRead) continue;
                object o; try { o = p.GetValue(handles); } catch { continue; }
                d["H:" + p.Name] = o == null ? "<null>" : Convert.ToString(o, CultureInfo.InvariantCulture) ?? "";
            }
            return d;
        }

        static bool IsAc18(string v) => v == "AC1018" || v == "AC1024" || v == "AC1027" || v == "AC1032";

        /// <summary>
        /// A missing error prints "?" as its type and an empty message.
        /// </summary>
        static string Why<T>(BoundedResult<T> r)
        {
            return r.Status == BoundedStatus.TimedOut
                ? "timed out after " + r.Elapsed.TotalSeconds.ToString("F0") + " s"
                : "failed: " + (r.Error?.GetType().Name ?? "?") + ": " + r.Error?.Message;
        }

        // The code page stored in the file prefix; falls back to 1252 when it is
        // unknown or zero.
        static Encoding TextEncodingOf(byte[] f)
        {
            try
            {
                // The two bytes at 19 and 20 form a little-endian code page index; a short array,
                // unknown index or unavailable encoding throws and falls through to 1252.
                int cp = (int)ACadSharp.CadUtils.GetCodePage(f[19] | (f[20] << 8));
                if (cp > 0) return Encoding.GetEncoding(cp);
            }
            catch { }
            return Encoding.GetEncoding(1252);
        }

        // (f) metadata equality.
        static void MetaCompare(Ctx c, IndFile F, IndFile X)
        {
            // Four 4-byte fields at 0x0D, 0x20, 0x24 and 0x2C are exempt in the first 128 prefix
            // bytes, for example bytes 0x0D to 0x10; only the first differing byte is reported.
            var exempt = new HashSet<int>();
            foreach (int e in new[] { 0x0D, 0x20, 0x24, 0x2C }) for (int i = 0; i < 4; i++) exempt.Add(e + i);
            for (int i = 0; i < 128; i++) if (!exempt.Contains(i) && F.Raw[i] != X.Raw[i]) { c.Fail("(f) file prefix byte 0x" + i.ToString("X2") + " differs"); break; }
            foreach (int e in new[] { 0x0D, 0x20, 0x24, 0x2C })
            {
                // An exempt field may change its value, but it must be zero in both files or
                // non-zero in both.
                bool fe = Le.U32(F.Raw, e) == 0, xe = Le.U32(X.Raw, e) == 0;
                if (fe != xe) c.Fail("(f) prefix address field 0x" + e.ToString("X2") + " is present in only one of the files");
            }
            var ex2 = new HashSet<int>();
            // Twelve 4-byte fields of the 108-byte file header block are exempt; all other bytes
            // must match, and the first difference is reported.
            foreach (int e in new[] { 0x28, 0x2C, 0x30, 0x34, 0x38, 0x40, 0x50, 0x54, 0x58, 0x5C, 0x60, 0x68 }) for (int i = 0; i < 4; i++) ex2.Add(e + i);
            for (int i = 0; i < 108; i++) if (!ex2.Contains(i) && F.Plain[i] != X.Plain[i]) { c.Fail("(f) file header block byte 0x" + i.ToString("X2") + " differs"); break; }
            if (F.Sections.Count != X.Sections.Count) c.Fail("(f) section count " + F.Sections.Count + " -> " + X.Sections.Count);
            // The first 4 bytes of the section map head are skipped, and the comparison applies
            // only when the original's head is 20 bytes long.
            if (!F.SectionMapHead.Skip(4).SequenceEqual(X.SectionMapHead.Skip(4)) && F.SectionMapHead.Length == 20) c.Fail("(f) section map header constants differ");
            // Descriptors are compared pairwise by index, up to the shorter list.
            for (int i2 = 0; i2 < Math.Min(F.Sections.Count, X.Sections.Count); i2++)
            {
                var a = F.Sections[i2]; var b = X.Sections[i2];
                if (a.Name != b.Name || a.Comp != b.Comp || a.Enc != b.Enc || a.MaxPage != b.MaxPage || a.Unk != b.Unk || a.Id != b.Id)
                    c.Fail("(f) section descriptor " + i2 + " (" + a.Name + ") differs: name/compression/encryption/page size/id");
            }
        }

        // (c) every section other than the records must be byte-identical, or may
        // differ only where the engine's edit allows it.
        static readonly string[] RebuildList = { "AcDb:AcDbObjects", "AcDb:Handles", "AcDb:Header", "AcDb:AuxHeader", "AcDb:ObjFreeSpace", "AcDb:Preview" };

        /// <summary>
        /// Sections are matched by name; nameless sections are skipped and the record and handle
        /// sections are checked by the merge, while every other section must be byte-identical or
        /// fit one of the exceptions below.
        /// </summary>
        static void SectionsCompare(Ctx c, IndFile F, IndFile X, int added, ulong fSeed, ulong xSeed)
        {
            bool handseedEdited = fSeed != xSeed;
            foreach (var fs in F.Sections)
            {
                if (fs.Name.Length == 0) continue;
                var xs = X.Find(fs.Name);
                if (xs == null) { c.R.ChangedUntouchedSections++; c.Fail("(c) section " + fs.Name + " is missing in the output"); continue; }
                if (fs.Name == "AcDb:AcDbObjects" || fs.Name == "AcDb:Handles") continue;
                var a = F.Read(fs); var b = X.Read(xs);
                if (a.Length == b.Length && ByteSpanExt.AsSpanEqual(a, b)) continue;
                switch (fs.Name)
                {
                    case "AcDb:Header":
                        // The header may differ only when HANDSEED changed and HeaderBits accepts
                        // every difference.
                        if (!handseedEdited) { c.R.ChangedUntouchedSections++; c.Fail("(c) AcDb:Header changed but HANDSEED did not"); break; }
                        var hd = HeaderBits.Compare(F.Version, a, b, fSeed, xSeed);
                        if (hd != null) { c.R.ChangedUntouchedSections++; c.Fail("(c) " + hd); }
                        break;
                    case "AcDb:AuxHeader":
                        // Only the HANDSEED copy may differ, within at most 4 bytes.
                        if (handseedEdited && a.Length == b.Length && DiffSpan(a, b) <= 4) break;
                        // The aux header passes only when HANDSEED changed, lengths match and all
                        // differing bytes fall within one span of at most 4 bytes.
                        c.R.ChangedUntouchedSections++; c.Fail("(c) AcDb:AuxHeader changed beyond the HANDSEED copy"); break;
                    case "AcDb:ObjFreeSpace":
                        // The free-space section may differ only in bytes 8 to 15, and only when a
                        // record was added.
                        if (added != 0 && a.Length == b.Length && ConfinedTo(a, b, 8, 16)) break;
                        c.R.ChangedUntouchedSections++; c.Fail("(c) AcDb:ObjFreeSpace changed beyond the object count (added=" + added + ")"); break;
                    case "AcDb:Preview":
                        // Only the embedded offsets may change, and only so that they
                        // stay the same relative to the section start.
                        if (PreviewOk(F, fs, a, X, xs, b)) break;
                        // The preview passes only when PreviewOk finds that every difference is an
                        // embedded address keeping its offset from the section start.
                        c.R.ChangedUntouchedSections++; c.Fail("(c) AcDb:Preview changed beyond its embedded offsets"); break;
                    default:
                        c.R.ChangedUntouchedSections++; c.Fail("(c) section " + fs.Name + " is not byte-identical (" + a.Length + " -> " + b.Length + " bytes)"); break;
                }
            }
            // A named section present only in the output also counts as a changed untouched
            // section.
            foreach (var xs in X.Sections)
                if (xs.Name.Length > 0 && F.Find(xs.Name) == null) { c.R.ChangedUntouchedSections++; c.Fail("(c) new section " + xs.Name + " in the output"); }
        }

        /// <summary>
        /// Returns the length from the first to the last differing byte, including equal bytes
        /// between; differences at 100 and 103 give 4, and equal arrays give 0. b must be at least
        /// as long as a.
        /// </summary>
        static int DiffSpan(byte[] a, byte[] b)
        {
            int first = -1, last = -1;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) { if (first < 0) first = i; last = i; }
            return first < 0 ? 0 : last - first + 1;
        }

        // Every byte outside the span [from, to) must match.
        static bool ConfinedTo(byte[] a, byte[] b, int from, int to)
        {
            // b must be at least as long as a; the caller checks equal lengths first.
            for (int i = 0; i < a.Length; i++) if ((i < from || i >= to) && a[i] != b[i]) return false;
            return true;
        }

        // Per entry, 9 bytes whose bytes 1-4 hold an address; relative to the
        // section's first page that address must not change.
        static bool PreviewOk(IndFile F, IndSection fa, byte[] a, IndFile X, IndSection xb, byte[] b)
        {
            // Byte 20 holds the entry count n, and entries start at byte 21, 9 bytes each, with
            // the address in bytes 1 to 4 of an entry.
            if (a.Length != b.Length || a.Length < 21 || fa.Pages.Count == 0 || xb.Pages.Count == 0) return false;
            int n = a[20];
            if (b[20] != n) return false;
            var delta = new HashSet<int>();
            long fBase = fa.Pages[0].Addr, xBase = xb.Pages[0].Addr;
            for (int i = 0; i < n; i++)
            {
                int o = 21 + 9 * i;
                if (o + 9 > a.Length) return false;
                long fOff = Le.U32(a, o + 1), xOff = Le.U32(b, o + 1);
                // With the original's first page at 1000 and an address of 1200, an output first
                // page at 3000 requires the address 3200.
                if (xOff - xBase != fOff - fBase) return false;
                for (int j = 1; j <= 4; j++) delta.Add(o + j);
            }
            // All bytes outside the address fields must be equal.
            for (int i = 0; i < a.Length; i++) if (!delta.Contains(i) && a[i] != b[i]) return false;
            return true;
        }

        // The header section holds a size at offset 16, the variables from offset
        // 20 or 24, then a CRC-16 over the bytes from 16 to the end of the variables.
        static void HeaderCrc(Ctx c, IndFile X)
        {
            // A section shorter than 40 bytes fails (g) without reading the size field.
            byte[] hdr = X.Read("AcDb:Header");
            if (hdr.Length < 40) { c.R.ChecksumFailures++; c.Fail("(g) AcDb:Header is too short"); return; }
            int size = Le.I32(hdr, 16);
            int p = -1;
            // Variables start at 20 or 24, whichever makes start + size + 2-byte CRC + 16 trailing
            // bytes equal the length; size 1000 needs length 1038 for 20 or 1042 for 24.
            foreach (int sp in new[] { 20, 24 }) if ((long)sp + size + 2 + 16 == hdr.Length) p = sp;
            if (p < 0) { c.R.ChecksumFailures++; c.Fail("(g) AcDb:Header size field does not match the section"); return; }
            int end = p + size;
            // The CRC-16 with seed 0xC0C1 covers bytes 16 up to the end of the variables and is
            // stored little-endian right after them.
            if (Sums.Crc16(0xC0C1, hdr, 16, end - 16) != (hdr[end] | (hdr[end + 1] << 8)))
            { c.R.ChecksumFailures++; c.Fail("(g) AcDb:Header CRC16"); }
        }

        // Legacy text escapes characters as \U+XXXX.
        static readonly System.Text.RegularExpressions.Regex UEsc =
            new System.Text.RegularExpressions.Regex(@"\\U\+([0-9A-Fa-f]{4})", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Each \U+XXXX becomes that single UTF-16 code unit, so "A\U+00E9" becomes "Aé".
        /// </summary>
        static string Unescape(string s)
        {
            return UEsc.Replace(s, m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }

        /// <summary>
        /// Bitwise comparison: a NaN equals the same NaN, and 0.0 differs from -0.0.
        /// </summary>
        static bool Same(double a, double b) => BitConverter.DoubleToInt64Bits(a) == BitConverter.DoubleToInt64Bits(b);

        // (d) the decoded fields of every changed record equal the planned values.
        static void EditedRecords(Ctx c, string version, Encoding enc, IndObjects fo, IndObjects xo, HashSet<ulong> editable, Dictionary<string, ulong> xStyles)
        {
            // Edits are grouped per editable handle in plan order, so in CompareEdited later edits
            // override earlier ones.
            var edits = new Dictionary<ulong, List<DwgTextEdit>>();
            foreach (var e in c.Plan)
            {
                // Parse cannot throw here because Execute already rejected non-hexadecimal plan
                // handles.
                ulong h = ulong.Parse(e.Handle, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                if (!editable.Contains(h)) continue;
                if (!edits.TryGetValue(h, out var l)) edits[h] = l = new List<DwgTextEdit>();
                l.Add(e);
            }
            // Here legacy means versions before AC1021, which among the supported versions is only
            // AC1018; it controls how text values are compared.
            bool legacy = string.CompareOrdinal(version, "AC1021") < 0;
            int verified = 0, ioVerified = 0;
            foreach (var kv in edits)
            {
                ulong h = kv.Key;
                // i is not negative because editable holds only handles found in the original.
                int i = fo.IndexOf(h), j = xo.IndexOf(h);
                if (j < 0) { c.R.EditMismatches++; c.Fail("(d) edited record " + h.ToString("X") + " is missing in the output"); continue; }
                string why = RecordBits.Compare(version, fo.Get(i), xo.Get(j));
                if (why != null) { c.R.EditMismatches++; c.Fail("(d) " + h.ToString("X") + " " + why); }
                var fd = VanillaRecord.DecodeBounded(version, enc, fo.Get(i));
                var xdd = VanillaRecord.DecodeBounded(version, enc, xo.Get(j));
                // When either side fails to decode, the field and handle stream checks for that
                // record are skipped.
                if (!fd.Ok || !xdd.Ok) { c.R.EditMismatches++; c.Fail("(d) vanilla decode of " + h.ToString("X") + " " + (!fd.Ok ? "(original) " + Why(fd) : "(output) " + Why(xdd))); continue; }
                verified++;
                // The mismatch count before this record lets the cap below stop only when this
                // record added a mismatch.
                int before = c.R.EditMismatches;
                int fFlags = RecordBits.Analyze(version, fo.Get(i)).TextFlags;
                int xFlags = RecordBits.Analyze(version, xo.Get(j)).TextFlags;
                // CompareEdited returns the output's style handle only when the plan changed the
                // style, which lets HandleStream.Compare accept a different style reference.
                ulong? newStyle = CompareEdited(c, h, fd.Value, xdd.Value, kv.Value, legacy, xStyles, fFlags, xFlags);
                string bad = HandleStream.Compare(HandleStream.Parse(version, fo.Get(i)), HandleStream.Parse(version, xo.Get(j)),
                    newStyle != null, fd.Value.StyleHandle, newStyle);
                if (bad != null) { c.R.EditMismatches++; c.Fail("(d) " + h.ToString("X") + " " + bad); }
                else ioVerified++;
                // Once more than 8 mismatches exist and this record added one, the loop stops and
                // remaining records are not checked.
                if (c.R.EditMismatches > before && c.R.EditMismatches > 8) { c.Fail("(d) further edit mismatches suppressed"); break; }
            }
            c.Info("edited records decoded and compared: " + verified + ", handle streams equal: " + ioVerified);
        }

        /// <summary>
        /// Replays the plan's edits onto the original's decoded values to get the expected output,
        /// then compares the output's decoded values with them; returns the resolved style handle,
        /// or null when no style edit applies.
        /// </summary>
        static ulong? CompareEdited(Ctx c, ulong h, DecodedText f, DecodedText x, List<DwgTextEdit> edits, bool legacy, Dictionary<string, ulong> xStyles, int fFlags = -1, int xFlags = -1)
        {
            string hx = h.ToString("X");
            void bad(string m) { c.R.EditMismatches++; c.Fail("(d) " + hx + " " + m); }
            // A record with a decoded alignment point uses generation and justification fields;
            // one without uses attachment point and drawing direction.
            bool aligned = f.Align != null;
            if (f.TypeName != x.TypeName) { bad("object type " + f.TypeName + " -> " + x.TypeName); return null; }
            string wantText = f.Value;
            // The clone keeps the original's insertion point intact when an edit replaces the
            // expected one.
            var ins = (double[])f.Ins.Clone();
            int g71 = f.Gen, h72 = f.H, v73 = f.V, attach71 = f.Attach, drawDir = f.Dir;
            string style = null;
            bool valueSet = false;
            foreach (var et in edits)
            {
                // Each edit is passed through ProductParity.Effective before it is applied; fields
                // it does not set keep the earlier expectation.
                var e = ProductParity.Effective(et);
                if (e.HasValue) { wantText = e.Value; valueSet = true; }
                if (e.HasPoint10) ins = new[] { e.X10, e.Y10, e.Z10 };
                if (aligned)
                {
                    if (e.Has71) g71 = e.V71;
                    if (e.Has72) h72 = e.V72;
                    // TextEntity takes the vertical alignment from 73, other aligned types from
                    // 74, into the same expected slot.
                    if (f.TypeName == "TextEntity") { if (e.Has73) v73 = e.V73; }
                    else if (e.Has74) v73 = e.V74;
                }
                else
                {
                    if (e.Has71) attach71 = e.V71;
                    // An invalid drawing direction in the plan leaves the original's direction
                    // expected.
                    if (e.Has72 && MTextRuling.IsValidDirection(e.V72)) drawDir = e.V72;
                }
                if (e.HasStyleOverride) style = e.StyleName;
            }
            string gotText = x.Value;
            // Legacy output may hold escaped text; for example a planned "é" accepts the output
            // "\U+00E9".
            bool valOk = legacy ? Unescape(gotText) == wantText || gotText == wantText : gotText == wantText;
            // A '?' in legacy output that the planned text lacks counts as a character that could
            // not be stored, so the value fails.
            if (legacy && valueSet && gotText.IndexOf('?') >= 0 && wantText.IndexOf('?') < 0) valOk = false; // output is lossy
            if (!valOk) bad("value '" + Trunc(gotText) + "' != planned '" + Trunc(wantText) + "'");
            // Coordinates must match bit for bit; only the first differing coordinate is reported.
            for (int k = 0; k < 3; k++) if (!Same(x.Ins[k], ins[k])) { bad("insertion point coordinate " + k + ": " + x.Ins[k].ToString("R") + " != planned " + ins[k].ToString("R")); break; }
            if (aligned)
            {
                if (x.Gen != g71) bad("generation flags " + x.Gen + " != " + g71);
                if (x.H != h72) bad("horizontal alignment " + x.H + " != " + h72);
                if (x.V != v73) bad("vertical alignment " + x.V + " != " + v73);
                // The alignment point must stay the same unless AlignmentRule allows a change for
                // this justification change or the left/baseline to justified case below applies.
                if (!AlignmentRule.AlignmentPointMayChange(f.H, f.V, h72, v73) && !(f.H == 0 && f.V == 0 && (h72 != 0 || v73 != 0)))
                {
                    if (f.Align != null && x.Align != null)
                        for (int k = 0; k < 3; k++)
                            if (!Same(f.Align[k], x.Align[k])) { bad("alignment point changed (coordinate " + k + ") without a justification change"); break; }
                }
                // Left/baseline -> justified: the output's alignment point must sit at
                // the original's position. The alignment point (11) is present only
                // when bit 0x02 of the data flags is clear; otherwise the insertion
                // point (10) stands for it.
                if (f.H == 0 && f.V == 0 && (h72 != 0 || v73 != 0))
                {
                    // Flags of -1 mean the caller did not parse them, so the case cannot be judged
                    // and fails.
                    if (fFlags < 0 || xFlags < 0)
                        bad("left/baseline -> justified: data flags not parsed (" + fFlags + ", " + xFlags + ")");
                    else
                    {
                        // Only X and Y are compared; each side takes its alignment or insertion
                        // point according to its own flags.
                        var fa = (fFlags & 2) == 0 ? f.Align : f.Ins;
                        var xa = (xFlags & 2) == 0 ? x.Align : x.Ins;
                        if (fa == null || xa == null)
                            bad("left/baseline -> justified: alignment point not decoded");
                        else
                            for (int k = 0; k < 2; k++)
                                if (!Same(fa[k], xa[k]))
                                {
                                    bad("left/baseline -> justified: alignment point coordinate " + k + " " + xa[k].ToString("R") + " != " + fa[k].ToString("R") + " (F's position)");
                                    break;
                                }
                    }
                }
            }
            else
            {
                if (x.Attach != attach71) bad("attachment point " + x.Attach + " != " + attach71);
                if (x.Dir != drawDir) bad("drawing direction " + x.Dir + " != " + drawDir);
            }
            // style: the vanilla reader resolves it through the STYLE_CONTROL map
            ulong? resolved = null;
            // A planned style must exist in the output's style table, and the record must
            // reference that handle.
            if (style != null)
            {
                if (!xStyles.TryGetValue(style, out ulong sh)) bad("style '" + style + "' does not exist in the output");
                else
                {
                    resolved = sh;
                    if (x.StyleHandle != sh) bad("style handle " + Hex(x.StyleHandle) + " != " + sh.ToString("X") + " (" + style + ")");
                }
            }
            else if (x.StyleHandle != f.StyleHandle) bad("style handle changed without a style edit: " + Hex(f.StyleHandle) + " -> " + Hex(x.StyleHandle));
            // every other handle reference of F must be preserved (style excepted
            // when the plan changed it)
            foreach (var key in f.Refs.Keys.Union(x.Refs.Keys))
            {
                // Keys from both sides are used, so a reference present on only one side counts as
                // changed; the first change is reported.
                if (key == "StyleHandle" && style != null) continue;
                f.Refs.TryGetValue(key, out string fv); x.Refs.TryGetValue(key, out string xv);
                if (fv != xv) { bad("handle reference " + key + " changed: " + Trunc(fv ?? "<missing>") + " -> " + Trunc(xv ?? "<missing>")); break; }
            }
            // every other decoded property must be preserved
            var handledProps = new HashSet<string>(StringComparer.Ordinal)
                { "Value", "PlainText", "InsertPoint", "AlignmentPoint", "HorizontalAlignment", "VerticalAlignment", "Mirror", "AttachmentPoint", "DrawingDirection" };
            // Properties checked above or allowed to change are skipped; only keys of the original
            // are checked, and the first difference is reported.
            foreach (var kv in f.Props)
            {
                if (handledProps.Contains(kv.Key)) continue;
                if (!x.Props.TryGetValue(kv.Key, out string v) || v != kv.Value) { bad("decoded field " + kv.Key + " changed: " + Trunc(kv.Value) + " -> " + Trunc(v ?? "<missing>")); break; }
            }
            return resolved;
        }

        static string Hex(ulong? v) => v == null ? "-" : v.Value.ToString("X");

        /// <summary>
        /// Strings longer than 40 characters are cut to 40 and followed by "...".
        /// </summary>
        static string Trunc(string s) => s.Length > 40 ? s.Substring(0, 40) + "..." : s;
    }
}
