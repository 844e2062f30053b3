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
/// Garvavel — settings → Restore Xrefs: restore the original hidden state of each saved
/// imported CAD layer sub-category.
///
/// Behavior:
///   1) Confirm with the user: "Restore Display Settings override on N imported links?"
///   2) Transaction: iterate over the saved entries per view and call SetCategoryHidden with
///      the saved values.
///   3) Remove the restored entries from the saved state; skipped ones are kept.
///   4) Toast with a summary.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class RestoreXrefEditsCommand : IExternalCommand
{
    /// <summary>
    /// Runs Revit's command entry point. The license gate comes first, so an unlicensed user sees
    /// no dialog and the saved state is left untouched.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.Ensure(commandData, false, false))
        {
            Diag.Error("xref_edit", "gate", DiagReason.unknown);
            return Result.Cancelled;
        }
        UIDocument? uidoc = commandData.Application.ActiveUIDocument;
        if (uidoc == null)
        {
            message = L.T("common.noActiveDoc");
            return Result.Failed;
        }
        Document doc = uidoc.Document;
        // The owner is the Revit process's main window, so the dialogs and toasts below are
        // parented to it.
        nint owner = Process.GetCurrentProcess().MainWindowHandle;
        string docKey = DisplayEditKeys.DocKeyOf(doc);
        var cache = new DisplayEditStateCache();
        // The saved entries are keyed by raw layer name. One docKey can hold entries for several
        // views, so Count here counts entries, not links.
        IReadOnlyList<KeyValuePair<string, XrefOriginalEntry>> savedXrefs = cache.XrefsFor(docKey);
        string title = "Garvavel — " + L.T("xrefRestore.title.short");
        // With nothing saved, the user is told so and nothing is written. This returns Cancelled
        // rather than Failed.
        if (savedXrefs.Count == 0)
        {
            VitDialog.Info(owner, title,
                L.T("xrefRestore.none.title"),
                L.T("xrefRestore.none.body"),
                L.T("common.close"));
            return Result.Cancelled;
        }
        if (!VitDialog.Confirm(owner, title,
            L.T("xrefRestore.confirm.title"),
            L.IsRtl ? "כן" : "Yes", L.IsRtl ? "לא" : "No",
            L.T("xrefRestore.confirm.bodyPrefix") + savedXrefs.Count + L.T("xrefRestore.confirm.bodySuffix")))
        {
            return Result.Cancelled;
        }
        // restored + skipped always adds up to savedXrefs.Count, because every entry ends in
        // exactly one of the two branches. For example, 5 saved entries with 1 deleted view and 1
        // unknown layer gives restored=3 and skipped=2.
        int restored = 0, skipped = 0;
        // Collect keys to remove after the commit (don't mutate during iteration).
        var keysToRemove = new List<(long viewIdValue, string rawName)>();
        using (var t = new Transaction(doc, "Garvavel — שחזור xrefs"))
        {
            t.Start();
            foreach (var kv in savedXrefs)
            {
                string rawName = kv.Key;
                XrefOriginalEntry e = kv.Value;
                try
                {
                    // Views are looked up by their stored numeric id. A view deleted since the
                    // entry was saved is skipped, and its entry is kept.
                    View? view = doc.GetElement(new ElementId(e.ViewIdValue)) as View;
                    if (view == null) { skipped++; continue; }
                    // Prefer matching by SubCategory id; fall back to raw name.
                    Category? subcat = FindSubCategoryById(doc, e.SubcatIdValue) ?? FindSubCategoryByRawName(doc, rawName);
                    if (subcat == null) { skipped++; Diag.Error("xref_edit", "restore", DiagReason.layer_missing); continue; }
                    // Some sub-categories cannot be hidden in a given view. Calling
                    // SetCategoryHidden on them would throw, so they are skipped here instead.
                    if (!view.CanCategoryBeHidden(subcat.Id)) { skipped++; continue; }
                    view.SetCategoryHidden(subcat.Id, e.WasHidden);
                    restored++;
                    // The key is recorded only after SetCategoryHidden returned. A throwing entry
                    // never reaches this line and so stays in the cache.
                    keysToRemove.Add((e.ViewIdValue, rawName));
                }
                catch (Exception ex)
                {
                    // One bad entry must not abort the whole transaction, so the failure is logged
                    // and the loop continues.
                    GarvavelLog.Exception("xref.restore.entry", ex);
                    Diag.Error("xref_edit", "restore", DiagReason.restore_entry_failed, ex);
                    skipped++;
                }
            }
            // A failed commit is only logged. The cache removal below still runs for the keys
            // collected inside the transaction.
            if (t.Commit() != TransactionStatus.Committed)
                Diag.Error("xref_edit", "restore", DiagReason.commit_not_committed);
        }
        // Remove only the entries we actually restored; keep skipped ones for safety.
        foreach (var pair in keysToRemove)
        {
            // The cache is only changed after the transaction block closes, so savedXrefs is never
            // modified while it is being iterated.
            cache.RemoveXref(docKey, pair.viewIdValue, pair.rawName);
        }
        // Refresh the view.
        try { uidoc.RefreshActiveView(); } catch { }
        GarvavelLog.Write("xref.restore", $"restored={restored} skipped={skipped} totalRecorded={savedXrefs.Count}");
        // The toast is chosen by count: one, many, or none. The command still returns Succeeded
        // when restored is 0.
        if (restored == 1)
            GarvavelToast.ShowSuccess(L.T("xrefRestore.toast.one"), owner);
        else if (restored > 1)
            GarvavelToast.ShowSuccess(
                L.T("xrefRestore.toast.prefix") + restored + L.T("xrefRestore.toast.suffix"), owner);
        else
            GarvavelToast.ShowSuccess(L.T("xrefRestore.toast.none"), owner);
        try { TelemetryService.Track("command_invoked", "command", "xref_restore", "success", true, "duration_ms", 0L); } catch { }
        return Result.Succeeded;
    }

    /// <summary>
    /// Find the ImportInstance's SubCategory by its numeric Id value. Simple O(N) scan.
    /// </summary>
    private static Category? FindSubCategoryById(Document doc, long subcatIdValue)
    {
        // An id value of 0 is treated as "no id stored", which sends the caller to the raw-name
        // fallback.
        if (subcatIdValue == 0) return null;
        var instances = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance));
        foreach (var e in instances)
        {
            var parentCat = (e as ImportInstance)?.Category;
            if (parentCat?.SubCategories == null) continue;
            foreach (Category sub in parentCat.SubCategories)
            {
                // The first match across all ImportInstances wins. An instance whose category has
                // no sub-categories is skipped.
                if (sub != null && sub.Id.Value == subcatIdValue) return sub;
            }
        }
        return null;
    }

    /// <summary>
    /// Matching by raw name (when the SubcatIdValue doesn't match, e.g., a reopened file).
    /// Compares case-insensitively against all of the document's ImportInstance sub-categories.
    /// </summary>
    private static Category? FindSubCategoryByRawName(Document doc, string rawName)
    {
        // A null or empty name never matches anything.
        if (string.IsNullOrEmpty(rawName)) return null;
        var instances = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance));
        foreach (var e in instances)
        {
            var parentCat = (e as ImportInstance)?.Category;
            if (parentCat?.SubCategories == null) continue;
            foreach (Category sub in parentCat.SubCategories)
            {
                // When several imports share a layer name, the first sub-category found is
                // returned, even if it belongs to a different link.
                if (sub != null && string.Equals(sub.Name, rawName, StringComparison.OrdinalIgnoreCase))
                    return sub;
            }
        }
        return null;
    }
}
