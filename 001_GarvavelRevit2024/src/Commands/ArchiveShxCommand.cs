/*
 * Moves SHX files out of the active document's DWG/DXF link folders after showing a preview and
 * asking once. ShxArchiveService.Plan builds the preview from the scan result. After confirmation,
 * Move is called with the same scan result, not the plan, so the service decides at that moment
 * which files it moves. The per-file statuses that Move returns are counted into moved, skipped
 * and failed for the final report.
 */
using System;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Dwg;
using Garvavel.Core.Licensing;
using Garvavel.Revit2024.Dwg;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands
{
    /// <summary>
    /// Garvavel — Fonts · Move SHX to archive (fix now)
    ///
    /// Moves the SHX files found in the DWG/DXF link folders into a
    /// _garvavel-shx-archive subfolder of each folder. RestoreShxCommand
    /// moves them back. After the move the user reloads each link.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class ArchiveShxCommand : IExternalCommand
    {
        /// <summary>
        /// Returns Cancelled when there is no document, no SHX file is found or the user declines.
        /// Otherwise it returns Succeeded, even when some moves failed.
        /// </summary>
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            var doc = commandData.Application.ActiveUIDocument?.Document;
            if (doc is null)
            {
                VitTask.Notice("Garvavel — הזז SHX לארכיון", "אין מסמך פעיל.");
                return Result.Cancelled;
            }

            var provider = new RevitDwgLinkProvider(doc);
            var scanner = new DwgLinkScanner(provider);
            var archive = new ShxArchiveService();

            var scan = scanner.Scan();
            // Plan only lists folders and files for the preview; moving happens in Move after
            // confirmation.
            var plan = archive.Plan(scan);

            if (plan.ShxFiles.Count == 0)
            {
                VitTask.Notice("Garvavel — הזז SHX לארכיון",
                    "לא נמצאו קבצי SHX בתיקיות של קישורי DWG/DXF במסמך הפעיל."
                  + Environment.NewLine + Environment.NewLine
                  + $"(נסרקו {plan.LinkFolders.Count} תיקיות.)");
                return Result.Cancelled;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"תיקיות קישור: {plan.LinkFolders.Count}");
            sb.AppendLine($"קבצי SHX להזזה: {plan.ShxFiles.Count}");
            sb.AppendLine();
            sb.AppendLine("הקבצים יועברו לתת-תיקייה _garvavel-shx-archive בכל תיקייה.");
            sb.AppendLine("הפעולה הפיכה — לחץ \"החזר SHX\" כדי להחזיר.");

            // Show the first 80 with full paths. Beyond that, summary suffices.
            var preview = new StringBuilder();
            // Lists at most 80 paths. For example, 95 files give 80 path lines and a closing line
            // for the other 15.
            foreach (var p in plan.ShxFiles.Take(80)) preview.AppendLine("  " + p);
            if (plan.ShxFiles.Count > 80) preview.AppendLine($"  ...ועוד {plan.ShxFiles.Count - 80} קבצים");

            bool go = VitTask.Confirm("Garvavel — הזז SHX לארכיון",
                "הזזת SHX לארכיון",
                sb.ToString(), preview.ToString(),
                "לאחר ההזזה: Manage → Manage Links → Reload לכל קישור.");
            if (!go) return Result.Cancelled;

            // Only reached after the user confirms.
            var entries = archive.Move(scan);

            int moved = 0, failed = 0, skipped = 0;
            var failures = new StringBuilder();
            foreach (var e in entries)
            {
                switch (e.Status)
                {
                    case ShxArchiveStatus.Moved:       moved++;   break;
                    // Failures keep their source path and error for the detail text. Any status
                    // other than Moved or Failed counts as skipped.
                    case ShxArchiveStatus.Failed:      failed++;  failures.AppendLine($"  {e.SourcePath}: {e.Error}"); break;
                    default:                            skipped++; break;
                }
            }

            var summary = new StringBuilder();
            summary.AppendLine($"הועברו: {moved}");
            summary.AppendLine($"דולגו: {skipped}");
            if (failed > 0) summary.AppendLine($"כישלונות: {failed}");
            summary.AppendLine();
            summary.AppendLine("הצעד הבא: Manage → Manage Links → בחר קישור → Reload.");
            summary.AppendLine("הטקסט בקישור אמור להופיע בעברית קריאה.");

            VitTask.Info("Garvavel — הזז SHX לארכיון",
                failed == 0 ? "הזזה הושלמה" : "הזזה הושלמה חלקית",
                summary.ToString(),
                failures.Length > 0 ? failures.ToString() : null,
                null);

            // Succeeded is returned even when some moves failed; the failures appear only in the
            // report.
            return Result.Succeeded;
        }
    }
}
