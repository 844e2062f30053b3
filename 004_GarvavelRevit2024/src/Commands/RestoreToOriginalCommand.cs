using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Dwg;
using Garvavel.Core.I18n;
using Garvavel.Core.Io;
using Garvavel.Core.State;
using Garvavel.Revit2024.Dwg;
using Garvavel.Revit2024.Licensing;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// Garvavel — Restore Text (ribbon, beside Fix Text): puts fixed DWG/DXF links back the way
/// they were before Garvavel fixed them.
///
///   1. Scan the CAD links; offer those with a fix record or a Garvavel backup beside them.
///   2. For each picked link, copy its backup back over the link file: the backup the last fix
///      recorded in state.json, or else the oldest one (the file before Garvavel ever touched it).
///      The backups stay where they are.
///   3. Bring the SHX files the fix archived back beside the restored links.
///   4. Reload the restored links so Revit shows the original text.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class RestoreToOriginalCommand : IExternalCommand
{
    /// <summary>Gated like the other restores; a restore never counts as a use.</summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.Ensure(commandData, false, false))
        {
            Diag.Error("restore", "gate", DiagReason.license_denied);
            return Result.Cancelled;
        }
        var sw = Stopwatch.StartNew();
        nint hwnd = Process.GetCurrentProcess().MainWindowHandle;
        string title = "Garvavel — " + L.T("restore.title.short");
        UIDocument? uiDoc = commandData.Application.ActiveUIDocument;
        Document? doc = uiDoc?.Document;
        if (uiDoc == null || doc == null)
        {
            VitDialog.Info(hwnd, title, L.T("common.noActiveDoc"), null, L.T("common.close"));
            return Result.Cancelled;
        }

        // ── Pick ────────────────────────────────────────────────────
        IReadOnlyList<DwgScanResult> scans = new DwgLinkScanner(new RevitDwgLinkProvider(doc)).Scan();
        var cache = new GarvavelStateCache();
        var backups = new BackupDiscoveryService();
        List<LinkPickItem> items = LinkSelectionBuilder.BuildRestoreItems(scans, cache, backups);
        GarvavelLog.Write("restore", $"scanned={scans.Count} restorable={items.Count}");
        if (items.Count == 0)
        {
            VitDialog.Info(hwnd, title, L.T("restore.none"), null, L.T("common.close"));
            return Result.Cancelled;
        }
        var picked = LinkSelectionDialog.Show(items, LinkSelectionDialog.Mode.Restore, hwnd);
        if (picked == null || picked.Count == 0) return Result.Cancelled;

        // ── Restore the files ───────────────────────────────────────
        int restored = 0, failed = 0;
        var errors = new StringBuilder();
        var restoredPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var restoredScans = new List<DwgScanResult>();
        foreach (var item in picked)
        {
            string? path = item.Scan.Link.SourcePath;
            if (path == null) continue;
            if (RestoreFile(path, cache, backups, out string? error))
            {
                restored++;
                restoredPaths.Add(path);
                restoredScans.Add(item.Scan);
            }
            else
            {
                failed++;
                errors.AppendLine("  ✗ " + Path.GetFileName(path) + error);
            }
        }

        // ── SHX files the fix archived come back beside the drawings ──
        int shxRestored = 0;
        if (restoredScans.Count > 0)
        {
            try
            {
                foreach (var e in new ShxArchiveService().Restore(restoredScans))
                {
                    if (e.Status == ShxArchiveStatus.Restored) shxRestored++;
                    else if (e.Status == ShxArchiveStatus.Error)
                        GarvavelLog.Write("restore.shx.fail", $"src={GarvavelLog.Tok(e.SourcePath)}: {e.Error}");
                }
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("restore.shx", ex);
                Diag.Error("restore", "shx", DiagReason.shx_restore_failed, ex);
            }
        }

        // ── Reload, so Revit reads the original bytes ───────────────
        int reloadOk = 0, reloadFail = 0;
        if (restoredPaths.Count > 0)
        {
            FixGibberishCommand.ReloadCadLinks(doc, restoredPaths, out reloadOk, out reloadFail);
            try { uiDoc.RefreshActiveView(); } catch (Exception ex) { GarvavelLog.Exception("restore.refresh", ex); }
        }
        GarvavelLog.Write("restore.done", $"restored={restored} failed={failed} shx={shxRestored} reloadOk={reloadOk} reloadFail={reloadFail}");
        try
        {
            Telemetry.TelemetryService.Track("command_invoked", "command", "restore_original",
                "success", failed == 0 && restored > 0, "duration_ms", sw.ElapsedMilliseconds);
        }
        catch { }

        if (failed == 0 && reloadFail == 0)
        {
            string toast = shxRestored > 0
                ? L.T("restore.toast.both.prefix") + restored + L.T("restore.toast.both.mid") + shxRestored + L.T("restore.toast.both.suffix")
                : L.T("restore.toast.links.prefix") + restored + L.T("restore.toast.links.suffix");
            GarvavelToast.ShowSuccess(toast, hwnd, 3000);
            return Result.Succeeded;
        }

        Diag.Error("restore", "summary", DiagReason.restore_partial_failure);
        var body = new StringBuilder();
        body.AppendLine(L.T("restore.result.restored.prefix") + restored);
        if (failed > 0) body.AppendLine(L.T("restore.result.failed.prefix") + failed);
        if (reloadFail > 0) body.AppendLine(L.T("restore.result.reloadFail.prefix") + reloadFail);
        if (errors.Length > 0) body.Append('\n').Append(errors);
        new VitDialog(title)
            .Head(L.T(failed > 0 ? "restore.result.partial" : "restore.result.warnings"))
            .Text(body.ToString())
            .Primary(L.T("common.close"))
            .Show(hwnd);
        return failed > 0 ? Result.Failed : Result.Succeeded;
    }

    /// <summary>
    /// Writes the link's backup back over it and marks the link restored in state.json, so the fix
    /// state (<see cref="FixStatusEvaluator"/>) sees it as needing a fix again and the reload that
    /// follows is not taken for a consultant's update. False with a message suffix when there is
    /// no backup or the copy fails; the link is then unchanged.
    /// </summary>
    internal static bool RestoreFile(string path, GarvavelStateCache cache, BackupDiscoveryService backups, out string? error)
    {
        error = null;
        string? recorded = cache.Get(path)?.BackupPath;
        string? backup = !string.IsNullOrEmpty(recorded) && File.Exists(recorded) ? recorded : backups.FindOldestBackup(path)?.BackupPath;
        if (backup == null)
        {
            GarvavelLog.Write("restore.skip", "no backup — path=" + GarvavelLog.Tok(path));
            Diag.Error("restore", "backup", DiagReason.backup_missing);
            error = L.T("restore.err.noBackup.suffix");
            return false;
        }
        try
        {
            AtomicFile.WriteAllBytes(path, File.ReadAllBytes(backup), null);
            cache.MarkRestored(path, backup);
            GarvavelLog.Write("restore.file", $"path={GarvavelLog.Tok(path)} from={GarvavelLog.Tok(backup)}");
            return true;
        }
        catch (Exception ex)
        {
            GarvavelLog.Exception("restore.file", ex);
            Diag.Error("restore", "copy", DiagReason.restore_copy_failed, ex);
            error = FixFailureText.Suffix(ex.Message);
            return false;
        }
    }
}
