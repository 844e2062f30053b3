/*
 * Scans the active document's CAD links with DwgLinkScanner and sorts each result into missing,
 * binary DWG, unrecognized, unreadable DXF or readable DXF. Readable DXFs go through
 * TextStyleDetector, and their SHX font names are merged into one case-insensitive sorted set. The
 * per-link lines become the expandable details, and the counts and font list become the summary of
 * a single VitTask.Info alert. The transaction mode is read-only, and nothing in the document is
 * changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Dwg;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// Garvavel — Scan Fonts command (Ribbon Settings panel): scans the current
/// document's CAD links, detects DXF text styles, and lists every .shx font distinctly.
///
/// <para>The output — an alert (title / attribution / result lines) with the full
/// report in the expandable details pane.</para>
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class ScanFontsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        Document? doc = commandData.Application.ActiveUIDocument?.Document;
        // With no active document the command shows a notice and returns Failed, so nothing is
        // scanned.
        if (doc == null)
        {
            VitTask.Notice("Garvavel — סריקת פונטים", "אין מסמך פעיל.");
            return Result.Failed;
        }
        var provider = new Garvavel.Revit2024.Dwg.RevitDwgLinkProvider(doc);
        var scanner = new DwgLinkScanner(provider);
        var detector = new TextStyleDetector();
        IReadOnlyList<DwgScanResult> results = scanner.Scan();
        // OrdinalIgnoreCase both sorts and deduplicates, so "txt.shx" from one link and "TXT.SHX"
        // from another count as one font; the first spelling added is the one listed.
        var shxSet = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // Unrecognized formats and unreadable DXFs add to none of these counters, so their sum can
        // be lower than results.Count.
        int dxfOK = 0, dwgBinary = 0, missing = 0;
        var lineByLine = new StringBuilder();
        foreach (DwgScanResult r in results)
        {
            string name = r.Link.Name;
            string path = r.Link.SourcePath;
            // A null or empty source path shows a placeholder in brackets instead of a file name.
            string displayPath = path != null && path.Length > 0 ? Path.GetFileName(path) : "(ללא קובץ)";
            // The existence check comes before the format checks, so a missing DWG is counted as
            // missing, not as binary.
            if (!r.SourceExists)
            {
                missing++;
                lineByLine.AppendLine($"• {name} — קובץ לא נמצא  [{displayPath}]");
                continue;
            }
            if (r.Format == DwgFileFormat.Dwg)
            {
                dwgBinary++;
                lineByLine.AppendLine($"• {name} — DWG בינארי (לא נתמך כעת)  [{displayPath}]");
                continue;
            }
            if (r.Format != DwgFileFormat.Dxf)
            {
                lineByLine.AppendLine($"• {name} — פורמט לא מזוהה  [{displayPath}]");
                continue;
            }
            string reason = "";
            // TryDetect signals failure by returning null and supplies the reason through the out
            // parameter, which is shown on the link's line.
            TextStyleScan? scan = detector.TryDetect(r, out reason);
            if (scan == null)
            {
                lineByLine.AppendLine($"• {name} — DXF לא קריא: {reason}");
                lineByLine.AppendLine($"    [{displayPath}]");
                continue;
            }
            dxfOK++;
            // Only DXFs that were read contribute font names; every other branch has already
            // continued.
            foreach (string n in scan.ShxFontNames) shxSet.Add(n);
            lineByLine.AppendLine($"• {name} — DXF · {scan.Styles.Count} סגנונות · {scan.ShxFontNames.Count} פונטי SHX  [{displayPath}]");
        }
        var summary = new StringBuilder();
        summary.AppendLine($"קישורים שנסרקו: {results.Count}");
        summary.AppendLine($"  DXF נקרא: {dxfOK}");
        summary.AppendLine($"  DWG בינארי (דחוי): {dwgBinary}");
        summary.AppendLine($"  לא נמצאו על הדיסק: {missing}");
        summary.AppendLine();
        summary.AppendLine($"פונטי SHX שנמצאו ({shxSet.Count}):");
        if (shxSet.Count == 0) summary.AppendLine("  (אין)");
        else foreach (string f in shxSet) summary.AppendLine("  • " + f);
        // When there were no links at all, the details pane gets null instead of an empty string.
        VitTask.Info("Garvavel — סריקת פונטים", "סריקת פונטים בקישורי DWG / DXF", summary.ToString(), lineByLine.Length > 0 ? lineByLine.ToString() : null);
        return Result.Succeeded;
    }
}
