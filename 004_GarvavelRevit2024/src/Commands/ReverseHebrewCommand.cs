using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Dwg;
using Garvavel.Core.Dwg.Engine;
using Garvavel.Core.I18n;
using Garvavel.Core.State;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// Garvavel — Fix Hebrew Text (Ribbon): reversal of RTL Hebrew
/// text in already-imported CAD links (DXF / DWG).
///
/// <para><b>Required workflow:</b> after running, the user must reload the links
/// via Manage → Manage Links → CAD → select the link → Reload. The command shows a summary
/// at the end with a reminder.</para>
///
/// <para>Every failed link reports its own reason.</para>
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class ReverseHebrewCommand : IExternalCommand
{
    /// <summary>
    /// Runs as a ReadOnly command: the link files on disk are edited, but the Revit model is not.
    /// The links only show the change after the user reloads them.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        Document? doc = commandData.Application.ActiveUIDocument?.Document;
        if (doc == null)
        {
            VitTask.Notice("Garvavel — היפוך טקסט עברי", "אין מסמך פעיל.");
            return Result.Cancelled;
        }
        var provider = new Garvavel.Revit2024.Dwg.RevitDwgLinkProvider(doc);
        var scanner = new DwgLinkScanner(provider);
        var reverser = new DxfTextReverser(
            anchorPreservingFix: GarvavelConfig.Load().AnchorPreservingFix);
        IReadOnlyList<DwgScanResult> scanResults = scanner.Scan();
        var supportedDxf = new List<DwgScanResult>();
        var dwgLinks = new List<DwgScanResult>();
        foreach (DwgScanResult r in scanResults)
        {
            // Links whose source file is missing are dropped silently. They are not counted as
            // failures.
            if (!r.SourceExists) continue;
            if (r.Format == DwgFileFormat.Dxf) supportedDxf.Add(r);
            else if (r.Format == DwgFileFormat.Dwg) dwgLinks.Add(r);
        }
        // The DWG engine (Garvavel's own) and AutoCAD — optional ladders. Without either, a .dwg
        // being reversed is unsupported; with the engine, the files it can read are done with no
        // user involved, and one it can't read goes through AutoCAD when AutoCAD is there.
        string? accorePath = DwgReverseService.FindAccoreConsole();
        string? engineExe = null;
        // Failing to locate the engine only disables that route, so any exception leaves engineExe
        // null.
        try { engineExe = EngineHostClient.Locate(Path.GetDirectoryName(typeof(ReverseHebrewCommand).Assembly.Location)); }
        catch { }
        // If both ladders are missing AND there are no DXFs, the pre-dialog declares it.
        DwgReverserChoice chosen = DwgReverserFactory.Create(accorePath, engineExe, reverser);
        bool dwgSupport = chosen.CanFixDwg;
        // The command stops before any prompt when there is no DXF and no DWG that can be handled.
        if (supportedDxf.Count == 0 && (dwgLinks.Count == 0 || !dwgSupport))
        {
            var sb = new StringBuilder();
            sb.AppendLine("לא נמצאו קישורי DXF במסמך.");
            if (dwgLinks.Count > 0 && !dwgSupport)
            {
                sb.AppendLine();
                sb.AppendLine(string.Format(L.T("reverse.dwg.noEngine"), dwgLinks.Count));
                sb.AppendLine(L.T("fix.err.noAutocad"));
            }
            VitTask.Notice("Garvavel — היפוך טקסט עברי", sb.ToString());
            return Result.Cancelled;
        }
        var overview = new StringBuilder();
        overview.AppendLine($"קישורי DXF: {supportedDxf.Count}");
        overview.AppendLine($"קישורי DWG בינארי: {dwgLinks.Count}{(dwgSupport ? "" : "  (לא נתמך — מנוע ה-DWG לא נמצא)")}");
        overview.AppendLine();
        overview.AppendLine("DXF: היפוך תווים ישיר ב-TEXT/MTEXT.");
        if (dwgSupport && dwgLinks.Count > 0)
        {
            // Only the Engine converter can take DWGs without AutoCAD. With any other kind,
            // every DWG counts as going through AutoCAD. For example, 4 DWGs with 3
            // engine-readable gives viaEngine=3 and viaAcad=1.
            int viaEngine = chosen.Kind == DwgConverterKind.Engine
                ? EngineCoverage.CountNeedingNoAutocad(dwgLinks.Select(t => t.Link.SourcePath), EngineUse.Fix)
                : 0;
            int viaAcad = dwgLinks.Count - viaEngine;
            if (viaEngine > 0)
                overview.AppendLine($"DWG: מנוע Garvavel קורא את הטקסט ומתקן אותו בקובץ המקורי, בלי AutoCAD ({viaEngine} קישורים).");
            if (viaAcad > 0 && accorePath != null)
                overview.AppendLine($"DWG: {viaAcad} קישורים ({(chosen.Kind == DwgConverterKind.Engine ? "גרסה או גודל שהמנוע לא תומך בהם" : "בלי המנוע")}) יטופלו דרך AutoCAD: המרה ל-DXF, היפוך וחזרה ל-DWG. דקה-שתיים לכל קובץ.");
            else if (viaAcad > 0)
                overview.AppendLine($"DWG: {viaAcad} קישורים (גרסה או גודל שהמנוע לא תומך בהם) דורשים AutoCAD, שלא נמצא במחשב. הם יידחו והקבצים לא ישונו.");
        }
        overview.AppendLine();
        overview.AppendLine("גיבוי טיים-סטמפ נשמר בתיקייה לכל קובץ ששונה.");
        var details = new StringBuilder();
        foreach (DwgScanResult r in supportedDxf) details.AppendLine("  DXF · " + r.Link.SourcePath);
        // DWG paths appear in the details only when they will actually be processed.
        if (dwgSupport)
            foreach (DwgScanResult r in dwgLinks) details.AppendLine("  DWG · " + r.Link.SourcePath);
        if (!VitTask.Confirm("Garvavel — היפוך טקסט עברי",
                "היפוך טקסט עברי בקישורי DXF/DWG", overview.ToString(), details.ToString()))
        {
            return Result.Cancelled;
        }
        // Process each DXF with the DxfTextReverser.
        int totalReversed = 0, totalEntities = 0, failed = 0;
        var okLines = new StringBuilder();
        var badLines = new StringBuilder();
        foreach (DwgScanResult r in supportedDxf)
        {
            // Each DXF is reversed on its own, and a failure only adds to failed. Success counts
            // Reversed out of EntitiesFound.
            DxfReverseResult result = reverser.Reverse(r.Link.SourcePath);
            if (result.Success)
            {
                totalReversed += result.Reversed;
                totalEntities += result.EntitiesFound;
                okLines.AppendLine($"  ✓ DXF · {Path.GetFileName(r.Link.SourcePath)} — {result.Reversed}/{result.EntitiesFound}");
            }
            else
            {
                failed++;
                badLines.AppendLine($"  ✗ {Path.GetFileName(r.Link.SourcePath)}{FixFailureText.Suffix(result.Error)}");
            }
        }
        // DWG files: the engine reverses them in place; AutoCAD is the fallback for what the engine
        // can't take and for versions it doesn't know.
        if (dwgSupport)
        {
            // Reverser is non-null whenever CanFixDwg is true; the ! operator relies on this.
            IDwgReverser dwgReverser = chosen.Reverser!;
            foreach (DwgScanResult r in dwgLinks)
            {
                DwgReverseResult result = dwgReverser.Reverse(r.Link.SourcePath);
                if (result.Success)
                {
                    totalReversed += result.Reversed;
                    totalEntities += result.EntitiesFound;
                    okLines.AppendLine($"  ✓ DWG · {Path.GetFileName(r.Link.SourcePath)} — {result.Reversed}/{result.EntitiesFound}");
                }
                else
                {
                    failed++;
                    badLines.AppendLine($"  ✗ {Path.GetFileName(r.Link.SourcePath)}{FixFailureText.Suffix(result.Error)}");
                }
            }
        }
        var summary = new StringBuilder();
        // Files handled = files attempted minus failures. DWGs count only when dwgSupport is true.
        // For example, 2 DXF + 3 DWG with 1 failure gives 4.
        summary.AppendLine($"קבצים שטופלו: {supportedDxf.Count + (dwgSupport ? dwgLinks.Count : 0) - failed}");
        summary.AppendLine($"סך TEXT/MTEXT שסודרו: {totalReversed} מתוך {totalEntities}");
        if (failed > 0) summary.AppendLine($"כישלונות: {failed}");
        summary.AppendLine();
        summary.AppendLine("הצעד הבא: Manage → Manage Links → CAD → בחר קישור → Reload.");
        summary.AppendLine("הטקסט אמור כעת להופיע בעברית קריאה (RTL נכון).");
        VitTask.Info("Garvavel — היפוך טקסט עברי",
            failed == 0 ? "הפיכה הושלמה" : "הפיכה הושלמה חלקית",
            summary.ToString(), okLines.ToString() + (badLines.Length > 0 ? Environment.NewLine + badLines.ToString() : ""));
        return Result.Succeeded;
    }
}
