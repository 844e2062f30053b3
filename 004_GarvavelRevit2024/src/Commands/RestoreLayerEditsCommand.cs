using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.I18n;
using Garvavel.Core.State;
using Garvavel.Revit2024.Licensing;
using Garvavel.Revit2024.Telemetry;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// Garvavel — Restore Layers (ribbon, beside Edit Layer): puts every imported-CAD layer that
/// Edit Layer changed in this document back to the state recorded the first time it was
/// touched (<see cref="DisplayEditStateCache"/>): the layer's line colour and projection
/// weight, and per view its visibility and its own override.
///
/// Behavior, as in <see cref="RestoreXrefEditsCommand"/>:
///   1) Confirm with the user: "Restore N layer(s) edited by Garvavel?"
///   2) One transaction restores every saved layer it can find.
///   3) Restored layers leave the saved state; layers not found are kept for a later run.
///   4) Toast with a summary.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class RestoreLayerEditsCommand : IExternalCommand
{
    /// <summary>
    /// The license gate comes first, so an unlicensed user sees no dialog and the saved state is
    /// left untouched. A restore never counts as a use.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.Ensure(commandData, false, false))
        {
            Diag.Error("layer_edit", "gate", DiagReason.license_denied);
            return Result.Cancelled;
        }
        UIDocument? uidoc = commandData.Application.ActiveUIDocument;
        if (uidoc == null)
        {
            message = L.T("common.noActiveDoc");
            return Result.Failed;
        }
        Document doc = uidoc.Document;
        nint owner = Process.GetCurrentProcess().MainWindowHandle;
        string docKey = DisplayEditKeys.DocKeyOf(doc);
        var cache = new DisplayEditStateCache();
        IReadOnlyList<KeyValuePair<string, LayerOriginalEntry>> saved = cache.LayersFor(docKey);
        string title = "Garvavel — " + L.T("layerRestore.title.short");
        if (saved.Count == 0)
        {
            VitDialog.Info(owner, title,
                L.T("layerRestore.none.title"),
                L.T("layerRestore.none.body"),
                L.T("common.close"));
            return Result.Cancelled;
        }
        if (!VitDialog.Confirm(owner, title,
            L.T("layerRestore.confirm.title"),
            L.IsRtl ? "כן" : "Yes", L.IsRtl ? "לא" : "No",
            L.T("layerRestore.confirm.bodyPrefix") + saved.Count + L.T("layerRestore.confirm.bodySuffix")))
        {
            return Result.Cancelled;
        }

        int restored = 0, skipped = 0, styleWrites = 0;
        var restoredNames = new List<string>();
        var restoredIds = new List<ElementId>();
        // The restore and its redraw nudge become one undo entry.
        TransactionGroup? group = null;
        try
        {
            group = new TransactionGroup(doc, "Garvavel — שחזור שכבות");
            group.Start();
        }
        catch (Exception ex)
        {
            // Without a group the restore still applies, just not as a single undo entry.
            GarvavelLog.Exception("layer.restore.group", ex);
            group = null;
        }
        try
        {
            using (var t = new Transaction(doc, "Garvavel — שחזור שכבות"))
            {
                t.Start();
                foreach (var kv in saved)
                {
                    string rawName = kv.Key;
                    LayerOriginalEntry e = kv.Value;
                    try
                    {
                        // Prefer the recorded sub-category id; fall back to the raw name (a reopened
                        // or upgraded file can renumber it).
                        Category? sub = FindSubCategoryById(doc, e.SubcatIdValue) ?? FindSubCategoryByRawName(doc, rawName);
                        if (sub == null) { skipped++; Diag.Error("layer_edit", "restore", DiagReason.layer_missing); continue; }

                        // The style (Object Styles) is project-wide. A weight of -1 was unreadable when
                        // recorded and is left as it is now.
                        if (e.HasColor) { sub.LineColor = new Color(e.R, e.G, e.B); styleWrites++; }
                        if (e.LineWeight >= 1) { sub.SetLineWeight(e.LineWeight, GraphicsStyleType.Projection); styleWrites++; }

                        foreach (DisplayEditViewOriginal v in e.Views)
                        {
                            // A view deleted since the edit has nothing left to restore.
                            if (!(doc.GetElement(new ElementId(v.ViewIdValue)) is View view)) continue;
                            if (view.CanCategoryBeHidden(sub.Id)) view.SetCategoryHidden(sub.Id, v.WasHidden);
                            if (!v.OverrideRecorded) continue;
                            // The view's own override goes back to what it was; an invalid colour and
                            // pen number clear an override that did not exist before.
                            OverrideGraphicSettings ogs = view.GetCategoryOverrides(sub.Id);
                            ogs.SetProjectionLineColor(v.OverrideHasColor ? new Color(v.OverrideR, v.OverrideG, v.OverrideB) : Color.InvalidColorValue);
                            ogs.SetProjectionLineWeight(v.OverrideWeight >= 1 ? v.OverrideWeight : OverrideGraphicSettings.InvalidPenNumber);
                            view.SetCategoryOverrides(sub.Id, ogs);
                        }
                        restored++;
                        restoredNames.Add(rawName);
                        restoredIds.Add(sub.Id);
                    }
                    catch (Exception ex)
                    {
                        // One bad layer must not abort the whole transaction.
                        GarvavelLog.Exception("layer.restore.entry", ex);
                        Diag.Error("layer_edit", "restore", DiagReason.restore_entry_failed, ex);
                        skipped++;
                    }
                }
                // Imports re-read their GraphicsStyles lazily; a regenerate makes the style writes show.
                if (Garvavel.Core.Ui.DisplayRefreshRule.NeedsRegenerate(styleWrites))
                {
                    try { doc.Regenerate(); }
                    catch (Exception ex) { Diag.Error("layer_edit", "restore", DiagReason.regen_failed, ex); }
                }
                if (t.Commit() != TransactionStatus.Committed)
                    Diag.Error("layer_edit", "restore", DiagReason.commit_not_committed);
            }
            // Only the layers actually restored leave the saved state; skipped ones stay for safety.
            foreach (string name in restoredNames) cache.RemoveLayer(docKey, name);

            // The same redraw nudge Edit Layer uses, skipped where a template owns the overrides.
            View? active = uidoc.ActiveGraphicalView ?? doc.ActiveView;
            if (active != null && restoredIds.Count > 0 && Garvavel.Core.Ui.DisplayRefreshRule.NeedsRegenerate(styleWrites)
                && !LayerViewNudge.TemplateControlsOverrides(doc, active))
                LayerViewNudge.Run(doc, active, restoredIds, "layer.restore.nudge");
        }
        finally
        {
            try { if (group != null && group.GetStatus() == TransactionStatus.Started) group.Assimilate(); }
            catch (Exception ex) { GarvavelLog.Exception("layer.restore.assimilate", ex); }
        }
        try { uidoc.RefreshActiveView(); } catch { }

        GarvavelLog.Write("layer.restore", $"restored={restored} skipped={skipped} totalRecorded={saved.Count}");
        if (restored > 0)
            GarvavelToast.ShowSuccess(L.T("layerRestore.toast.prefix") + restored + L.T("layerRestore.toast.suffix"), owner);
        else
            GarvavelToast.ShowSuccess(L.T("layerRestore.toast.none"), owner);
        try { TelemetryService.Track("command_invoked", "command", "layer_restore", "success", restored > 0, "duration_ms", 0L); } catch { }
        return Result.Succeeded;
    }

    /// <summary>The imported-CAD sub-category with this id value; null for 0 or when none has it.</summary>
    private static Category? FindSubCategoryById(Document doc, long subcatIdValue)
    {
        if (subcatIdValue == 0) return null;
        foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)))
        {
            var parent = (e as ImportInstance)?.Category;
            if (parent?.SubCategories == null) continue;
            foreach (Category sub in parent.SubCategories)
                if (sub != null && sub.Id.Value == subcatIdValue) return sub;
        }
        return null;
    }

    /// <summary>The first imported-CAD sub-category with this name, compared case-insensitively.</summary>
    private static Category? FindSubCategoryByRawName(Document doc, string rawName)
    {
        if (string.IsNullOrEmpty(rawName)) return null;
        foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)))
        {
            var parent = (e as ImportInstance)?.Category;
            if (parent?.SubCategories == null) continue;
            foreach (Category sub in parent.SubCategories)
                if (sub != null && string.Equals(sub.Name, rawName, StringComparison.OrdinalIgnoreCase)) return sub;
        }
        return null;
    }
}
