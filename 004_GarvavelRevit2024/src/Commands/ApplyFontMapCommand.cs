/*
 * Collects the SHX font names used by the active document's readable DXF links, asks
 * FontRecommender for a TTF substitute for each, and writes them into the shxfontmap file. Scan
 * results feed TextStyleDetector, and the names it finds go to the recommender. The existing map
 * is read once to preview what each font would get. Only after the user confirms does
 * ShxFontMapWriter.Apply write the file. The final counts come from Apply's own entries, so they
 * can differ from the preview. The Revit document itself is not changed.
 */
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Dwg;
using Garvavel.Core.Fonts;
using Garvavel.Revit2024.Dwg;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// Scans the active document's DWG/DXF links, detects SHX font names, recommends TTF
/// replacements, and merges them into the per-user <c>.\fonts\shxfontmap.txt</c>
/// (with automatic backup).
///
/// Revit only reads <c>.\fonts\shxfontmap.txt</c> at link load time. The change does not
/// affect already-loaded links, so the report ends with a hint to reload them.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class ApplyFontMapCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiDoc = commandData.Application.ActiveUIDocument;
        var doc = uiDoc?.Document;
        if (doc is null)
        {
            VitTask.Notice("Garvavel — החל תיקון פונטים", "אין מסמך פעיל.");
            return Result.Cancelled;
        }

        var provider = new RevitDwgLinkProvider(doc);
        var scanner = new DwgLinkScanner(provider);
        var detector = new TextStyleDetector();

        var scanResults = scanner.Scan();
        // Case-insensitive and sorted, so ROMANS and romans collapse into one entry and the
        // preview lists fonts alphabetically.
        var fontNames = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        int scannedDxf = 0;

        foreach (var r in scanResults)
        {
            // Only DXF links whose source file exists are read, so binary DWG and missing files
            // add no names. scannedDxf counts only the links the detector could parse.
            if (!r.SourceExists || r.Format != DwgFileFormat.Dxf) continue;
            var style = detector.Detect(r);
            if (style is null) continue;
            scannedDxf++;
            foreach (var name in style.ShxFontNames) fontNames.Add(name);
        }

        if (fontNames.Count == 0)
        {
            VitTask.Notice("Garvavel — החל תיקון פונטים",
                "לא נמצאו פונטי SHX בקישורי DWG/DXF במסמך הפעיל." +
                Environment.NewLine + Environment.NewLine +
                $"(נסרקו {scanResults.Count} קישורים, {scannedDxf} מהם DXF קריא.)");
            return Result.Cancelled;
        }

        var recommender = new FontRecommender();
        var recommendations = recommender.RecommendAll(fontNames);

        var mapPath = ShxFontMapWriter.DefaultMapPath();
        var writer = new ShxFontMapWriter();
        var existing = writer.Read(mapPath);

        // Pre-build a per-font status block so the user sees exactly what's about to happen.
        var preview = new StringBuilder();
        int addCount = 0, updateCount = 0, manualSkipCount = 0, noRecCount = 0;
        foreach (var rec in recommendations)
        {
            // The order of the checks matters. No recommendation is tested first. Then an entry
            // that exists but is not managed (user-authored) is left alone, a managed entry is
            // updated, and an absent one is added. For example, a font already mapped by hand
            // counts as a manual skip even when a recommendation exists.
            string? currentTtf = existing.GetFont(rec.ShxFont);
            bool isManaged = existing.IsManaged(rec.ShxFont);
            string action;
            if (!rec.HasRecommendation)
            {
                action = "דלג — אין המלצה";
                noRecCount++;
            }
            else if (currentTtf is not null && !isManaged)
            {
                action = "דלג — קיים מיפוי משתמש (" + currentTtf + ")";
                manualSkipCount++;
            }
            else if (currentTtf is not null && isManaged)
            {
                action = "עדכון — " + currentTtf + " → " + rec.RecommendedTtf;
                updateCount++;
            }
            else
            {
                action = "הוספה — " + rec.RecommendedTtf;
                addCount++;
            }
            preview.AppendLine($"• {rec.ShxFont}  →  {action}");
            preview.AppendLine($"    {rec.Reason}");
        }

        var header = new StringBuilder();
        header.AppendLine($"קובץ יעד: {mapPath}");
        header.AppendLine();
        header.AppendLine($"לתוספת: {addCount}");
        header.AppendLine($"לעדכון: {updateCount}");
        header.AppendLine($"לדילוג (כבר ממופה ע\"י המשתמש): {manualSkipCount}");
        header.AppendLine($"לדילוג (אין המלצה): {noRecCount}");

        // Only additions and updates count as changes. If every font is skipped, the summary is
        // shown without a confirm step and nothing is written.
        bool anyChange = addCount > 0 || updateCount > 0;
        if (!anyChange)
        {
            VitTask.Info("Garvavel — החל תיקון פונטים",
                "אין שינוי לבצע", header.ToString(), preview.ToString());
            return Result.Cancelled;
        }

        if (!VitTask.Confirm("Garvavel — החל תיקון פונטים",
            "החלת תיקון על קובץ shxfontmap.txt",
            header.ToString(), preview.ToString(),
            "גיבוי אוטומטי ייווצר באותה תיקייה לפני הכתיבה."))
            return Result.Cancelled;

        ApplyResult applyResult;
        try
        {
            // Any exception from Apply ends the command with Result.Failed and shows its message;
            // no report is built.
            applyResult = writer.Apply(mapPath, recommendations);
        }
        catch (Exception ex)
        {
            VitTask.Notice("Garvavel — החל תיקון פונטים",
                "כתיבה ל-shxfontmap.txt נכשלה:" + Environment.NewLine + Environment.NewLine + ex.Message);
            return Result.Failed;
        }

        var rep = new StringBuilder();
        rep.AppendLine($"נכתב: {(applyResult.FileWritten ? "כן" : "לא — כל ההמלצות כבר היו במקומן")}");
        // A null BackupPath is shown as no backup taken.
        rep.AppendLine($"גיבוי: {applyResult.BackupPath ?? "(לא נדרש — הקובץ לא היה קיים)"}");
        rep.AppendLine();

        int added = 0, updated = 0, skipped = 0;
        foreach (var entry in applyResult.Entries)
        {
            switch (entry.Status)
            {
                case ApplyEntryStatus.Added: added++; break;
                case ApplyEntryStatus.UpdatedManaged: updated++; break;
                // Every status other than Added and UpdatedManaged falls into skipped.
                default: skipped++; break;
            }
        }
        rep.AppendLine($"נוסף: {added} · עודכן: {updated} · דולג: {skipped}");

        VitTask.Info("Garvavel — החל תיקון פונטים",
            "התיקון הוחל",
            rep.ToString(),
            "להפעלת השינוי בקישורים פתוחים:" + Environment.NewLine +
            "  Manage → Manage Links → CAD → בחר את הקישור → Reload" + Environment.NewLine +
            "(Revit קורא את shxfontmap.txt בזמן טעינת הקישור — לא דורש הפעלה מחדש של Revit.)");
        return Result.Succeeded;
    }
}
