/*
 * Moves archived SHX files back out of the archive folders under the active document's link
 * folders, without a confirmation step. Links from the scan go straight to
 * ShxArchiveService.Restore. Its per-file entries are tallied into restored, skipped and failed
 * counts for the closing report.
 */
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Dwg;
using Garvavel.Revit2024.Dwg;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// Move every file back out of every <c>_garvavel-shx-archive</c> folder under the link
/// folders of the active document. The inverse of <see cref="ArchiveShxCommand"/>; safe to
/// run when nothing has been archived (no-op).
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class RestoreShxCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiDoc = commandData.Application.ActiveUIDocument;
        var doc = uiDoc?.Document;
        if (doc is null)
        {
            VitTask.Notice("Garvavel — החזר SHX", "אין מסמך פעיל.");
            return Result.Cancelled;
        }

        var provider = new RevitDwgLinkProvider(doc);
        var scanner = new DwgLinkScanner(provider);
        var service = new ShxArchiveService();

        var scanResults = scanner.Scan();
        // Restore runs immediately on the scan results. The returned entries describe what has
        // already happened, not a plan.
        var entries = service.Restore(scanResults);

        int restored = 0, skipped = 0, failed = 0;
        var failureLog = new StringBuilder();
        foreach (var e in entries)
        {
            switch (e.Status)
            {
                case ShxArchiveStatus.Restored: restored++; break;
                case ShxArchiveStatus.Error:
                    failed++;
                    failureLog.AppendLine($"  {e.SourcePath}: {e.Error}");
                    break;
                // Any status other than Restored and Error counts as skipped. The report describes
                // this case as a file with the same name already being present.
                default: skipped++; break;
            }
        }

        // Checked after tallying. With no entries at all, the command ends as Cancelled instead of
        // showing a report.
        if (entries.Count == 0)
        {
            VitTask.Notice("Garvavel — החזר SHX",
                "אין קבצים בארכיב _garvavel-shx-archive בתיקיות הקישורים.");
            return Result.Cancelled;
        }

        var rep = new StringBuilder();
        rep.AppendLine($"הוחזרו: {restored}");
        if (skipped > 0) rep.AppendLine($"דולגו (קובץ עם אותו שם קיים): {skipped}");
        if (failed > 0) rep.AppendLine($"כישלונות: {failed}");

        VitTask.Info(
            "Garvavel — החזר SHX",
            failed == 0 ? "השחזור הושלם" : "השחזור הושלם חלקית",
            rep.ToString(),
            failureLog.Length > 0 ? failureLog.ToString() : null);

        // Succeeded is returned even when some files failed; the failures appear only in the
        // dialog details.
        return Result.Succeeded;
    }
}
