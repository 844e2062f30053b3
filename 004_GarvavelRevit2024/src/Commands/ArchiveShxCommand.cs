using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Dwg;
using Garvavel.Revit2024.Dwg;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// Move every <c>.shx</c> file inside the link folders of the active document into a
/// sub-folder named <c>_garvavel-shx-archive</c>. The DWG/DXF files stay in place; only
/// the SHX font files are moved aside, so Revit falls back to <c>.\fonts\shxfontmap.txt</c>
/// when the links are reloaded. The move can be undone with <see cref="RestoreShxCommand"/>.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class ArchiveShxCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiDoc = commandData.Application.ActiveUIDocument;
        var doc = uiDoc?.Document;
        if (doc is null)
        {
            VitTask.Notice("Garvavel — הזז SHX לארכיון", "אין מסמך פעיל.");
            return Result.Cancelled;
        }

        var provider = new RevitDwgLinkProvider(doc);
        var scanner = new DwgLinkScanner(provider);
        var service = new ShxArchiveService();

        var scanResults = scanner.Scan();
        // Plan only lists the SHX files that would move, for the preview. The move
        // scans the folders again rather than working from this plan.
        var plan = service.Plan(scanResults);

        if (plan.ShxFiles.Count == 0)
        {
            VitTask.Notice("Garvavel — הזז SHX לארכיון",
                "לא נמצאו קבצי SHX בתיקיות של קישורי DWG/DXF במסמך הפעיל." +
                Environment.NewLine + Environment.NewLine +
                $"(נסרקו {plan.LinkFolders.Count} תיקיות.)");
            return Result.Cancelled;
        }

        var preview = new StringBuilder();
        preview.AppendLine($"תיקיות קישור: {plan.LinkFolders.Count}");
        preview.AppendLine($"קבצי SHX להזזה: {plan.ShxFiles.Count}");
        preview.AppendLine();
        preview.AppendLine("הקבצים יועברו לתת-תיקייה _garvavel-shx-archive בכל תיקייה.");
        preview.AppendLine("הפעולה הפיכה — לחץ \"החזר SHX\" כדי להחזיר.");

        var details = new StringBuilder();
        foreach (var f in plan.ShxFiles.Take(80))
            details.AppendLine("  " + f);
        if (plan.ShxFiles.Count > 80)
            details.AppendLine($"  ...ועוד {plan.ShxFiles.Count - 80} קבצים");

        if (!VitTask.Confirm("Garvavel — הזז SHX לארכיון",
            "הזזת SHX לארכיון", preview.ToString(), details.ToString(),
            "לאחר ההזזה: Manage → Manage Links → Reload לכל קישור."))
            return Result.Cancelled;

        // Files added or removed after the preview are handled by Move's own scan, so the final
        // counts can differ from plan.ShxFiles.Count.
        var entries = service.Move(scanResults);

        int moved = 0, skipped = 0, failed = 0;
        var failureLog = new StringBuilder();
        foreach (var e in entries)
        {
            switch (e.Status)
            {
                case ShxArchiveStatus.Moved: moved++; break;
                case ShxArchiveStatus.Error:
                    failed++;
                    failureLog.AppendLine($"  {e.SourcePath}: {e.Error}");
                    break;
                // Every status other than Moved or Failed counts as skipped.
                default: skipped++; break;
            }
        }

        var rep = new StringBuilder();
        rep.AppendLine($"הועברו: {moved}");
        rep.AppendLine($"דולגו: {skipped}");
        if (failed > 0) rep.AppendLine($"כישלונות: {failed}");
        rep.AppendLine();
        rep.AppendLine("הצעד הבא: Manage → Manage Links → בחר קישור → Reload.");
        rep.AppendLine("הטקסט בקישור אמור להופיע בעברית קריאה.");

        VitTask.Info(
            "Garvavel — הזז SHX לארכיון",
            failed == 0 ? "הזזה הושלמה" : "הזזה הושלמה חלקית",
            rep.ToString(),
            failureLog.Length > 0 ? failureLog.ToString() : null);

        return Result.Succeeded;
    }
}
