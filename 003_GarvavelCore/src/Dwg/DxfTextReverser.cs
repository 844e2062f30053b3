using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using IoFile = System.IO.File;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Io;
using Garvavel.Core.State;

namespace Garvavel.Core.Dwg
{
    /// <summary>
    /// One pass over a DXF: restores Hebrew text stored in the wrong order or decoded through the wrong
    /// code page. Walks sections so only values of entities in ENTITIES / BLOCKS are touched. Legacy
    /// (non UTF-8) files are decoded byte by byte; bytes the code page cannot map are kept as U+E000+b
    /// so they are written back unchanged. Value lines are group&#160;1 text lines (and MTEXT 3 /
    /// MULTILEADER 304 continuations).
    /// </summary>
    public sealed class DxfTextReverser {
        /// <summary>
        /// Optional corrections:
        ///
        ///   <c>anchorPreservingFix</c> — visual-order values are transliterated instead of reversed,
        ///   padded to the entity's rendered span and, for aligned TEXT, given a right-pin position.
        ///
        ///   <c>englishRestyle</c> — counts English values whose style uses a Hebrew-evidence font stem.
        /// </summary>
        private readonly bool _anchorPreservingFix;
        private readonly bool _englishRestyle;
        /// <summary>Additional font stems that qualify for the English restyle count.</summary>
        private readonly IReadOnlyCollection<string> _visualMappedFontStems;

        /// <summary>
        /// Per-thread flag, so a probe running on one thread does not silence diagnostics from a
        /// Reverse running on another thread.
        /// </summary>
        [ThreadStatic]
        private static bool t_quiet;

        private const int MinRestyleLowercaseLetters = 3;

        public DxfTextReverser(bool anchorPreservingFix = false, bool englishRestyle = true,
            IReadOnlyCollection<string>? visualMappedFontStems = null) {
            _anchorPreservingFix = anchorPreservingFix;
            _englishRestyle = englishRestyle;
            // Null becomes an empty set. Otherwise, stems match case-insensitively.
            _visualMappedFontStems = visualMappedFontStems == null
                ? (IReadOnlyCollection<string>)Array.Empty<string>()
                : new HashSet<string>(visualMappedFontStems, StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Group-0 names that are structure, not entities; they are neither counted nor scanned for values.
        /// </summary>
        private static readonly HashSet<string> SkipAsEntity = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "SECTION", "ENDSEC", "BLOCK", "ENDBLK", "SEQEND"
        };
        private static bool IsTextGroupCode(string code, string entityType) {
            switch (code) {
                case "1":
                    return true;
                case "3":
                    return string.Equals(entityType, "MTEXT", StringComparison.OrdinalIgnoreCase);
                case "304":
                    return string.Equals(entityType, "MULTILEADER", StringComparison.OrdinalIgnoreCase);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Entity types whose span geometry (origin, dxf 10/20; second alignment point, dxf 11/21;
        /// height, dxf 40; width factor, dxf 41; rotation, dxf 50; horizontal alignment, dxf 72;
        /// style, dxf 7) is captured.
        /// </summary>
        private static bool IsSpanCapturableEntity(string entityType) {
            return string.Equals(entityType, "TEXT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(entityType, "ATTRIB", StringComparison.OrdinalIgnoreCase)
                || string.Equals(entityType, "ATTDEF", StringComparison.OrdinalIgnoreCase);
        }

        private static double ParseD(string s) {
            // Unparsable numbers read as 0, so a malformed coordinate can still satisfy the Has*
            // checks.
            return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        private static int ParseI(string s) {
            return int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        /// <summary>
        /// Span state of the text entity currently being scanned. It is accumulated while the entity's
        /// groups are read and assigned to the entity's value lines at the next group-0 boundary.
        /// </summary>
        private struct SpanInfo {
            /// <summary>Which span groups were observed.</summary>
            public bool Has10, Has11, Has40, Has50, Has72, Has41;
            public double X10, Y10, X11, Y11, Height, RotationDeg;
            /// <summary>Group&#160;41 width factor, <b>meaningful only when Has41</b>.</summary>
            public double WidthFactor;
            public int V72;
            /// <summary>Group&#160;7 text-style name of the entity.</summary>
            public string? StyleName;

            /// <summary>
            /// Group&#160;41 when present and positive, else 1.0.
            /// </summary>
            public double EffectiveWidthFactor => Has41 && WidthFactor > 0 ? WidthFactor : 1.0;
        }

        /// <summary>Sections whose entities hold the values that are processed.</summary>
        private static readonly HashSet<string> ProcessableSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "ENTITIES", "BLOCKS"
        };

        /// <summary>
        /// In-place reverse. Writes the original bytes to <c>{path}.before-garvavel-{ts}.bak</c> and the
        /// fixed bytes to <paramref name="path"/>, then logs a histogram of what was changed.
        /// </summary>
        public DxfReverseResult Reverse(string path) => Run(path, quiet: false);

        /// <summary>
        /// Runs the full Reverse classification against <paramref name="path"/> exactly as
        /// <see cref="Reverse"/> would, but writes nothing: no backup, no file and no log, and
        /// diagnostics are suppressed.
        /// </summary>
        public DxfReverseResult ProbeReadOnly(string path) {
            if (string.IsNullOrWhiteSpace(path)) {
                // A blank path gives a result carrying the error name instead of throwing, because
                // RunCore's argument check throws before its catch.
                return new DxfReverseResult(path ?? "", 0, 0, null, nameof(ArgumentException), null, null, null, null, null);
            }
            return Run(path, quiet: true);
        }

        /// <summary>
        /// Reports a <c>fix_text/dxf</c> diagnostic, except inside a <see cref="ProbeReadOnly"/> call.
        /// </summary>
        private static void DiagError(DiagReason reason, System.Exception? ex = null) {
            if (t_quiet) {
                return;
            }
            Diag.Error("fix_text", "dxf", reason, ex);
        }

        private DxfReverseResult Run(string path, bool quiet) {
            // The previous value is saved and restored in finally, so a nested or failing call
            // leaves the flag as it was before.
            bool savedQuiet = t_quiet;
            t_quiet = quiet;
            try {
                return RunCore(path);
            } finally {
                t_quiet = savedQuiet;
            }
        }

        private DxfReverseResult RunCore(string path) {
            if (string.IsNullOrWhiteSpace(path)) {
                DiagError(DiagReason.bad_argument);
                // This throw sits outside the try below, so it reaches the caller instead of being
                // turned into an error result.
                throw new ArgumentException("path required", nameof(path));
            }
            try {
                EnsureCodePages();
                // The local-time stamp has one-second resolution.
                string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string backup = path + ".before-garvavel-" + ts + ".bak";

                byte[] data = IoFile.ReadAllBytes(path);
                bool hasBom = HasUtf8Bom(data);
                bool isUtf8 = hasBom || LooksLikeUtf8(data);

                Encoding enc1255 = GarvavelEncodings.Hebrew1255;
                Encoding enc1252 = GarvavelEncodings.Western1252;
                Encoding cp862 = GarvavelEncodings.Hebrew862;

                string text = isUtf8 ? DecodeUtf8(data, hasBom) : DecodeLossless(data, enc1255);
                bool crlf = DetectCrlf(text);
                // Lines are split on LF only and a trailing CR is stripped. They are joined again
                // with the one ending chosen by DetectCrlf, so a file with mixed endings comes out
                // uniform.
                var lines = text.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                    if (lines[i].EndsWith("\r")) lines[i] = lines[i].Substring(0, lines[i].Length - 1);

                int entities = 0;
                string currentS = "";   // current section
                string currentE = "";   // current entity type
                string entityH = "";    // current entity's group 5 handle
                bool inProc = false;  // inside ENTITIES / BLOCKS
                var valueLineIdx = new List<int>();
                var valueEntity  = new List<string>();
                var valueEntityHandle = new List<string>();   // the owning entity's group 5 handle
                var valueStyle   = new List<string>();
                // Per-value span, index-aligned with valueLineIdx; only captured for the anchor-preserving fix.
                var valueSpan = _anchorPreservingFix ? new List<SpanInfo>() : null;
                var curSpan   = default(SpanInfo);
                int spanStartIdx = 0;

                string? curStyleName = null;
                int styleCaptureStartIdx = 0;
                var styleFontStem = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> hebrewEvidenceFontStems;
                void FlushStyleCapture() {
                    // A value whose entity carries no group 7 is attributed to the STANDARD style.
                    string styleVal = string.IsNullOrEmpty(curStyleName) ? "STANDARD" : curStyleName!;
                    for (int i = styleCaptureStartIdx; i < valueLineIdx.Count; i++) {
                        valueStyle[i] = styleVal;
                    }
                    curStyleName = null;
                    styleCaptureStartIdx = valueLineIdx.Count;
                }
                void FlushSpan() {
                    if (valueSpan == null) {
                        return;
                    }
                    for (int i = spanStartIdx; i < valueLineIdx.Count; i++) {
                        valueSpan[i] = curSpan;
                    }
                    curSpan = default;
                    spanStartIdx = valueLineIdx.Count;
                }
                // A value's style qualifies when its font stem is Hebrew evidence in this drawing or one
                // of the configured visual-mapped stems.
                bool StemQualifies(int idx) {
                    if (!styleFontStem.TryGetValue(valueStyle[idx], out string? stm) || stm == null) {
                        return false;
                    }
                    return hebrewEvidenceFontStems.Contains(stm) || _visualMappedFontStems.Contains(stm);
                }

                // First pass: walk pairs, collect value lines, their entity, handle, style and span,
                // and the STYLE table's font stems.
                var trueTypeStyles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string? stCur = null;
                bool stHaveName = false;
                // Lines are read as (group code, value) pairs. The pairing only holds if no value
                // line contains a newline, and a dangling final line is ignored.
                for (int i = 0; i + 1 < lines.Length; i += 2) {
                    string k = lines[i].Trim(), v = lines[i + 1];
                    if (k == "0") {
                        // Both flushes must run before currentE changes. They stamp the style and
                        // span of the entity just finished onto its own value lines, not onto the
                        // next entity's.
                        FlushSpan();
                        FlushStyleCapture();
                        stCur = null;
                        stHaveName = false;
                        string eu = v.Trim();
                        entityH = "";
                        if (eu.Equals("SECTION", StringComparison.OrdinalIgnoreCase)) {
                            currentS = ""; currentE = ""; inProc = false;
                            // The section name is the value of the group 2 pair that immediately
                            // follows SECTION. If that pair is missing, the section stays unnamed
                            // and is not processed.
                            if (i + 3 < lines.Length && lines[i + 2].Trim() == "2")
                                currentS = lines[i + 3].Trim();
                            inProc = ProcessableSections.Contains(currentS);
                        } else if (eu.Equals("ENDSEC", StringComparison.OrdinalIgnoreCase)) {
                            currentS = ""; currentE = ""; inProc = false;
                        } else {
                            currentE = eu;
                            if (inProc && !SkipAsEntity.Contains(eu)) entities++;
                        }
                    } else if (k == "5" && inProc && currentE.Length > 0 && !SkipAsEntity.Contains(currentE) && entityH.Length == 0) {
                        entityH = v.Trim();
                    } else if (inProc && currentE.Length > 0 && !SkipAsEntity.Contains(currentE)
                        && IsTextGroupCode(k, currentE)) {
                        valueLineIdx.Add(i + 1);
                        valueEntity.Add(currentE);
                        valueEntityHandle.Add(entityH);
                        // These are placeholders. FlushSpan and FlushStyleCapture overwrite them
                        // at the next group-0 boundary, which keeps every list index-aligned with
                        // valueLineIdx.
                        valueSpan?.Add(default);
                        valueStyle.Add("");
                    } else {
                        if (valueSpan != null && inProc && IsSpanCapturableEntity(currentE) && !SkipAsEntity.Contains(currentE)) {
                            switch (k) {
                                case "10": curSpan.Has10 = true; curSpan.X10 = ParseD(v); break;
                                case "20": curSpan.Y10 = ParseD(v); break;
                                case "11": curSpan.Has11 = true; curSpan.X11 = ParseD(v); break;
                                case "21": curSpan.Y11 = ParseD(v); break;
                                case "40": curSpan.Has40 = true; curSpan.Height = ParseD(v); break;
                                case "41": curSpan.Has41 = true; curSpan.WidthFactor = ParseD(v); break;
                                case "50": curSpan.Has50 = true; curSpan.RotationDeg = ParseD(v); break;
                                case "72": curSpan.Has72 = true; curSpan.V72 = ParseI(v); break;
                                case "7": curSpan.StyleName = v.Trim(); break;
                            }
                        }
                        if (!inProc && currentS.Equals("TABLES", StringComparison.OrdinalIgnoreCase)
                            && currentE.Equals("STYLE", StringComparison.OrdinalIgnoreCase)) {
                            // Only the first group 2 names the style record. Group 3 is its font
                            // file, and it is ignored until a name has been seen.
                            if (k == "2" && !stHaveName) {
                                stCur = v.Trim();
                                stHaveName = true;
                            } else if (k == "3" && !string.IsNullOrEmpty(stCur)) {
                                string fontFile = v.Trim();
                                string stem = Path.GetFileNameWithoutExtension(fontFile);
                                if (stem.Length > 0) {
                                    // The stem is stored lowercased and keyed by style name. For
                                    // example, a font file "Fonts\Heb.shx" gives "heb".
                                    styleFontStem[stCur!] = stem.ToLowerInvariant();
                                    string ext = Path.GetExtension(fontFile);
                                    if (string.Equals(ext, ".ttf", StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(ext, ".otf", StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(ext, ".ttc", StringComparison.OrdinalIgnoreCase)) {
                                        trueTypeStyles.Add(stCur!);
                                    }
                                }
                            }
                        }
                    }
                    // Group 7 is checked outside the if/else chain so the style name is recorded
                    // even when the span branch above already consumed the pair.
                    if (k == "7" && inProc && currentE.Length > 0 && !SkipAsEntity.Contains(currentE)) {
                        curStyleName = v.Trim();
                    }
                }
                FlushSpan();
                FlushStyleCapture();

                // Drawing-level orientation evidence from all Hebrew-bearing values.
                var drawingRawValues = new List<string>(valueLineIdx.Count);
                foreach (var li in valueLineIdx) {
                    // For UTF-8 files, a value is first passed through cp862 recovery so
                    // mis-decoded Hebrew counts as Hebrew evidence. Legacy files are already
                    // decoded with 1255.
                    string masked = isUtf8 ? (RecoverCp862(lines[li], enc1252, cp862) ?? lines[li]) : lines[li];
                    if (Hebrew.HebrewOrderDetector.ContainsHebrew(masked)) drawingRawValues.Add(masked);
                }
                bool drawingIsVisual = Hebrew.HebrewOrderDetector.DrawingIsVisualOrder(drawingRawValues);

                int confLog = 0, confVis = 0;
                foreach (var r in drawingRawValues) {
                    Hebrew.HebrewOrderDetector.HebrewOrder cls = Hebrew.HebrewOrderDetector.ClassifyString(r);
                    if (cls == Hebrew.HebrewOrderDetector.HebrewOrder.Logical) confLog++;
                    else if (cls == Hebrew.HebrewOrderDetector.HebrewOrder.Visual) confVis++;
                }
                int confAmb = drawingRawValues.Count - confLog - confVis;
                // This needs at least three confidently logical and three confidently visual
                // values. It only feeds the histogram and does not alter decisions.
                bool mixedDrawing = confLog >= 3 && confVis >= 3;

                // Snapshot of the original values for the regression guard.
                var baselineLines = new List<string>(valueLineIdx.Count);
                foreach (var li in valueLineIdx) baselineLines.Add(lines[li]);
                var backwardHandles = CollectBackwardHandles(lines);
                int changedPerStr = 0, fixedPerStr = 0, fixedFallback = 0;
                int padded = 0, padChars = 0, padSeams = 0, rightPinned = 0;
                var fallbackHandleList = new List<string>();
                var reversedByEntityType = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var okValueLineIndexSet = new HashSet<int>();
                var reversedLineIndexSet = new HashSet<int>();
                var transliteratedHandles = new HashSet<string>(StringComparer.Ordinal);
                var pinMetrics = new Dictionary<string, double>(StringComparer.Ordinal);
                // English restyle candidates: TEXT/ATTRIB/ATTDEF and MTEXT value indices.
                var engTextEligible = new List<int>();
                var engMtextEligible = new List<int>();
                int engSkippedBackwardGate = 0;

                // Second pass: per-value decision.
                for (int jj = 0; jj < valueLineIdx.Count; jj++) {
                    int li = valueLineIdx[jj];
                    string ekind = valueEntity[jj];
                    string handle = valueEntityHandle[jj];
                    string raw = lines[li];
                    string? recovered = isUtf8 ? RecoverCp862(raw, enc1252, cp862) : null;
                    string masked = recovered ?? raw;
                    bool changed = false;
                    Hebrew.RemapResult? analysis = null;
                    if (Hebrew.HebrewOrderDetector.ContainsHebrew(masked)) {
                        Hebrew.HebrewOrderDetector.HebrewOrder gcls
                            = Hebrew.HebrewOrderDetector.ClassifyString(masked);
                        bool orderIsVisual;
                        if (gcls == Hebrew.HebrewOrderDetector.HebrewOrder.Visual) orderIsVisual = true;
                        else if (gcls == Hebrew.HebrewOrderDetector.HebrewOrder.Logical) orderIsVisual = false;
                        else                   orderIsVisual = !IsTemplateFieldEntity(ekind) && drawingIsVisual;
                        if (orderIsVisual) {
                            // Anchor-preserving transliteration is never applied to backward entities.
                            string? enTyped = null;
                            // Transliteration is only tried when the fix is on and the entity is
                            // not marked backward. If TryEncode fails, the value falls through to
                            // plain reversal below.
                            if (_anchorPreservingFix
                                && (handle.Length == 0 || !backwardHandles.Contains(handle))
                                && Hebrew.HebrewToEnTyped.TryEncode(masked, out enTyped)) {
                                string fixedStr = enTyped!;
                                SpanInfo span = valueSpan![jj];
                                double rot = span.Has50 ? span.RotationDeg : 0;
                                // Pad aligned, unrotated values to the span between the two alignment points.
                                if (span.Has10 && span.Has11 && span.Has40 && span.Has72 && span.V72 != 0
                                    && Math.Abs(rot) < 1e-6) {
                                    // The target width is the distance between the two alignment
                                    // points. For example, X10=10 and X11=40 give a target of 30.
                                    double target = Math.Abs(span.X11 - span.X10);
                                    Hebrew.EnTypedWidthPadder.PadResult pad;
                                    bool styleProven = false;
                                    // When the style's font has authored SHX metrics, the padder
                                    // also gets the original string, and the padding is counted as
                                    // a seam. Otherwise, generic widths are used.
                                    if (styleFontStem != null && span.StyleName != null
                                        && styleFontStem.TryGetValue(span.StyleName, out string? metricStem)
                                        && Fonts.AuthoredShxMetrics.TryGet(metricStem, out Fonts.AuthoredShxTable table)) {
                                        pad = Hebrew.EnTypedWidthPadder.Pad(fixedStr, masked, target, span.Height, span.EffectiveWidthFactor, table);
                                        styleProven = true;
                                    } else {
                                        pad = Hebrew.EnTypedWidthPadder.Pad(fixedStr, target, span.Height, span.EffectiveWidthFactor);
                                    }
                                    if (pad.PadCount > 0) {
                                        fixedStr = pad.Value;
                                        padded++;
                                        padChars += pad.PadCount;
                                        if (styleProven) padSeams++;
                                    }
                                }
                                // Right pin: where the rendered value starts for right / center alignment.
                                if (handle.Length > 0 && span.Has10 && span.Has11 && span.Has40 && span.Has72) {
                                    // Only center (72=1) and right (72=2) alignment on unrotated
                                    // text with X11 to the right of X10 gets a pin.
                                    if ((span.V72 == 1 || span.V72 == 2) && Math.Abs(rot) < 1e-6 && span.X11 > span.X10) {
                                        // Trailing spaces are trimmed so padding added above does
                                        // not inflate the measured width.
                                        double rendered = Fonts.VisualFontMetrics.MeasureRendered(fixedStr.TrimEnd(' '), span.Height, span.EffectiveWidthFactor);
                                        double slot = span.X11 - span.X10;
                                        // A measurement over 1.6 times the slot plus 1 is rejected
                                        // as implausible. For example, a slot of 30 allows up to
                                        // 49.
                                        if (rendered > 0 && rendered <= 1.6 * slot + 1) {
                                            // For example, X11=50 and rendered=20 give pinX=30 for
                                            // right alignment and pinX=40 for center alignment.
                                            double pinX = span.V72 == 2 ? span.X11 - rendered : span.X11 - rendered / 2;
                                            pinMetrics[handle] = pinX;
                                            rightPinned++;
                                        }
                                    }
                                }
                                lines[li] = fixedStr; changed = true; fixedPerStr++;
                            } else {
                                if (_anchorPreservingFix) {
                                    fixedFallback++;
                                    fallbackHandleList.Add(handle.Length > 0 ? handle : "(no-handle)");
                                }
                                // Fallback: the value is reversed but digit and Latin runs keep
                                // their reading order. This path is counted only when the
                                // anchor-preserving fix is on.
                                lines[li] = ReverseKeepingNumbers(masked); changed = true;
                                reversedLineIndexSet.Add(li);
                            }
                        } else if (recovered != null) { lines[li] = recovered; changed = true; }
                    } else {
                        // No cp862 recovery here: a line that does not already hold Hebrew is only
                        // reversed when the remapper sees Hebrew in it.
                        analysis = Hebrew.HebrewTextRemapper.Analyze(raw);
                        // analysis is set only in this branch, so English-restyle candidates come
                        // only from values that held no Hebrew.
                        if (analysis.IsLikelyHebrew) { lines[li] = ReverseHebrewValue(raw); changed = true; reversedLineIndexSet.Add(li); }
                    }
                    if (changed) {
                        changedPerStr++;
                        okValueLineIndexSet.Add(li);
                        if (reversedByEntityType.TryGetValue(ekind, out int sc)) reversedByEntityType[ekind] = sc + 1;
                        else reversedByEntityType[ekind] = 1;
                    }
                    // English candidate: unchanged, rejected as English by the remapper (or holding '@' or
                    // an uppercase ASCII letter), with enough lowercase letters.
                    bool rejected = analysis != null
                        && (analysis.IsEnglishRejected || raw.IndexOf('@') >= 0 || HasUppercaseAsciiLetter(raw));
                    // Backward entities are counted as skipped rather than eligible. MTEXT and
                    // single-line text are kept in separate lists because MTEXT is only counted as
                    // skipped.
                    if (_englishRestyle && !changed && rejected
                        && handle.Length > 0
                        && CountLowercaseAsciiLetters(raw) >= MinRestyleLowercaseLetters) {
                        if (backwardHandles.Contains(handle)) {
                            engSkippedBackwardGate++;
                        } else if (ekind.Equals("MTEXT", StringComparison.OrdinalIgnoreCase)) {
                            engMtextEligible.Add(jj);
                        } else if (ekind.Equals("TEXT", StringComparison.OrdinalIgnoreCase)
                            || ekind.Equals("ATTRIB", StringComparison.OrdinalIgnoreCase)
                            || ekind.Equals("ATTDEF", StringComparison.OrdinalIgnoreCase)) {
                            engTextEligible.Add(jj);
                        }
                    }
                }

                // Inverse-desync guard: run the shipped classifier on the fixed text and revert any
                // value it reports as regressed.
                var fixedLines = new List<string>(valueLineIdx.Count);
                foreach (var li in valueLineIdx) fixedLines.Add(lines[li]);
                int guardReverted = 0;
                // The guard returns positions in the value lists, not line numbers, so they are
                // mapped through valueLineIdx.
                foreach (var idx in Garvavel.Core.Verify.FixGuard.FindRegressedIndices(baselineLines, fixedLines)) {
                    int li = valueLineIdx[idx];
                    lines[li] = baselineLines[idx];
                    // Remove is true only for values this pass actually changed. guardReverted
                    // still counts every index the guard reports.
                    if (okValueLineIndexSet.Remove(li)) {
                        changedPerStr--;
                        string ek = valueEntity[idx];
                        if (reversedByEntityType.TryGetValue(ek, out int sc2)) {
                            // The per-type count is decremented, and the type is dropped at zero
                            // so the histogram lists no empty types.
                            if (sc2 <= 1) reversedByEntityType.Remove(ek); else reversedByEntityType[ek] = sc2 - 1;
                        }
                    }
                    guardReverted++;
                }
                if (guardReverted > 0) {
                    DiagError(DiagReason.verification_regression);
                    if (!t_quiet) {
                        try {
                            GarvavelLog.Write("dxf.reverse.guard", string.Format(
                                "path={0} reverted {1} value(s) to avoid a logical→visual regression (file still fixed)",
                                GarvavelLog.Tok(path), guardReverted));
                        } catch { }
                    }
                }

                // A long MTEXT value is split into group 3 chunks and a last group 1, and each
                // chunk was reversed on its own above. When every chunk of the value was reversed
                // and kept, the chunks are joined last to first and cut back to their lengths, so
                // the whole value reads reversed.
                for (int jj = 0; jj < valueLineIdx.Count; jj++) {
                    int end = jj;
                    while (end + 1 < valueLineIdx.Count && lines[valueLineIdx[end] - 1].Trim() == "3"
                        && valueLineIdx[end + 1] == valueLineIdx[end] + 2) end++;
                    var chunks = valueLineIdx.GetRange(jj, end - jj + 1);
                    if (chunks.Count > 1 && chunks.All(li => reversedLineIndexSet.Contains(li) && okValueLineIndexSet.Contains(li))) {
                        string whole = string.Concat(Enumerable.Reverse(chunks).Select(li => lines[li]));
                        int at = 0;
                        foreach (int li in chunks) { int n = lines[li].Length; lines[li] = whole.Substring(at, n); at += n; }
                    }
                    jj = end;
                }

                // Font stems of non-TrueType styles whose values were fixed.
                hebrewEvidenceFontStems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int vi = 0; vi < valueLineIdx.Count; vi++) {
                    if (okValueLineIndexSet.Contains(valueLineIdx[vi])
                        && !trueTypeStyles.Contains(valueStyle[vi])
                        && styleFontStem.TryGetValue(valueStyle[vi], out string? fst)) {
                        hebrewEvidenceFontStems.Add(fst);
                    }
                }

                // English restyle counts (AFTER the guard), gated on the style's font stem.
                var engRestyledHandles = new HashSet<string>(StringComparer.Ordinal);
                int engApplied = 0, engMtextSkipped = 0;
                if (_englishRestyle) {
                    foreach (int vi in engTextEligible) {
                        if (StemQualifies(vi)) {
                            string h = valueEntityHandle[vi];
                            // One count per handle, so an entity with several value lines is
                            // counted once. Values without a handle are not counted.
                            if (h.Length > 0 && engRestyledHandles.Add(h)) engApplied++;
                        }
                    }
                    foreach (int vi in engMtextEligible) {
                        if (StemQualifies(vi)) engMtextSkipped++;
                    }
                }

                // Backward text normalization over the values that still hold Hebrew but were not fixed.
                var unfixedHebrewLines = new HashSet<int>();
                foreach (var li in valueLineIdx) {
                    if (!okValueLineIndexSet.Contains(li) && Hebrew.HebrewOrderDetector.ContainsHebrew(lines[li])) {
                        unfixedHebrewLines.Add(li);
                    }
                }
                var plan = BackwardTextNormalizer.Compute(lines, okValueLineIndexSet, unfixedHebrewLines);
                var outLines = BackwardTextNormalizer.Apply(lines, plan);

                string outText = string.Join(crlf ? "\r\n" : "\n", outLines);
                byte[] outBytes = isUtf8 ? EncodeUtf8(outText, hasBom) : EncodeLossless(outText, enc1255);
                // A probe returns here, before any write, with a null backup path.
                if (t_quiet) {
                    return new DxfReverseResult(path, entities, changedPerStr, null, null, reversedByEntityType, transliteratedHandles, pinMetrics, hebrewEvidenceFontStems, engRestyledHandles);
                }
                // Writes the new bytes and keeps the original under the backup name computed at
                // the start.
                AtomicFile.WriteAllBytes(path, outBytes, backup);

                // Post-Reverse histogram — separates "reverse declined" from "rendering failed".
                try {
                    string typeList = reversedByEntityType.Count == 0 ? "(none)" : string.Join(",", reversedByEntityType.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + ":" + kv.Value));
                    string evidenceFontList = hebrewEvidenceFontStems.Count == 0 ? "(none)" : string.Join(",", hebrewEvidenceFontStems.OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
                    GarvavelLog.Write("dxf.reverse.histogram", string.Format("path={0} entities={1} reversed={2} types=[{3}] ", GarvavelLog.Tok(path), entities, changedPerStr, typeList)
                        + string.Format("mixed={0} confVisual={1} confLogical={2} ambiguous={3} reverted={4} ", mixedDrawing, confVis, confLog, confAmb, guardReverted)
                        + string.Format("backwardNormalized={0} backwardSkipped={1} backwardKeptFixed={2} ", plan.Normalized, plan.Skipped, plan.NormalizedKept)
                        + string.Format("englishRestyled={0} mtextEnglishSkipped={1} englishBackwardSkipped={2} ", engApplied, engMtextSkipped, engSkippedBackwardGate)
                        + "evidenceFonts=[" + evidenceFontList + "]");
                    if (_anchorPreservingFix) {
                        GarvavelLog.Write("fix.anchorPreserving",
                            string.Format("path={0} transliterated={1} fallback={2} padded={3} totalPadChars={4} padSeams={5} rightPin={6}",
                                GarvavelLog.Tok(path), fixedPerStr, fixedFallback, padded, padChars, padSeams, rightPinned));
                        if (fallbackHandleList.Count > 0) {
                            GarvavelLog.Write("fix.anchorPreserving.fallback",
                                "path=" + GarvavelLog.Tok(path) + " handles=[" + string.Join(",", fallbackHandleList) + "]");
                        }
                    }
                } catch { }

                return new DxfReverseResult(path, entities, changedPerStr, backup, null, reversedByEntityType, transliteratedHandles, pinMetrics, hebrewEvidenceFontStems, engRestyledHandles);
            } catch (Exception ex) {
                DiagError(DiagReason.reverse_failed, ex);
                // Any failure after the argument check becomes an error result carrying the
                // exception type and message, with zero counts.
                return new DxfReverseResult(path, 0, 0, null, ex.GetType().Name + ": " + ex.Message, null, null, null, null, null);
            }
        }

        /// <summary>
        /// Handles of TEXT / ATTRIB / ATTDEF entities in ENTITIES or BLOCKS whose group&#160;71
        /// generation flags have bit 2 set (backward, mirrored in X).
        /// </summary>
        private static HashSet<string> CollectBackwardHandles(string[] lines)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            string section = "";
            string handle = "";
            int v71 = 0;
            bool has71 = false;
            bool inTextEntity = false;
            void Flush() {
                // Bit 2 of group 71 is the backward (mirrored in X) flag.
                if (inTextEntity && handle.Length > 0 && has71 && (v71 & 2) != 0) {
                    result.Add(handle);
                }
                handle = "";
                v71 = 0;
                has71 = false;
                inTextEntity = false;
            }
            for (int i = 0; i + 1 < lines.Length; i += 2) {
                string k = lines[i].Trim(), v = lines[i + 1];
                if (k == "0") {
                    Flush();
                    string eu = v.Trim();
                    if (eu.Equals("SECTION", StringComparison.OrdinalIgnoreCase)) {
                        section = i + 3 < lines.Length && lines[i + 2].Trim() == "2" ? lines[i + 3].Trim() : "";
                    } else if (eu.Equals("ENDSEC", StringComparison.OrdinalIgnoreCase)) {
                        section = "";
                    } else {
                        inTextEntity = ProcessableSections.Contains(section) && IsSpanCapturableEntity(eu);
                    }
                } else if (inTextEntity) {
                    if (k == "5" && handle.Length == 0) {
                        handle = v.Trim();
                    } else if (k == "71" && !has71) {
                        has71 = true;
                        // An unparsable 71 still counts as present, with flags 0, so later 71
                        // groups for the same entity are ignored.
                        int.TryParse(v.Trim(), out v71);
                    }
                }
            }
            Flush();
            return result;
        }

        /// <summary>Reverses a value, keeping leading and trailing %%u / %%o format codes in place.</summary>
        private static string ReverseHebrewValue(string val) {
            int p = 0, close = val.Length;
            while (p + 3 <= close && IsFormatCodeAt(val, p)) p += 3;
            while (close - 3 >= p && IsFormatCodeAt(val, close - 3)) close -= 3;
            string prefix = val.Substring(0, p), suffix = val.Substring(close);
            char[] mid = val.Substring(p, close - p).ToCharArray();
            Array.Reverse(mid);
            return prefix + new string(mid) + suffix;
        }

        /// <summary>
        /// True when a %%u / %%o (underline / overline) format code starts at <paramref name="i"/>.
        /// </summary>
        static bool IsFormatCodeAt(string s, int i) {
            if (i + 3 > s.Length) return false;
            if (s[i] != '%' || s[i + 1] != '%') return false;
            char k = s[i + 2];
            return k == 'u' || k == 'U' || k == 'o' || k == 'O';
        }

        /// <summary>Reverses the string but keeps runs of digits, Latin letters and number punctuation in reading order.</summary>
        private static string ReverseKeepingNumbers(string s) {
            // Reverse the whole string, then re-reverse each LTR run so it reads forward again.
            // For example, "X 12.5" becomes "12.5 X".
            char[] a = s.ToCharArray(); Array.Reverse(a);
            int i = 0;
            while (i < a.Length) {
                if (IsLtrRunChar(a[i])) {
                    int j = i; while (j < a.Length && IsLtrRunChar(a[j])) j++;
                    Array.Reverse(a, i, j - i); i = j;
                } else i++;
            }
            return new string(a);
        }

        private static bool IsLtrRunChar(char c) {
            return (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                || c == '.' || c == ',' || c == '-' || c == '/' || c == ':' || c == '+' || c == '%';
        }

        private static bool IsTemplateFieldEntity(string entityType)
            => string.Equals(entityType, "ATTDEF", StringComparison.OrdinalIgnoreCase);

        /// <summary>Maps chars whose Windows-1252 byte (or %%NNN escape) lies in 0x80..0x9A to the cp862 Hebrew letter.
        /// Returns null unless something was mapped and the result holds at least two consecutive Hebrew letters.</summary>
        private static string? RecoverCp862(string s, Encoding win1252, Encoding cp862) {
            if (string.IsNullOrEmpty(s)) return null;
            var sb = new StringBuilder(s.Length);
            bool hadCp862 = false;
            int i = 0;
            while (i < s.Length) {
                char ch = s[i];
                // DXF %%NNN escape in the cp862 range.
                if (ch == '%' && i + 2 < s.Length && s[i + 1] == '%' && IsAsciiDigit(s[i + 2])) {
                    int k = i + 2;
                    while (k < s.Length && k - (i + 2) < 3 && IsAsciiDigit(s[k])) k++;
                    if (int.TryParse(s.Substring(i + 2, k - (i + 2)), out int code)
                        && code >= 0x80 && code <= 0x9A) {
                        sb.Append(cp862.GetString(new[] { (byte)code }));
                        hadCp862 = true;
                        i = k;
                        continue;
                    }
                }
                if (ch < 0x80 || (ch >= 0x05D0 && ch <= 0x05EA)) { sb.Append(ch); i++; continue; }  // ASCII and Hebrew pass through
                int b = -1;
                if (ch >= 0x80 && ch <= 0x9F) {
                    // C1 characters have no Windows-1252 encoding, so the code point itself is
                    // taken as the byte.
                    b = ch;                                       // raw C1 control char; no win1252 codepoint to encode
                } else {
                    var g = win1252.GetBytes(new[] { ch });
                    // Byte 63 ('?') is the encoder's replacement for an unmappable char, so it is
                    // treated as no byte.
                    if (g.Length == 1 && g[0] != 63) b = g[0];
                }
                if (b >= 0x80 && b <= 0x9A) {
                    sb.Append(cp862.GetString(new[] { (byte)b }));
                    hadCp862 = true;
                } else {
                    sb.Append(ch);
                }
                i++;
            }
            // Returns null when nothing was mapped, so callers keep the raw value.
            if (!hadCp862) return null;
            string r = sb.ToString();
            // Require 2 consecutive Hebrew letters.
            int hebRun = 0;
            foreach (char ch in r) {
                if (ch >= 0x05D0 && ch <= 0x05EA) { if (++hebRun >= 2) return r; }
                else hebRun = 0;
            }
            return null;
        }

        static bool IsAsciiDigit(char c) => c >= '0' && c <= '9';

        private static int CountLowercaseAsciiLetters(string s) {
            if (string.IsNullOrEmpty(s)) return 0;
            int n = 0;
            foreach (char c in s) if (c >= 'a' && c <= 'z') n++;
            return n;
        }

        /// <summary>
        /// True when the string holds an uppercase ASCII letter.
        /// </summary>
        private static bool HasUppercaseAsciiLetter(string s) {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (c >= 'A' && c <= 'Z') return true;
            return false;
        }

        // ---- byte-view encoding (raw + optional UTF-8 BOM) ----

        private static bool HasUtf8Bom(byte[] d)
            => d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF;

        private static bool LooksLikeUtf8(byte[] data) {
            // The strict decoder throws on any invalid sequence, and that is what sends the file
            // down the legacy code-page path.
            try { new UTF8Encoding(false, true).GetString(data); } catch (Exception ex) {
                DiagError(DiagReason.decode_fallback, ex);
                return false;              // invalid UTF-8 ⇒ legacy code page
            }
            // Pure ASCII is treated as legacy. Both paths decode ASCII identically, so the round
            // trip is unaffected.
            foreach (byte b in data) if (b >= 0x80) return true;
            return false;                  // ASCII-only ⇒ encoded raw CP1255/CP1252
        }

        private static string DecodeUtf8(byte[] data, bool hasBom) {
            int start = hasBom ? 3 : 0;
            // The BOM is skipped on decode and re-added on encode only if it was present.
            return new UTF8Encoding(false).GetString(data, start, data.Length - start);
        }

        private static byte[] EncodeUtf8(string text, bool withBom) {
            var bytes = new UTF8Encoding(false).GetBytes(text);
            if (!withBom) return bytes;
            var outB = new byte[bytes.Length + 3];
            outB[0] = 0xEF; outB[1] = 0xBB; outB[2] = 0xBF;
            Buffer.BlockCopy(bytes, 0, outB, 3, bytes.Length);
            return outB;
        }

        private static void EnsureCodePages() {
            GarvavelEncodings.EnsureRegistered();
        }

        /// <summary>
        /// Map each raw byte to a single char. Bytes the encoding cannot map (or that throw) become
        /// the private-use char U+E000|byte, which <see cref="EncodeLossless"/> writes back as the
        /// original byte. The first decode failure is reported as decode_fallback.
        /// </summary>
        private static string DecodeLossless(byte[] data, Encoding enc) {
            var sb = new StringBuilder(data.Length);
            bool fell = false;
            for (int i = 0; i < data.Length; i++) {
                byte b = data[i];
                bool exact = false;
                try {
                    var one = enc.GetChars(new[] { b });
                    // A U+FFFD result counts as unmappable, so the byte goes to the private-use
                    // range instead of being lost.
                    if (one.Length == 1 && one[0] != (char)0xFFFD) { sb.Append(one[0]); exact = true; }
                } catch (Exception ex) {
                    if (!fell) { fell = true; DiagError(DiagReason.decode_fallback, ex); }
                }
                // For example, byte 0x9F becomes U+E09F and is written back as 0x9F by
                // EncodeLossless.
                if (!exact) sb.Append((char)(0xE000 | b));
            }
            return sb.ToString();
        }

        private static byte[] EncodeLossless(string text, Encoding enc) {
            var ms = new MemoryStream();
            foreach (char ch in text) {
                // Chars in U+E000..U+E0FF are written as their low byte, which undoes the mapping
                // in DecodeLossless.
                if (ch >= 0xE000 && ch <= 0xE0FF) { ms.WriteByte((byte)(ch & 0xFF)); continue; }
                var part = enc.GetBytes(new[] { ch });
                ms.Write(part, 0, part.Length);
            }
            return ms.ToArray();
        }

        /// <summary>Detect CRLF vs LF from the first 4096 chars; ties count as CRLF.</summary>
        private static bool DetectCrlf(string text) {
            int sample = Math.Min(text.Length, 4096);
            int crlfCount = 0, loneLf = 0;
            // Looping to sample-1 keeps text[i+1] in range. A CRLF pair skips its LF so it is not
            // also counted as a lone LF.
            for (int i = 0; i < sample - 1; i++) {
                if (text[i] == '\r' && text[i+1] == '\n') { crlfCount++; i++; }
                else if (text[i] == '\n') loneLf++;
            }
            // Empty text or a tie gives CRLF.
            return crlfCount >= loneLf;  // default CRLF if ambiguous
        }
    }
}
