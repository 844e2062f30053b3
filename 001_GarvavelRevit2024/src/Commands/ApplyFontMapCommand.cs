/*
 * Finds the SHX font names used by the active document's readable ASCII DXF links, gets a TTF
 * recommendation for each, and writes new or updated font-map entries after one confirmation. The
 * names pass from the scanner to the detector, then to the recommender, and then to the writer.
 * Before anything is written, the map on disk is read once so that each font can be sorted as add,
 * update or skip for the preview. The counts in the final report come from the writer's
 * ApplyResult, not from the preview counters. So they show what Apply actually did.
 */
using System;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Dwg;
using Garvavel.Core.Fonts;
using Garvavel.Core.Licensing;
using Garvavel.Revit2024.Dwg;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands
{
    /// <summary>
    /// Garvavel — Fonts · Apply font fixes
    ///
    /// Flow:
    ///   1. Resolve the document's DWG/DXF link candidates via the provider scanner.
    ///   2. Parse each DXF, collecting the SHX font names actually referenced.
    ///   3. Ask the recommender for a candidate per missing SHX.
    ///   4. Show a single confirmation dialog summarising the map entries that
    ///      WOULD be written. The user is asked once, not per row.
    ///   5. On Yes, back up the existing shxfontmap.txt and then write the
    ///      changes. Existing user mappings are never overwritten.
    ///   6. Revit picks up changes lazily. To force a refresh the user uses
    ///      Manage Links → Reload on any already-open link.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class ApplyFontMapCommand : IExternalCommand
    {
        /// <summary>
        /// Returns Cancelled on every early exit that writes nothing: no document, no SHX names,
        /// nothing to add or update, or the user says no. It returns Failed only when Apply throws,
        /// and Succeeded once Apply has run.
        /// </summary>
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            var doc = commandData.Application.ActiveUIDocument?.Document;
            if (doc is null)
            {
                VitTask.Notice("Garvavel — החל תיקון פונטים", "אין מסמך פעיל.");
                return Result.Cancelled;
            }

            var provider = new RevitDwgLinkProvider(doc);
            var scanner = new DwgLinkScanner(provider);
            var detector = new TextStyleDetector();

            // 1–2. Collect every SHX font name referenced across DXF links.
            var scan = scanner.Scan();
            // A case-insensitive sorted set, so "ROMANS" and "romans" count as one name and the
            // preview lists fonts in a stable order.
            var referenced = new System.Collections.Generic.SortedSet<string>(
                System.StringComparer.OrdinalIgnoreCase);
            int dxfsScanned = 0;
            foreach (var s in scan)
            {
                // Missing files and any format other than ASCII DXF are skipped without a message.
                // They still count in scan.Count but not in dxfsScanned, so the notice can read,
                // for example, 5 links scanned, 2 readable DXF.
                if (!s.SourceExists) continue;
                if (s.Format != DwgFileFormat.DxfAscii) continue;

                var textScan = detector.Detect(s);
                // A null detection result counts as unreadable and is not added to dxfsScanned.
                if (textScan is null) continue;
                dxfsScanned++;

                foreach (var n in textScan.ShxFontNames) referenced.Add(n);
            }
            if (referenced.Count == 0)
            {
                VitTask.Notice("Garvavel — החל תיקון פונטים",
                    "לא נמצאו פונטי SHX בקישורי DWG/DXF במסמך הפעיל."
                  + Environment.NewLine + Environment.NewLine
                  + $"(נסרקו {scan.Count} קישורים, {dxfsScanned} מהם DXF קריא.)");
                return Result.Cancelled;
            }

            // 3. Run recommender over the referenced set.
            var recommender = new FontRecommender();
            // The recommender gets the de-duplicated set, so each font appears once in the preview
            // and in Apply.
            var all = recommender.RecommendAll(referenced);

            // 4. Read current map to make the diff visible (added vs already-present).
            string mapPath = ShxFontMapWriter.DefaultMapPath();
            var writer = new ShxFontMapWriter();
            // The map is only read here. It lets each row be classified against what is already on
            // disk before the user confirms.
            var current = writer.Read(mapPath);

            var sb = new StringBuilder();
            int willAdd = 0;
            int willUpdate = 0;
            int keptUser = 0;
            int skippedNoRec = 0;
            foreach (var r in all)
            {
                var existing = current.GetFont(r.ShxFont);
                // IsManaged tells entries this tool manages apart from hand-written user entries.
                // That decides between update and keep.
                bool wasManaged = current.IsManaged(r.ShxFont);

                string action;
                // Order matters. A missing recommendation wins even if a mapping exists; then an
                // unmanaged existing mapping is kept; then a managed one is updated; anything else
                // is added. For example, a font with a managed mapping and a recommendation lands
                // in willUpdate.
                if (!r.HasRecommendation)
                {
                    action = "דלג — אין המלצה";
                    skippedNoRec++;
                }
                else if (existing is not null && !wasManaged)
                {
                    action = $"דלג — קיים מיפוי משתמש ({existing})";
                    keptUser++;
                }
                else if (existing is not null && wasManaged)
                {
                    action = $"עדכון — {existing} → {r.RecommendedTtf}";
                    willUpdate++;
                }
                else
                {
                    action = $"הוספה — {r.RecommendedTtf}";
                    willAdd++;
                }

                // sb collects the per-font detail shown as the dialog's expandable text; summary
                // below holds only the counts.
                sb.AppendLine($"• {r.ShxFont}  →  {action}");
                sb.AppendLine($"    {r.Reason}");
            }

            var summary = new StringBuilder();
            summary.AppendLine("קובץ יעד: " + mapPath);
            summary.AppendLine();
            summary.AppendLine($"לתוספת: {willAdd}");
            summary.AppendLine($"לעדכון: {willUpdate}");
            summary.AppendLine($"לדילוג (כבר ממופה ע\"י המשתמש): {keptUser}");
            summary.AppendLine($"לדילוג (אין המלצה): {skippedNoRec}");

            // When every row is a skip, the counts are shown as information and the command exits
            // without asking or writing.
            if (willAdd == 0 && willUpdate == 0)
            {
                VitTask.Info("Garvavel — החל תיקון פונטים",
                    "אין שינוי לבצע",
                    summary.ToString(),
                    sb.ToString(),
                    null);
                return Result.Cancelled;
            }

            // 5. Confirm.
            bool yes = VitTask.Confirm("Garvavel — החל תיקון פונטים",
                "החלת תיקון על קובץ shxfontmap.txt",
                summary.ToString(),
                sb.ToString(),
                "גיבוי אוטומטי ייווצר באותה תיקייה לפני הכתיבה.");
            if (!yes) return Result.Cancelled;

            // 6. Apply.
            ApplyResult applied;
            try
            {
                // The same recommendation list that built the preview is passed to Apply.
                applied = writer.Apply(mapPath, all);
            }
            catch (Exception ex)
            {
                VitTask.Notice("Garvavel — החל תיקון פונטים",
                    "כתיבה ל-shxfontmap.txt נכשלה:"
                  + Environment.NewLine + Environment.NewLine + ex.Message);
                return Result.Failed;
            }

            var outcome = new StringBuilder();
            // The labels treat FileWritten false as all recommendations already in place, and a
            // null BackupPath as no earlier file.
            outcome.AppendLine("נכתב: " + (applied.FileWritten ? "כן" : "לא — כל ההמלצות כבר היו במקומן"));
            outcome.AppendLine("גיבוי: " + (applied.BackupPath ?? "(לא נדרש — הקובץ לא היה קיים)"));
            outcome.AppendLine();
            int added = 0, updated = 0, skipped = 0;
            // Recounted from the writer's entries. Any status other than Added or Updated counts
            // as skipped.
            foreach (var e in applied.Entries)
            {
                switch (e.Status)
                {
                    case ApplyEntryStatus.Added:    added++;   break;
                    case ApplyEntryStatus.Updated:  updated++; break;
                    default:                        skipped++; break;
                }
            }
            outcome.AppendLine($"נוסף: {added} · עודכן: {updated} · דולג: {skipped}");

            VitTask.Info("Garvavel — החל תיקון פונטים",
                "התיקון הוחל",
                outcome.ToString(),
                "להפעלת השינוי בקישורים פתוחים:" + Environment.NewLine
              + "  Manage → Manage Links → CAD → בחר את הקישור → Reload" + Environment.NewLine
              + "(Revit קורא את shxfontmap.txt בזמן טעינת הקישור — לא דורש הפעלה מחדש של Revit.)",
                null);

            // Succeeded is returned even when Apply wrote no file.
            return Result.Succeeded;
        }
    }
}
