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
    /// Garvavel — Fonts · Restore SHX from archive (fix now)
    ///
    /// Counterpart of ArchiveShxCommand. Reads every file in each
    /// _garvavel-shx-archive subfolder under the link folders and moves it
    /// back to the parent directory. Files that already exist in the parent
    /// with the same name are SKIPPED, not overwritten — the user must
    /// resolve name conflicts manually.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class RestoreShxCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            var doc = commandData.Application.ActiveUIDocument?.Document;
            if (doc is null)
            {
                VitTask.Notice("Garvavel — החזר SHX", "אין מסמך פעיל.");
                return Result.Cancelled;
            }

            var provider = new RevitDwgLinkProvider(doc);
            var scanner = new DwgLinkScanner(provider);
            var archive = new ShxArchiveService();

            var scan = scanner.Scan();
            // Restore runs without a confirmation step; existing same-name files in the parent are
            // left in place and reported as skipped.
            var entries = archive.Restore(scan);

            int restored = 0, skipped = 0, failed = 0;
            var failures = new StringBuilder();
            foreach (var e in entries)
            {
                switch (e.Status)
                {
                    case ShxArchiveStatus.Restored: restored++; break;
                    case ShxArchiveStatus.Failed:   failed++;   failures.AppendLine($"  {e.SourcePath}: {e.Error}"); break;
                    default:                         skipped++;  break;
                }
            }

            // The empty check comes after counting; with no entries every counter is zero and only
            // the notice is shown.
            if (entries.Count == 0)
            {
                VitTask.Notice("Garvavel — החזר SHX",
                    "אין קבצים בארכיב _garvavel-shx-archive בתיקיות הקישורים.");
                return Result.Cancelled;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"הוחזרו: {restored}");
            if (skipped > 0) sb.AppendLine($"דולגו (קובץ עם אותו שם קיים): {skipped}");
            if (failed > 0) sb.AppendLine($"כישלונות: {failed}");

            VitTask.Info("Garvavel — החזר SHX",
                failed == 0 ? "השחזור הושלם" : "השחזור הושלם חלקית",
                sb.ToString(),
                failures.Length > 0 ? failures.ToString() : null,
                null);

            return Result.Succeeded;
        }
    }
}
