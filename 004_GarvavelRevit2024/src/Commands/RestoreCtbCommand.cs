using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Ctb;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.I18n;
using Garvavel.Core.State;
using Garvavel.Revit2024.Licensing;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// Garvavel — Restore CTB (ribbon, beside Apply CTB): reverts every CTB apply recorded for the
/// DWG links in the active view, in one go. Each link goes through the same restore as the
/// Apply CTB dialog's Restore button (<see cref="ApplyCtbCommand.DoRestore"/>): the view record
/// first, then the project-wide one.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class RestoreCtbCommand : IExternalCommand
{
    /// <summary>Gated like the other restores; a restore never counts as a use.</summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.Ensure(commandData, false, false))
        {
            Diag.Error("apply_ctb", "gate", DiagReason.license_denied);
            return Result.Cancelled;
        }
        UIDocument? uidoc = commandData.Application.ActiveUIDocument;
        if (uidoc == null)
        {
            message = L.T("common.noActiveDoc");
            return Result.Failed;
        }
        Document doc = uidoc.Document;
        View view = doc.ActiveView;
        nint owner = Process.GetCurrentProcess().MainWindowHandle;
        string title = "Garvavel — " + L.T("ctb.restoreTitle.short");

        var cache = new CtbApplyStateCache();
        var applied = ApplyCtbCommand.CollectLinksInView(doc, view, cache).Where(l => l.HasExistingRestore).ToList();
        if (applied.Count == 0)
        {
            VitDialog.Info(owner, title, L.T("ctb.restore.none.title"), L.T("ctb.restore.none.body"), L.T("common.close"));
            return Result.Cancelled;
        }
        if (!VitDialog.Confirm(owner, title,
            L.T("ctb.restore.confirm.title"),
            L.IsRtl ? "כן" : "Yes", L.IsRtl ? "לא" : "No",
            L.T("ctb.restore.confirm.bodyPrefix") + applied.Count + L.T("ctb.restore.confirm.bodySuffix")))
        {
            return Result.Cancelled;
        }

        int restoredLinks = 0;
        foreach (var link in applied)
        {
            var choice = new ApplyCtbChoice { SelectedElementIdValue = link.ElementIdValue, RestoreRequested = true };
            // One toast for the whole run instead of one per link.
            if (ApplyCtbCommand.DoRestore(doc, view, choice, cache, owner, showToast: false) == Result.Succeeded)
                restoredLinks++;
        }
        try { uidoc.RefreshActiveView(); } catch { }
        GarvavelLog.Write("ctb.restore.all", $"links={applied.Count} restored={restoredLinks}");
        GarvavelToast.ShowSuccess(L.T("ctb.restore.done.prefix") + restoredLinks + L.T("ctb.restore.done.suffix"), owner);
        try { Telemetry.TelemetryService.Track("command_invoked", "command", "ctb_restore", "success", restoredLinks > 0, "duration_ms", 0L); } catch { }
        return Result.Succeeded;
    }
}
