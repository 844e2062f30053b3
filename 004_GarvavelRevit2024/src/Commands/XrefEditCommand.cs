/*
 * Lets the user pick one imported DWG in the active view, groups that import's layer subcategories
 * by the xref name parsed from each subcategory name, and shows one row per xref in a dialog where
 * each can be shown or hidden. The chosen visibility is then written to every subcategory of that
 * xref in the active view inside a single transaction. Before writing, the current hidden state of
 * each subcategory that will change is recorded in a DisplayEditStateCache. A license check runs
 * first, and trial use and telemetry are committed only on the path that reaches the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Dwg;
using Garvavel.Core.I18n;
using Garvavel.Core.State;
using Garvavel.Revit2024.Licensing;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands
{
    /// <summary>
    /// ניהול קישורי DWG — הופעה/הסתרה לפי שכבות-משנה של ה-xref במבט הפעיל.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class XrefEditCommand : IExternalCommand
    {
        /// <summary>
        /// AllowReference accepts everything, so during element picking the ImportInstance test in
        /// AllowElement alone decides what can be selected.
        /// </summary>
        private sealed class ImportOnlyFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is ImportInstance;
            public bool AllowReference(Reference r, XYZ p) => true;
        }

        /// <summary>
        /// Snapshot of one layer subcategory taken at scan time; Hidden is not refreshed after the
        /// transaction writes new visibility.
        /// </summary>
        private sealed class XrefSubcat
        {
            public XrefSubcat(ElementId id, string rawName, string layerName, bool hidden)
            {
                Id = id;
                RawName = rawName;
                LayerName = layerName;
                Hidden = hidden;
            }

            public ElementId Id { get; }
            public string RawName { get; }
            public string LayerName { get; }
            public bool Hidden { get; }
        }

        /// <summary>
        /// Collects the subcategories that share one xref name; dialog rows are mapped back to
        /// their group through that name.
        /// </summary>
        private sealed class XrefGroup
        {
            public XrefGroup(string xrefName)
            {
                XrefName = xrefName;
            }

            public string XrefName { get; }
            public List<XrefSubcat> Subcategories { get; } = new();
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A denied license is recorded and ends the command as Cancelled rather than Failed.
            if (!LicenseGuard.Ensure(commandData, true, true))
            {
                Diag.Error("xref_edit", "gate", DiagReason.license_denied, null, null);
                return Result.Cancelled;
            }

            var uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null)
            {
                message = L.T("common.noActiveDoc");
                return Result.Failed;
            }

            var doc = uidoc.Document;
            View view = doc.ActiveView;
            // Main Revit window handle, passed as the owner of every dialog and toast this command
            // shows.
            IntPtr owner = Process.GetCurrentProcess().MainWindowHandle;

            Reference picked;
            try
            {
                // Pressing Escape while picking throws OperationCanceledException, which is turned
                // into Cancelled below.
                picked = uidoc.Selection.PickObject(ObjectType.Element, new ImportOnlyFilter(), L.T("xref.pick.prompt"));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            // Re-checks the element type so the code below can use the typed import variable.
            if (doc.GetElement(picked.ElementId) is not ImportInstance import)
            {
                VitDialog.Info(owner, "Garvavel — " + L.T("xref.title.short"), L.T("xref.err.notImport"), null, L.T("common.close"));
                return Result.Cancelled;
            }

            // שם הקישור — ליטרלי, מ-ImportInstance → CADLinkType
            string xrefName = null;
            try
            {
                // Prefers the link type name and falls back to the import's category name; any
                // lookup failure leaves null, which becomes the "(?)" placeholder below.
                xrefName = (doc.GetElement(import.GetTypeId()) as CADLinkType)?.Name ?? import.Category?.Name;
            }
            catch
            {
                xrefName = null;
            }
            xrefName ??= "(?)";

            // איסוף over Category.SubCategories — בלבד סיומת Revit 'xref_name|layer_name'.
            var groups = new SortedDictionary<string, XrefGroup>(StringComparer.OrdinalIgnoreCase);
            // The dictionary above ignores case, so xref names differing only in letter case share
            // one group, and dialog rows come out sorted by xref name.
            int totalSubcats = 0;

            try
            {
                Category importCat = import.Category;
                if (importCat?.SubCategories != null)
                {
                    foreach (Category sub in importCat.SubCategories)
                    {
                        if (sub == null)
                        {
                            continue;
                        }

                        // Only names that Parse reports as xref-qualified are counted and grouped,
                        // so plain layer names never reach the dialog.
                        LayerQualifier lq = XrefQualifier.Parse(sub.Name);
                        if (!lq.IsXref)
                        {
                            continue; // 'X | layer' בלבד. 'CONSTRUCTION' ליטרלי נזרק
                        }

                        totalSubcats++;
                        if (!groups.TryGetValue(lq.XrefName, out XrefGroup grp))
                        {
                            grp = new XrefGroup(lq.XrefName);
                            groups[lq.XrefName] = grp;
                        }

                        bool subHidden = false;
                        try
                        {
                            // If reading the hidden state throws, the subcategory is treated as
                            // visible.
                            subHidden = view.GetCategoryHidden(sub.Id);
                        }
                        catch
                        {
                        }

                        grp.Subcategories.Add(new XrefSubcat(sub.Id, sub.Name, lq.LayerName, subHidden));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure part-way keeps the groups gathered so far, and the command goes on
                // with them instead of stopping.
                GarvavelLog.Exception("xref.collect", ex);
                Diag.Error("xref_edit", "collect", DiagReason.xref_collect_failed, ex, null);
            }

            GarvavelLog.Write("xref.scan", $"link={GarvavelLog.Tok(xrefName)} xrefs={groups.Count} subcats={totalSubcats}");

            // An import with no xref-qualified layers ends here with an explanation and no
            // transaction.
            if (groups.Count == 0)
            {
                VitDialog.Info(owner, "Garvavel — " + L.T("xref.empty.title"), L.T("xref.empty.body"), null, L.T("common.close"));
                return Result.Cancelled;
            }

            // שורה לכל xref; מוצג אם שכבת-משנה כלשהי שלו אינה מוסתרת
            List<XrefDialogRow> rows = groups.Values
                .Select(g => new XrefDialogRow(
                    g.XrefName,
                    g.Subcategories.Count,
                    g.Subcategories.Any(s => !s.Hidden)))
                .ToList();

            // A null result means the dialog was dismissed, so nothing is changed. For example, an
            // xref with three layers of which two are hidden is offered as shown, and confirming
            // it unhides all three.
            XrefEditResult result = XrefEditDialog.Show(xrefName, rows, owner);
            if (result == null)
            {
                return Result.Cancelled;
            }

            // לפני השינוי — שמירת המצב המקורי של כל שכבת-משנה שמצבה עומד להשתנות.
            string docKey = DisplayEditKeys.DocKeyOf(doc);
            // Originals are recorded before the transaction starts, so currentHidden is still the
            // pre-change value; each entry is keyed by document key, view id, raw subcategory name
            // and subcategory id.
            var stateCache = new DisplayEditStateCache(null);
            foreach (XrefDialogRow r in result.Rows)
            {
                if (!groups.TryGetValue(r.XrefName, out XrefGroup g))
                {
                    continue;
                }

                foreach (XrefSubcat s in g.Subcategories)
                {
                    bool currentHidden = s.Hidden;
                    // Example: a subcategory hidden now (true) in a row marked Shown gets target
                    // false, so the two differ and it is recorded.
                    bool targetHidden = !r.Shown;
                    if (currentHidden != targetHidden)
                    {
                        stateCache.RecordXrefOriginalIfAbsent(
                            docKey, view.Id.Value,
                            s.RawName, s.Id.Value,
                            currentHidden);
                    }
                }
            }

            int applied = 0, shown = 0, hidden = 0, errors = 0;
            // All subcategory writes share this one transaction, so Revit records the whole change
            // as a single undoable step.
            using (var tx = new Transaction(doc, "Garvavel — Xref show/hide"))
            {
                tx.Start();
                foreach (XrefDialogRow r in result.Rows)
                {
                    if (!groups.TryGetValue(r.XrefName, out XrefGroup g))
                    {
                        continue;
                    }

                    foreach (XrefSubcat s in g.Subcategories)
                    {
                        try
                        {
                            // Subcategories the view cannot hide are skipped silently and are not
                            // counted as errors.
                            if (!view.CanCategoryBeHidden(s.Id))
                            {
                                continue;
                            }

                            view.SetCategoryHidden(s.Id, !r.Shown);
                        }
                        catch (Exception ex)
                        {
                            // A failing subcategory is logged and counted, and the loop continues
                            // with the rest, so one bad layer does not stop the others from being
                            // applied.
                            GarvavelLog.Exception("xref.apply.toggle", ex);
                            Diag.Error("xref_edit", "apply", DiagReason.xref_toggle_failed, ex, null);
                            errors++;
                        }
                    }

                    // shown and hidden count dialog rows, not subcategories, and a row is counted
                    // whether or not any of its subcategories actually changed.
                    if (r.Shown)
                    {
                        shown++;
                    }
                    else
                    {
                        hidden++;
                    }
                }

                // A commit that does not end as Committed is only recorded; the command still goes
                // on to report success.
                if (tx.Commit() != TransactionStatus.Committed)
                {
                    Diag.Error("xref_edit", "apply", DiagReason.commit_not_committed, null, null);
                }
            }

            try
            {
                // A refresh failure is ignored and does not affect the result.
                uidoc.RefreshActiveView();
            }
            catch
            {
            }

            GarvavelLog.Write("xref.apply", $"link={GarvavelLog.Tok(xrefName)} shown={shown} hidden={hidden} subcatFails={errors}");

            // Both counts are zero only when no returned row matched a scanned group, because
            // every matched row increments one of them.
            if (shown == 0 && hidden == 0)
            {
                GarvavelToast.ShowSuccess(L.T("xref.toast.noChange"), owner, 3000);
            }
            else
            {
                GarvavelToast.ShowSuccess(L.T("xref.toast.applied.prefix") + shown + L.T("xref.toast.applied.shown") + hidden + L.T("xref.toast.applied.hidden"), owner, 3000);
            }

            // Called only on this path, after the dialog was confirmed.
            LicenseGuard.CommitTrialUse();
            try
            {
                // Telemetry errors are swallowed so they cannot change the command's result.
                Telemetry.TelemetryService.Track("command_invoked", new object[] { "command", "xref_edit", "success", true, "duration_ms", 0L });
                Telemetry.TelemetryService.Track("xref_edit", new object[] { "xrefs_shown", shown, "xrefs_hidden", hidden });
            }
            catch
            {
            }

            return Result.Succeeded;
        }
    }
}
