/*
 * Finds Hebrew typed on an English keyboard in the text entries of the active document's DXF
 * links. It places a Revit Text Note carrying the remapped Hebrew at each entry's position in the
 * active view. Each readable DXF with a matching ImportInstance becomes an OverlayBatch holding
 * the link transform, the unit scale and the entries HebrewTextRemapper flags as likely Hebrew.
 * Sample translations and a per-link report go to a confirm dialog. Only then are all notes
 * created inside one transaction, using the data already held in the batches.
 */
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IxMilia.Dxf;
using Garvavel.Core.Dwg;
using Garvavel.Core.Hebrew;
using Garvavel.Revit2024.Dwg;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// Instead of relying on the SHX font's glyph coverage, overlays native Revit Text Notes
/// that carry the remapped Hebrew (using <see cref="HebrewTextRemapper"/>) at the position
/// of each DXF text entry. The DWG/DXF links themselves are not changed; the notes can be
/// undone with Ctrl+Z.
///
/// Limitations:
/// - Only DXF links are covered; binary DWG links are skipped and reported. The text
///   entries come from <see cref="DxfTextExtractor"/>.
/// - The notes are created in the active view with the document's default Text Note type.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ApplyHebrewOverlayCommand : IExternalCommand
{
    // Marker stored in each created Text Note's Comments parameter so the overlay notes
    // can be told apart from user-authored notes.
    private const string OverlayTag = "Garvavel/HebrewOverlay";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiDoc = commandData.Application.ActiveUIDocument;
        var doc = uiDoc?.Document;
        if (doc is null)
        {
            VitTask.Notice("Garvavel — החל overlay עברית", "אין מסמך פעיל.");
            return Result.Cancelled;
        }

        var view = doc.ActiveView;
        // Text Notes cannot be placed in a 3D view, so the command stops before any scanning when
        // the active view is 3D or missing.
        if (view is null || view.ViewType == ViewType.ThreeD)
        {
            VitTask.Notice("Garvavel — החל overlay עברית",
                "פתח Plan/Section/RCP פעיל. אי-אפשר להוסיף Text Notes ב-3D view.");
            return Result.Cancelled;
        }

        var provider = new RevitDwgLinkProvider(doc);
        var scanner = new DwgLinkScanner(provider);
        var extractor = new DxfTextExtractor();

        var scanResults = scanner.Scan();
        var batches = new List<OverlayBatch>();
        int totalCandidates = 0;
        var skipReport = new StringBuilder();

        foreach (var r in scanResults)
        {
            // Every skipped or scanned link adds a line to skipReport. That report is shown in the
            // "nothing found" notice or as the confirm dialog's details. Links of any other format
            // are dropped without a line.
            if (!r.SourceExists) { skipReport.AppendLine($"• {r.Link.Name} — קובץ לא נמצא, דולג"); continue; }
            if (r.Format == DwgFileFormat.Dwg)
            {
                skipReport.AppendLine($"• {r.Link.Name} — DWG בינארי, דולג (יש להמיר ל-DXF)");
                continue;
            }
            if (r.Format != DwgFileFormat.Dxf) continue;

            string? extractError = null;
            var scan = extractor.TryExtract(r, out extractError);
            if (scan is null)
            {
                skipReport.AppendLine($"• {r.Link.Name} — DXF לא קריא: {extractError}");
                continue;
            }

            // The link's element id is resolved back to its ImportInstance because the placement
            // transform comes from it. A link whose instance is not found is reported and skipped.
            var imp = doc.GetElement(new ElementId(r.Link.ElementId)) as ImportInstance;
            if (imp is null) { skipReport.AppendLine($"• {r.Link.Name} — ImportInstance לא נמצא במסמך"); continue; }

            var tr = imp.GetTransform();
            // The scale from DXF drawing units is kept per batch and applied before the transform
            // in the creation loop.
            double unitScale = scan.UnitsToFeet;

            var candidates = new List<OverlayCandidate>();
            foreach (var entry in scan.Entries)
            {
                var remap = HebrewTextRemapper.Analyze(entry.Value);
                // Text the remapper does not judge to be Hebrew is left out entirely, so a link
                // with only ordinary text ends with the zero-candidates report line.
                if (!remap.IsLikelyHebrew) continue;
                candidates.Add(new OverlayCandidate(
                    original: remap.Original,
                    translated: remap.Translated,
                    x: entry.X,
                    y: entry.Y,
                    z: entry.Z,
                    height: entry.Height));
            }
            if (candidates.Count == 0)
            {
                skipReport.AppendLine($"• {r.Link.Name} — DXF · 0 מועמדים");
                continue;
            }

            batches.Add(new OverlayBatch(r.Link.Name, imp, tr, unitScale, candidates, scan.DrawingUnits));
            totalCandidates += candidates.Count;
            skipReport.AppendLine($"• {r.Link.Name} — DXF · {candidates.Count} מועמדים · units={scan.DrawingUnits}");
        }

        if (totalCandidates == 0)
        {
            VitTask.Notice("Garvavel — החל overlay עברית",
                "לא נמצאו טקסטים בעברית-מוקלדת-באנגלית בקישורי ה-DXF." +
                Environment.NewLine + Environment.NewLine + skipReport.ToString());
            return Result.Cancelled;
        }

        var preview = new StringBuilder();
        preview.AppendLine($"View פעיל: {view.Name}");
        preview.AppendLine($"קישורי DXF עם מועמדים: {batches.Count}");
        preview.AppendLine($"סה\"כ Text Notes שייווצרו: {totalCandidates}");
        preview.AppendLine();
        preview.AppendLine("דוגמאות תרגום (עד 10):");
        int shown = 0;
        foreach (var b in batches)
        {
            // Spreads at most ten samples across the links. With 3 batches each link shows up to
            // 10/3+1 = 4, and with 20 batches each shows 1. The shown counter stops the whole
            // preview at 10.
            foreach (var c in b.Candidates.Take(Math.Max(1, 10 / batches.Count + 1)))
            {
                preview.AppendLine($"  [{c.Original}]  →  [{c.Translated}]");
                if (++shown >= 10) break;
            }
            if (shown >= 10) break;
        }

        if (!VitTask.Confirm("Garvavel — החל overlay עברית",
            "יצירת Text Notes overlay על קישורי DXF",
            preview.ToString(),
            skipReport.ToString(),
            "ה-Notes ייווצרו ב-View הפעיל בלבד. הקישורים עצמם לא משתנים. ניתן לבטל ב-Ctrl+Z."))
            return Result.Cancelled;

        // Resolve a TextNoteType to use: the document's default Text Note type.
        var defaultNoteTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
        // Checked after the user confirms, so this case returns Result.Failed rather than
        // Cancelled; no note has been created yet.
        if (defaultNoteTypeId == ElementId.InvalidElementId)
        {
            VitTask.Notice("Garvavel — החל overlay עברית",
                "אין TextNoteType ברירת מחדל במסמך — צור Text type אחד והרץ שוב.");
            return Result.Failed;
        }

        int created = 0;
        int failed = 0;
        var failureLog = new StringBuilder();
        using (var tx = new Transaction(doc, "Garvavel — Hebrew overlay"))
        {
            // One transaction wraps every note, so a single Ctrl+Z removes the whole overlay.
            tx.Start();
            foreach (var b in batches)
            {
                foreach (var c in b.Candidates)
                {
                    try
                    {
                        // DXF coordinates are scaled first and then mapped through the link's
                        // transform. For example, with UnitScale 0.5 an entry at (20, 8, 0)
                        // becomes local (10, 4, 0) before the transform moves it into document
                        // coordinates.
                        var localPoint = new XYZ(
                            c.X * b.UnitScale,
                            c.Y * b.UnitScale,
                            c.Z * b.UnitScale);
                        var worldPoint = b.Transform.OfPoint(localPoint);

                        var note = TextNote.Create(doc, view.Id, worldPoint, c.Translated, defaultNoteTypeId);

                        // Stamp a marker so the overlay notes can be found later.
                        var commentParam = note.LookupParameter("Comments")
                            ?? note.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                        if (commentParam is not null && !commentParam.IsReadOnly)
                            commentParam.Set(OverlayTag + "|" + c.Original);

                        created++;
                    }
                    catch (Exception ex)
                    {
                        // A failing entry is counted and logged but does not stop the loop or undo
                        // notes already created. The transaction commits whatever succeeded.
                        failed++;
                        // Log lines stop being added once the log reaches 1500 characters, while
                        // failed keeps counting every failure.
                        if (failureLog.Length < 1500)
                            failureLog.AppendLine($"  [{c.Translated}] — {ex.GetType().Name}: {ex.Message}");
                    }
                }
            }
            tx.Commit();
        }

        var rep = new StringBuilder();
        rep.AppendLine($"Text Notes שנוצרו: {created}");
        if (failed > 0) rep.AppendLine($"כישלונות: {failed}");
        rep.AppendLine();
        rep.AppendLine("ה-Notes ממוקמים ב-coordinates של ה-DXF link.");
        rep.AppendLine("אם הם לא מעל הטקסט המקורי, ייתכן שצריך לתקן Z או scale —");
        rep.AppendLine("השתמש ב-Ctrl+Z כדי לבטל וחזור.");

        VitTask.Info(
            "Garvavel — החל overlay עברית",
            failed == 0 ? "Overlay הוחל" : "Overlay הוחל חלקית",
            rep.ToString(),
            failureLog.Length > 0 ? failureLog.ToString() : null);

        return Result.Succeeded;
    }

    /// <summary>
    /// Per-link data gathered during the scan and read back by the creation loop.
    /// </summary>
    private sealed class OverlayBatch
    {
        public OverlayBatch(string linkName, ImportInstance import, Transform transform,
                            double unitScale, List<OverlayCandidate> candidates, DxfUnits units)
        {
            LinkName = linkName; Import = import; Transform = transform;
            UnitScale = unitScale; Candidates = candidates; Units = units;
        }
        public string LinkName { get; }
        public ImportInstance Import { get; }
        public Transform Transform { get; }
        public double UnitScale { get; }
        public List<OverlayCandidate> Candidates { get; }
        public DxfUnits Units { get; }
    }

    /// <summary>
    /// One text entry to overlay: the original and remapped strings plus the entry's position in
    /// DXF units.
    /// </summary>
    private sealed class OverlayCandidate
    {
        public OverlayCandidate(string original, string translated, double x, double y, double z, double height)
        {
            Original = original; Translated = translated; X = x; Y = y; Z = z; Height = height;
        }
        public string Original { get; }
        public string Translated { get; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Height { get; }
    }
}
