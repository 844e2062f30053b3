/*
 * Reads TEXT and MTEXT entries from each readable ASCII DXF link and keeps those that
 * HebrewTextRemapper judges likely Hebrew. After one confirmation, it creates a TextNote with the
 * remapped text for each kept entry in the active view. Each link becomes an OverlayBatch holding
 * its ImportInstance transform and unit factor. A candidate's DXF coordinates are scaled to feet
 * and then mapped through that transform. Links that are missing, binary DWG, unreadable or
 * without an ImportInstance are listed in a report, which is shown with the confirmation or in the
 * no-candidate notice. All notes go in one transaction, and a note that fails is counted without
 * stopping the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Dwg;
using Garvavel.Core.Hebrew;
using Garvavel.Core.Licensing;
using Garvavel.Revit2024.Dwg;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands
{
    /// <summary>
    /// Garvavel — Hebrew · Draw Hebrew text over links (overlay)
    ///
    /// For each linked DXF, reads the TEXT / MTEXT entries that look like Hebrew typed
    /// on an English keyboard layout and places the Hebrew equivalent as a native Revit
    /// Text Note in the active view. The source DWG/DXF is never modified.
    ///
    /// Only DXF links are readable. A DWG-only link is reported and skipped.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ApplyHebrewOverlayCommand : IExternalCommand
    {
        // Text Notes placed by this command carry "<tag>|<original text>" in their
        // Comments parameter.
        private const string OverlayTag = "Garvavel/HebrewOverlay";

        /// <summary>
        /// Returns Cancelled when there is no document, the view is unusable, there are no
        /// candidates or the user declines. It returns Failed when no default text type exists, and
        /// Succeeded after the transaction commits, even if some notes failed.
        /// </summary>
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            var uiDoc  = commandData.Application.ActiveUIDocument;
            var doc    = uiDoc?.Document;
            if (doc is null)
            {
                VitTask.Notice("Garvavel — החל overlay עברית", "אין מסמך פעיל.");
                return Result.Cancelled;
            }

            // Resolve target view early — bail before the expensive scan if there is none.
            var view = doc.ActiveView;
            // Only a null or 3D view is rejected here; every other view type goes on to the scan.
            if (view is null || view.ViewType == ViewType.ThreeD)
            {
                VitTask.Notice("Garvavel — החל overlay עברית",
                    "פתח Plan/Section/RCP פעיל. אי-אפשר להוסיף Text Notes ב-3D view.");
                return Result.Cancelled;
            }

            var provider  = new RevitDwgLinkProvider(doc);
            var scanner   = new DwgLinkScanner(provider);
            var extractor = new DxfTextExtractor();

            var scan = scanner.Scan();

            // Per-DXF batch of (original, translated, x, y, z) candidates.
            var batches = new List<OverlayBatch>();
            int totalCandidates = 0;
            var readMessages = new StringBuilder();

            foreach (var sr in scan)
            {
                if (!sr.SourceExists)
                {
                    readMessages.AppendLine($"• {sr.Link.Name} — קובץ לא נמצא, דולג");
                    continue;
                }

                // Binary DWG gets a report line. Other non-DXF formats are dropped by the next
                // check without one.
                if (sr.Format == DwgFileFormat.DwgBinary)
                {
                    readMessages.AppendLine($"• {sr.Link.Name} — DWG בינארי, דולג (יש להמיר ל-DXF)");
                    continue;
                }

                if (sr.Format != DwgFileFormat.DxfAscii) continue;

                string? err;
                // err is only read when TryExtract returns null.
                var dxf = extractor.TryExtract(sr, out err);
                if (dxf is null)
                {
                    readMessages.AppendLine($"• {sr.Link.Name} — DXF לא קריא: {err}");
                    continue;
                }

                // The link's stored element id is looked up in this document. It must resolve to
                // an ImportInstance, because that instance's transform places the notes.
                var import = doc.GetElement(new ElementId(sr.Link.ElementId)) as ImportInstance;
                if (import is null)
                {
                    readMessages.AppendLine($"• {sr.Link.Name} — ImportInstance לא נמצא במסמך");
                    continue;
                }

                var transform = import.GetTransform();
                // Converts DXF drawing units to Revit's internal feet. For example, a factor of
                // 1/304.8 turns X = 3048 into 10 feet before the transform is applied.
                double unitToFeet = dxf.UnitsToFeet;

                var candidates = new List<OverlayCandidate>();
                foreach (var e in dxf.Entries)
                {
                    // Each entry is analysed on its own. Only entries flagged IsLikelyHebrew
                    // become candidates, keeping both the original and the translated text.
                    var rr = HebrewTextRemapper.Analyze(e.Value);
                    if (!rr.IsLikelyHebrew) continue;
                    candidates.Add(new OverlayCandidate(
                        rr.Original, rr.Translated,
                        e.X, e.Y, e.Z,
                        e.Height));
                }

                // A link with no candidates is reported but gets no batch, so batches.Count counts
                // only links that will produce notes.
                if (candidates.Count == 0)
                {
                    readMessages.AppendLine($"• {sr.Link.Name} — DXF · 0 מועמדים");
                    continue;
                }

                // Transform and scale are stored per batch because each link has its own placement
                // and units.
                batches.Add(new OverlayBatch(sr.Link.Name, import, transform, unitToFeet, candidates, dxf.DrawingUnits));
                totalCandidates += candidates.Count;
                readMessages.AppendLine($"• {sr.Link.Name} — DXF · {candidates.Count} מועמדים · units={dxf.DrawingUnits}");
            }

            if (totalCandidates == 0)
            {
                VitTask.Notice("Garvavel — החל overlay עברית",
                    "לא נמצאו טקסטים בעברית-מוקלדת-באנגלית בקישורי ה-DXF." + Environment.NewLine + Environment.NewLine + readMessages.ToString());
                return Result.Cancelled;
            }

            // Confirm
            var preview = new StringBuilder();
            preview.AppendLine($"View פעיל: {view.Name}");
            preview.AppendLine($"קישורי DXF עם מועמדים: {batches.Count}");
            preview.AppendLine($"סה\"כ Text Notes שייווצרו: {totalCandidates}");
            preview.AppendLine();

            // Show up to 10 before/after samples, spread across the links.
            preview.AppendLine("דוגמאות תרגום (עד 10):");
            int shown = 0;
            foreach (var b in batches)
            {
                // Each link shows up to 10 / batches.Count + 1 samples. With 3 links that is 10 /
                // 3 + 1 = 4 each, and the overall cap of 10 gives 4, 4 and 2. With 12 links it is
                // 1 each, so only the first 10 links appear.
                foreach (var c in Enumerable.Take(b.Candidates, Math.Max(1, 10 / batches.Count + 1)))
                {
                    preview.AppendLine($"  [{c.Original}]  →  [{c.Translated}]");
                    if (++shown >= 10) break;
                }
                // Stops the outer loop once the inner loop has reached the cap of 10.
                if (shown >= 10) break;
            }

            bool go = VitTask.Confirm("Garvavel — החל overlay עברית",
                "יצירת Text Notes overlay על קישורי DXF",
                preview.ToString(),
                readMessages.ToString(),
                "ה-Notes ייווצרו ב-View הפעיל בלבד. הקישורים עצמם לא משתנים. ניתן לבטל ב-Ctrl+Z.");
            if (!go) return Result.Cancelled;

            // The default text type is checked only after the user confirms. Without one, no
            // transaction is started and nothing is created.
            var textNoteTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            if (textNoteTypeId == ElementId.InvalidElementId)
            {
                VitTask.Notice("Garvavel — החל overlay עברית",
                    "אין TextNoteType ברירת מחדל במסמך — צור Text type אחד והרץ שוב.");
                return Result.Failed;
            }

            int created = 0;
            int failed = 0;
            var failureNotes = new StringBuilder();

            // One transaction holds every note, so a single undo removes the whole overlay.
            using (var tx = new Transaction(doc, "Garvavel — Hebrew overlay"))
            {
                tx.Start();
                foreach (var batch in batches)
                {
                    foreach (var c in batch.Candidates)
                    {
                        try
                        {
                            // Scaling comes before OfPoint because the link transform works in
                            // Revit feet, not DXF units.
                            var location = new XYZ(
                                c.X * batch.UnitScale,
                                c.Y * batch.UnitScale,
                                c.Z * batch.UnitScale);
                            var transformed = batch.Transform.OfPoint(location);

                            var noteHe  = TextNote.Create(doc, view.Id, transformed, c.Translated, textNoteTypeId);

                            // Comments is looked up by name first, then by the built-in parameter.
                            // The tag is written only when a writable parameter is found, but the
                            // note counts as created either way.
                            var pHe = noteHe.LookupParameter("Comments") ?? noteHe.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                            if (pHe is not null && !pHe.IsReadOnly) pHe.Set(OverlayTag + "|" + c.Original);
                            created++;
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            // The length is checked before appending, so the failure text can go
                            // past 1500 characters by one line. After that, further failures are
                            // only counted.
                            if (failureNotes.Length < 1500)
                                failureNotes.AppendLine($"  [{c.Translated}] — {ex.GetType().Name}: {ex.Message}");
                        }
                    }
                }
                // The transaction commits even when some notes failed, so the notes already
                // created are kept.
                tx.Commit();
            }

            var summary = new StringBuilder();
            summary.AppendLine($"Text Notes שנוצרו: {created}");
            if (failed > 0) summary.AppendLine($"כישלונות: {failed}");
            summary.AppendLine();
            summary.AppendLine("ה-Notes ממוקמים ב-coordinates של ה-DXF link.");
            summary.AppendLine("אם הם לא מעל הטקסט המקורי, ייתכן שצריך לתקן Z או scale —");
            summary.AppendLine("השתמש ב-Ctrl+Z כדי לבטל וחזור.");

            VitTask.Info("Garvavel — החל overlay עברית",
                failed == 0 ? "Overlay הוחל" : "Overlay הוחל חלקית",
                summary.ToString(),
                failureNotes.Length > 0 ? failureNotes.ToString() : null,
                null);

            return Result.Succeeded;
        }

        // ---------- internals ----------

        private sealed class OverlayBatch
        {
            /// <summary>
            /// Per-link bundle built during the scan and read back inside the transaction;
            /// Candidates keeps extraction order.
            /// </summary>
            public OverlayBatch(
                string linkName,
                ImportInstance import,
                Transform transform,
                double unitScale,
                List<OverlayCandidate> candidates,
                IxMilia.Dxf.DxfUnits units)
            {
                LinkName   = linkName;
                Import     = import;
                Transform  = transform;
                UnitScale  = unitScale;
                Candidates = candidates;
                Units      = units;
            }

            public string LinkName { get; }
            public ImportInstance Import { get; }
            public Transform Transform { get; }
            public double UnitScale { get; }
            public List<OverlayCandidate> Candidates { get; }
            public IxMilia.Dxf.DxfUnits Units { get; }
        }

        /// <summary>
        /// One remapped text entry. X, Y and Z are still in DXF drawing units, not feet.
        /// </summary>
        private sealed class OverlayCandidate
        {
            public OverlayCandidate(string original, string translated, double x, double y, double z,
                double height)
            {
                Original   = original;
                Translated = translated;
                X = x; Y = y; Z = z;
                Height = height;
            }

            public string Original { get; }
            public string Translated { get; }
            public double X { get; }
            public double Y { get; }
            public double Z { get; }
            public double Height { get; }
        }
    }
}
