/*
 * A Revit external command that applies a CTB plot style's colours and lineweights to the layer
 * subcategories of a DWG or DXF import shown in the active view, and can revert an earlier
 * application. Execute loops a dialog that lists the imports; a viewport pick re-shows the dialog
 * with that import pre-selected, and the user's choice is sent to DoApply or DoRestore. DoApply
 * parses the CTB and reads each layer's ACI colour from the source file, exporting a DWG to a
 * temporary DXF first. It builds a plan and writes per-view or global overrides in one
 * transaction, snapshotting each subcategory it touches. These snapshots go into a
 * CtbApplyStateCache keyed by import id and view id, with -1 meaning global, and DoRestore later
 * looks them up and removes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Garvavel.Core.Ctb;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Dwg.Engine;
using Garvavel.Core.Dwg;
using Garvavel.Core.I18n;
using Garvavel.Core.State;
using Garvavel.Core.Ui;
using Garvavel.Revit2024.Licensing;
using Garvavel.Revit2024.Telemetry;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands
{
    /// <summary>
    /// SOLRIVEL — החל קובץ CTB על DWG מקושר.
    ///
    /// Flow:
    ///   1. Show a dialog listing the DWG/DXF imports in the active view.
    ///   2. The user may pick an import in the viewport instead; Esc cancels.
    ///   3. The dialog offers Apply / Cancel / Restore; Restore reverts the
    ///      state recorded by an earlier apply.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ApplyCtbCommand : IExternalCommand
    {
        // Millimetre value for each Revit lineweight index (1..16). CTB mm
        // values map to the closest entry under Abs(mm - defaultMm).
        private static readonly double[] RevitLineweightDefaultsMm =
        {
            // Index 0 = no printed weight — skip this slot.
            0.0,
            0.025, 0.05, 0.09, 0.10, 0.13, 0.15, 0.18, 0.20,
            0.25, 0.30, 0.35, 0.40, 0.50, 0.60, 0.70, 1.00,
        };

        /// <summary>
        /// Returns Cancelled when the license gate refuses, when the dialog is closed or when a
        /// viewport pick is cancelled. If the user picks in the viewport five rounds in a row
        /// without deciding, the loop ends and also returns Cancelled.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license check runs before the document is read, so a denied license never
            // touches the model.
            if (!LicenseGuard.Ensure(commandData)) { Diag.Error("apply_ctb", "gate", DiagReason.license_denied); return Result.Cancelled; }
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            // Without an active document there is nothing to list, so the command reports Failed
            // with a localized message.
            if (uidoc == null) { message = L.T("common.noActiveDoc"); return Result.Failed; }
            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            // Revit's main window handle is used as the owner for every dialog and toast in this
            // run.
            IntPtr handle = Process.GetCurrentProcess().MainWindowHandle;
            // The listing, apply and restore paths all get this one cache instance. The
            // prior-apply flag shown in the dialog and the restore lookup therefore read from the
            // same object.
            var stateCache = new CtbApplyStateCache();
            // Zero means no pre-selected import and is passed to the dialog as null.
            long forcedLinkId = 0;

            // Up to five rounds: each round shows the dialog; a viewport pick
            // pre-selects the picked link on the next round.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                // The list is rebuilt on each round, so an import picked in the viewport is
                // re-read together with its CTB files and its prior-apply flag.
                List<ApplyCtbLinkOption> linksInView = CollectLinksInView(doc, view, stateCache);
                var choice = ApplyCtbDialog.Show(linksInView, forcedLinkId == 0 ? (long?)null : forcedLinkId, handle);
                if (choice == null) return Result.Cancelled;

                if (choice.PickRequested)
                {
                    // Pressing Esc during the pick cancels the whole command, not just the pick.
                    long? picked = PickDwgLinkFromViewport(uidoc);
                    if (picked == null) return Result.Cancelled;
                    forcedLinkId = picked.Value;
                    continue; // retry dialog with the freshly picked link
                }

                // Restore arrived from the dialog (only ever fires when
                // choice.RestoreRequested == true). Run the symmetric flow.
                if (choice.RestoreRequested)
                    return DoRestore(doc, view, choice, stateCache, handle, showToast: true, commitOnSuccess: true);

                return DoApply(doc, view, choice, stateCache, handle);
            }
            // Reached only after five rounds that each ended in a viewport pick.
            return Result.Cancelled;
        }

        /// <summary>
        /// Returns the 64-bit element id value of the picked import, or null when the user presses
        /// Esc.
        /// </summary>
        private static long? PickDwgLinkFromViewport(UIDocument uidoc)
        {
            // The filter lets only ImportInstance elements be picked, so the id returned always
            // belongs to an import.
            var filter = new ImportOnlyFilter();
            try
            {
                Reference pick = uidoc.Selection.PickObject(
                    ObjectType.PointOnElement,
                    filter,
                    L.T("ctb.pick.prompt"));
                return pick.ElementId.Value;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }

        // ---- Source-file discovery --------------------------------------

        internal static List<ApplyCtbLinkOption> CollectLinksInView(
            Document doc,
            View view,
            CtbApplyStateCache cache)
        {
            // Adds one option per import in the view whose type is a CADLinkType with a resolvable
            // .dwg or .dxf source path. Imports with no external file reference, or whose path
            // fails to resolve, are left out.
            var list = new List<ApplyCtbLinkOption>();
            // The collector is scoped to the view id, so only imports owned by or visible in this
            // view are listed.
            var collector = new FilteredElementCollector(doc, view.Id).OfClass(typeof(ImportInstance));
            foreach (Element e in collector)
            {
                var import = e as ImportInstance;
                if (import == null) continue;
                var cadType = doc.GetElement(import.GetTypeId()) as CADLinkType;
                if (cadType == null) continue;

                string sourcePath = ResolveSourcePath(cadType);
                if (sourcePath == null) continue;
                // The extension test ignores case, so "PLAN.DWG" and "plan.dxf" both pass while
                // other CAD formats are skipped.
                if (!string.Equals(Path.GetExtension(sourcePath), ".dwg", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(Path.GetExtension(sourcePath), ".dxf", StringComparison.OrdinalIgnoreCase))
                    continue;

                // The CAD type's name is shown when present; otherwise the file name without its
                // folder is used.
                string displayName = (cadType.Name ?? Path.GetFileName(sourcePath));
                IReadOnlyList<string> ctbs = DiscoverCtbs(sourcePath);
                // The flag is true if either a per-view record for this view or a global record
                // (view key -1) exists. This is the same pair of keys that DoRestore checks, in
                // the same order.
                bool hasPriorApply = cache.Get(import.Id.Value, view.Id.Value) != null
                                  || cache.Get(import.Id.Value, -1L) != null;
                list.Add(new ApplyCtbLinkOption(import.Id.Value, displayName, sourcePath, ctbs, hasPriorApply));
            }
            return list;
        }

        /// <summary>
        /// Returns null when there is no external reference, when the absolute path is empty, or
        /// when any call throws; the exception is logged.
        /// </summary>
        private static string ResolveSourcePath(CADLinkType cadType)
        {
            try
            {
                ExternalFileReference external = cadType.GetExternalFileReference();
                if (external == null) return null;
                ModelPath mp = external.GetAbsolutePath();
                if (mp == null || mp.Empty) return null;
                return ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
            }
            catch (Exception ex)
            {
                Diag.Error("apply_ctb", "resolve", DiagReason.path_resolve_failed, ex);
                return null;
            }
        }

        /// <summary>
        /// Looks for *.ctb in the source file's own folder and in its direct subfolders, one level
        /// deep. For a source in folder P, files in P and in P\X are found, but not those in P\X\Y.
        /// A missing folder gives an empty list.
        /// </summary>
        private static IReadOnlyList<string> DiscoverCtbs(string sourcePath)
        {
            var hits = new List<string>();
            try
            {
                string dir = Path.GetDirectoryName(sourcePath);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return hits;

                hits.AddRange(SafeEnumerateCtb(dir));
                foreach (string sub in SafeEnumerateDirectories(dir))
                    hits.AddRange(SafeEnumerateCtb(sub));
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and the CTB paths gathered so far are still
                // returned.
                Diag.Error("apply_ctb", "discover", DiagReason.ctb_discover_failed, ex);
            }
            return hits;
        }

        // Access errors on a single folder must not abort discovery.
        private static IEnumerable<string> SafeEnumerateCtb(string dir)
        {
            // Only the top level of the given folder is searched; the subfolder walk happens in
            // DiscoverCtbs.
            try { return Directory.EnumerateFiles(dir, "*.ctb", SearchOption.TopDirectoryOnly); }
            catch (Exception ex) { Diag.Error("apply_ctb", "discover", DiagReason.ctb_discover_failed, ex); return Array.Empty<string>(); }
        }

        private static IEnumerable<string> SafeEnumerateDirectories(string dir)
        {
            // Lists immediate subdirectories only, with no recursion.
            try { return Directory.EnumerateDirectories(dir); }
            catch (Exception ex) { Diag.Error("apply_ctb", "discover", DiagReason.ctb_discover_failed, ex); return Array.Empty<string>(); }
        }

        // ---- Apply ------------------------------------------------------

        private static Result DoApply(
            Document doc,
            View view,
            ApplyCtbChoice choice,
            CtbApplyStateCache cache,
            IntPtr handle)
        {
            // The id chosen in the dialog is resolved again here. If the element is gone by now,
            // the command shows a message and returns Cancelled.
            var import = doc.GetElement(new ElementId(choice.SelectedElementIdValue)) as ImportInstance;
            if (import == null)
            {
                Diag.Error("apply_ctb", "resolve", DiagReason.link_missing);
                VitDialog.Info(handle, "Garvavel — " + L.T("ctb.title.short"),
                    L.T("ctb.err.linkNotFound"), null, L.T("common.close"));
                return Result.Cancelled;
            }

            CtbFile ctb;
            // A CTB that cannot be parsed ends the command with Failed rather than Cancelled,
            // after logging to both logs.
            try { ctb = CtbParser.Parse(choice.CtbFilePath); }
            catch (Exception ex)
            {
                GarvavelLog.Exception("ctb.apply.parse", ex);
                Diag.Error("apply_ctb", "parse", DiagReason.ctb_parse_failed, ex);
                VitDialog.Info(handle, "Garvavel — " + L.T("ctb.title.short"),
                    L.T("ctb.err.parse"), null, L.T("common.close"));
                return Result.Failed;
            }

            // readKey is set only by the DWG export path. When it is null, the generic no-layers
            // body is shown.
            DwgLayerColorScan scan = ReadLayersFromImport(doc, import, out string? readKey);
            if (scan.Layers.Count == 0)
            {
                Diag.Error("apply_ctb", "read", DiagReason.no_layers);
                VitDialog.Info(handle, "Garvavel — " + L.T("ribbon.applyCtb").Replace("\n", " "),
                    L.T("ctb.error.noLayers.title"),
                    L.T(readKey ?? "ctb.error.noLayers.body"),
                    L.T("common.close"));
                return Result.Cancelled;
            }

            // When the plan has no active changes, the command returns Succeeded without opening a
            // transaction or writing a cache record, so Restore stays unavailable for it.
            CtbApplyPlan plan = CtbApplyService.BuildPlan(ctb, scan);
            if (plan.ActiveChanges == 0)
            {
                VitDialog.Info(handle, "Garvavel — " + L.T("ctb.title.short"),
                    L.T("ctb.noChange"), null, L.T("common.close"));
                return Result.Succeeded;
            }

            // A single transaction wraps all override changes, so one Ctrl-Z
            // reverts the whole plan; the cache is written after the commit.
            var snapshots = new List<CtbLayerSnapshot>();
            // Counts actions whose subcategory was found. An action whose apply call caught and
            // logged an exception is still counted.
            int applied = 0;
            using (var tx = new Transaction(doc, "Garvavel — החל CTB"))
            {
                tx.Start();
                foreach (CtbLayerApplyAction action in plan.Actions)
                {
                    // Actions that would change nothing are skipped, so they get no snapshot.
                    if (!action.ChangesAnything) continue;
                    // A CTB layer with no matching import subcategory is skipped without a
                    // message.
                    Category sub = FindSubCategory(import, action.LayerName);
                    if (sub == null) continue;

                    // The snapshot is taken before the change, so it holds the values as they were
                    // before this apply. It is captured in per-view mode too, even though a
                    // per-view restore only clears overrides.
                    snapshots.Add(CaptureSnapshot(sub));
                    if (choice.PerViewOnly) ApplyPerView(view, sub, action);
                    else ApplyGlobal(sub, action);
                    applied++;
                }
                // A status other than Committed is only logged; the cache record, log line and
                // toast below still run.
                if (tx.Commit() != TransactionStatus.Committed)
                    Diag.Error("apply_ctb", "apply", DiagReason.commit_not_committed);
            }

            // Global applies are keyed with -1 and per-view applies with the view's id, matching
            // the lookups in CollectLinksInView and DoRestore.
            long viewKey = choice.PerViewOnly ? view.Id.Value : -1L;
            cache.Record(new CtbApplyEntry(
                import.Id.Value,
                viewKey,
                choice.CtbFilePath,
                DateTime.UtcNow,
                snapshots));

            GarvavelLog.Write("ctb.apply",
                $"link={import.Id.Value} view={viewKey} ctb={GarvavelLog.Tok(choice.CtbFilePath)} " +
                $"hits={plan.AciHits} misses={plan.AciMisses} applied={applied}");

            // The toast shows only the CTB's file name, not its folder, followed by the number of
            // layers applied, and lasts 3000 ms.
            GarvavelToast.ShowSuccess(
                L.T("ctb.toast.applied.prefix") + Bidi.Ltr(Path.GetFileName(choice.CtbFilePath)) + L.T("ctb.toast.applied.mid") + applied + L.T("ctb.toast.applied.suffix"),
                handle,
                3000);
            // A trial use is consumed only when at least one layer was changed.
            if (applied > 0)
                LicenseGuard.CommitTrialUse();

            try
            {
                // duration_ms is always sent as 0 here.
                TelemetryService.Track("command_invoked",
                    "command", "apply_ctb",
                    "success", true,
                    "duration_ms", 0L);
                TelemetryService.Track("ctb_applied",
                    "layers_affected", applied,
                    "scope", choice.PerViewOnly ? "per_view" : "global");
            }
            catch { /* swallow — telemetry must never break the artist's command */ }

            return Result.Succeeded;
        }

        // ---- Restore ----------------------------------------------------

        internal static Result DoRestore(
            Document doc,
            View view,
            ApplyCtbChoice choice,
            CtbApplyStateCache cache,
            IntPtr handle,
            bool showToast = true,
            bool commitOnSuccess = false)
        {
            // Finds the record for this import, first for the active view and then the global one,
            // reverts the subcategories it lists, and removes the record. Execute passes
            // commitOnSuccess true; the parameter's default is false.
            var import = doc.GetElement(new ElementId(choice.SelectedElementIdValue)) as ImportInstance;
            if (import == null)
            {
                Diag.Error("apply_ctb", "restore", DiagReason.link_missing);
                VitDialog.Info(handle, "Garvavel — " + L.T("ctb.restoreTitle.short"),
                    L.T("ctb.restore.linkNotFound"), null, L.T("common.close"));
                return Result.Cancelled;
            }

            // When both a per-view and a global record exist, only the per-view one is reverted by
            // this call; the global one remains for a later restore.
            CtbApplyEntry entry = cache.Get(import.Id.Value, view.Id.Value)
                               ?? cache.Get(import.Id.Value, -1L);
            if (entry == null)
            {
                Diag.Error("apply_ctb", "restore", DiagReason.no_record);
                VitDialog.Info(handle, "Garvavel — " + L.T("ctb.restoreTitle.short"),
                    L.T("ctb.restore.noRecord"), null, L.T("common.close"));
                return Result.Cancelled;
            }

            int restored = 0;
            using (var tx = new Transaction(doc, "Garvavel — שחזר מקור CTB"))
            {
                tx.Start();
                // A view key of -1 means the recorded apply was global.
                bool perView = entry.ViewIdValue != -1L;
                // Per-view overrides are cleared on the view stored in the entry. A global restore
                // writes to the subcategory itself, and the view parameter is not used further.
                View target = perView ? (View)doc.GetElement(new ElementId(entry.ViewIdValue)) : view;
                foreach (CtbLayerSnapshot original in entry.Originals)
                {
                    Category sub = FindSubCategory(import, original.LayerName);
                    if (sub == null) continue;

                    if (perView)
                    {
                        try
                        {
                            // An empty OverrideGraphicSettings removes every override on this
                            // subcategory in the view. The snapshot is not consulted, so overrides
                            // that existed before the apply are cleared too.
                            target.SetCategoryOverrides(sub.Id, new OverrideGraphicSettings());
                        }
                        catch (Exception ex)
                        {
                            GarvavelLog.Exception("ctb.restore.override", ex);
                            Diag.Error("apply_ctb", "restore", DiagReason.restore_entry_failed, ex);
                            // A failed entry is logged and skipped, and it does not add to the
                            // restored count.
                            continue;
                        }
                    }
                    else
                    {
                        try
                        {
                            // If the snapshot could not read a colour, its stored values are
                            // 0,0,0, so black is written back.
                            sub.LineColor = new Color(original.R, original.G, original.B);
                            // A weight of -1, meaning it could not be captured, or any value
                            // outside 1 to 16 leaves the current weight unchanged.
                            if (original.LineWeightIndex >= 1 && original.LineWeightIndex <= 16)
                                sub.SetLineWeight(original.LineWeightIndex, GraphicsStyleType.Projection);
                        }
                        catch (Exception ex)
                        {
                            GarvavelLog.Exception("ctb.restore.global", ex);
                            Diag.Error("apply_ctb", "restore", DiagReason.restore_entry_failed, ex);
                            continue;
                        }
                    }
                    restored++;
                }
                if (tx.Commit() != TransactionStatus.Committed)
                    Diag.Error("apply_ctb", "restore", DiagReason.commit_not_committed);
            }

            // The record is removed even when nothing was restored, so a second Restore reports
            // that no record exists.
            cache.Remove(import.Id.Value, entry.ViewIdValue);
            GarvavelLog.Write("ctb.restore",
                $"link={import.Id.Value} view={entry.ViewIdValue} restored={restored}");

            if (showToast)
                GarvavelToast.ShowSuccess(
                    L.T("ctb.restore.toast.prefix") + restored + L.T("ctb.restore.toast.suffix"),
                    handle,
                    3000);
            // A trial use is consumed only when the caller asks for it and at least one layer was
            // reverted.
            if (commitOnSuccess && restored > 0)
                LicenseGuard.CommitTrialUse();

            return Result.Succeeded;
        }

        // ---- DWG layer reading (DXF directly, DWG via exported DXF) ------

        /// <summary>
        /// Read (name, ACI colour) per layer from the import's source file.
        /// DXF sources are read directly; DWG sources are first exported to a
        /// temporary DXF, which is deleted afterwards. On failure an empty scan
        /// is returned and <paramref name="failureKey"/> may name the message.
        /// </summary>
        private static DwgLayerColorScan ReadLayersFromImport(Document doc, ImportInstance import, out string failureKey)
        {
            // failureKey stays null on the DXF path and on early returns, so DoApply falls back to
            // the generic no-layers message.
            failureKey = null;
            var cadType = doc.GetElement(import.GetTypeId()) as CADLinkType;
            if (cadType == null) return new DwgLayerColorScan(Array.Empty<DwgLayerColor>());

            string sourcePath = ResolveSourcePath(cadType);
            if (sourcePath == null) return new DwgLayerColorScan(Array.Empty<DwgLayerColor>());

            var reader = new DwgLayerColorReader();
            // A DXF is read in place. A read error is logged, but whatever scan came back is still
            // returned, and it may be empty.
            if (string.Equals(Path.GetExtension(sourcePath), ".dxf", StringComparison.OrdinalIgnoreCase))
            {
                string? err;
                DwgLayerColorScan dxfScan = reader.ReadFromDxfPath(sourcePath, out err);
                if (err != null) Diag.Error("apply_ctb", "read", ReadReason(err));
                if (err != null) GarvavelLog.Write("ctb.apply.layer_read", "reason=" + err);
                return dxfScan;
            }
            else
            {
                // The accoreconsole location comes from the config override when one is set, as
                // resolved by DwgReverseService.
                string accorePath = DwgReverseService.ResolveAccoreConsole(GarvavelConfig.Load(null).AccoreConsolePathOverride);
                string enginePath = null;
                try
                {
                    // The engine is looked up next to this add-in's assembly. Any exception leaves
                    // enginePath null, so the factory has to work from accore alone.
                    enginePath = EngineHostClient.Locate(Path.GetDirectoryName(typeof(ApplyCtbCommand).Assembly.Location));
                }
                catch
                {
                }

                // Only the Exporter from the factory's result is used here.
                IDwgDxfExporter exporter = DwgReverserFactory.Create(
                    accorePath,
                    enginePath,
                    new DxfTextReverser(false, true, null),
                    null,
                    null).Exporter;
                // With neither exporter available, the user is told that no engine was found.
                if (exporter == null)
                {
                    failureKey = "ctb.error.noEngine.body";
                    Diag.Error("apply_ctb", "dwg", DiagReason.autocad_missing);
                    GarvavelLog.Write("ctb.apply.dwg_no_accore", "source=" + GarvavelLog.Tok(sourcePath));
                    return new DwgLayerColorScan(Array.Empty<DwgLayerColor>());
                }

                string exportError;
                bool viaEngine;
                // Returns a temporary DXF path, or null on failure. viaEngine records which
                // exporter produced it and is passed on to the reader.
                string dxfPath = DxfExport.Export(exporter, sourcePath, out exportError, out viaEngine);
                if (dxfPath == null)
                {
                    // The raw export error text is mapped to a localized message key for the
                    // dialog.
                    failureKey = FixFailureText.CtbBodyKey(exportError);
                    Diag.Error("apply_ctb", "dwg", DiagReason.dwg_export_failed);
                    GarvavelLog.Write("ctb.apply.dwg_export_fail",
                        "source=" + GarvavelLog.Tok(sourcePath) + " err=" + exportError);
                    return new DwgLayerColorScan(Array.Empty<DwgLayerColor>());
                }

                try
                {
                    string readError;
                    DwgLayerColorScan scan = reader.ReadFromDxfPath(dxfPath, viaEngine, out readError);
                    if (readError != null) Diag.Error("apply_ctb", "read", ReadReason(readError));
                    GarvavelLog.Write("ctb.apply.dwg_via_dxf",
                        "source=" + GarvavelLog.Tok(sourcePath) +
                        " layers=" + scan.Layers.Count +
                        " engine=" + viaEngine +
                        (readError != null ? " reason=" + readError : ""));
                    return scan;
                }
                finally
                {
                    // The temporary DXF is deleted whether reading succeeds or throws, and
                    // deletion errors are ignored.
                    try { File.Delete(dxfPath); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Maps a reader error by its prefix: text starting with "io" gives read_io, "access" gives
        /// read_access, and anything else gives read_parse. The test is ordinal and case-sensitive,
        /// so "IO error" maps to read_parse.
        /// </summary>
        private static Garvavel.Core.Diagnostics.DiagReason ReadReason(string reason)
            => reason.StartsWith("io", StringComparison.Ordinal) ? Garvavel.Core.Diagnostics.DiagReason.read_io
             : reason.StartsWith("access", StringComparison.Ordinal) ? Garvavel.Core.Diagnostics.DiagReason.read_access
             : Garvavel.Core.Diagnostics.DiagReason.read_parse;

        /// <summary>
        /// Matches the layer name to a subcategory of the import's category, ignoring case, and
        /// returns the first match. Returns null when the category or its subcategories are absent.
        /// </summary>
        private static Category FindSubCategory(ImportInstance import, string layerName)
        {
            Category parent = import.Category;
            if (parent?.SubCategories == null) return null;
            foreach (Category sub in parent.SubCategories)
            {
                if (sub == null) continue;
                if (string.Equals(sub.Name, layerName, StringComparison.OrdinalIgnoreCase))
                    return sub;
            }
            return null;
        }

        // ---- Apply / restore primitives ---------------------------------

        private static CtbLayerSnapshot CaptureSnapshot(Category sub)
        {
            // Defaults of 0,0,0 stay when the colour is null, invalid or throws on read. Errors
            // are logged and not rethrown, so a failed snapshot never stops the apply.
            byte r = 0, g = 0, b = 0;
            try
            {
                Color c = sub.LineColor;
                if (c != null && c.IsValid) { r = c.Red; g = c.Green; b = c.Blue; }
            }
            catch (Exception ex)
            {
                Diag.Error("apply_ctb", "state", DiagReason.snapshot_failed, ex);
            }

            // -1 marks a missing or unreadable projection weight, and a global restore skips it.
            int weight = -1;
            try
            {
                int? w = sub.GetLineWeight(GraphicsStyleType.Projection);
                if (w.HasValue) weight = w.Value;
            }
            catch (Exception ex)
            {
                Diag.Error("apply_ctb", "state", DiagReason.snapshot_failed, ex);
            }

            return new CtbLayerSnapshot(sub.Name ?? string.Empty, r, g, b, weight);
        }

        private static void ApplyPerView(View view, Category sub, CtbLayerApplyAction action)
        {
            // One override object carries the same colour and weight for both projection and cut
            // lines. Setting it replaces any override the subcategory already had in this view,
            // and parts left unset remain unset.
            var ogs = new OverrideGraphicSettings();
            try
            {
                if (action.OverrideColor.HasValue)
                {
                    CtbColor c = action.OverrideColor.Value;
                    var revitColor = new Color(c.R, c.G, c.B);
                    ogs.SetProjectionLineColor(revitColor);
                    ogs.SetCutLineColor(revitColor);
                }
                if (action.LineweightMm.HasValue)
                {
                    int idx = MmToRevitLineweightIndex(action.LineweightMm.Value);
                    // A non-positive CTB weight gives -1, so the weight is left out and only the
                    // colour is overridden.
                    if (idx >= 1)
                    {
                        ogs.SetProjectionLineWeight(idx);
                        ogs.SetCutLineWeight(idx);
                    }
                }
                view.SetCategoryOverrides(sub.Id, ogs);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the remaining layers in the
                // transaction still get their overrides.
                GarvavelLog.Exception("ctb.apply.perview", ex);
                Diag.Error("apply_ctb", "apply", DiagReason.apply_perview_failed, ex);
            }
        }

        private static void ApplyGlobal(Category sub, CtbLayerApplyAction action)
        {
            // Changes the subcategory itself, which affects every view that shows this import.
            // Only the projection weight is set, not the cut weight.
            try
            {
                if (action.OverrideColor.HasValue)
                {
                    CtbColor c = action.OverrideColor.Value;
                    // The colour is written before the weight, so if setting the weight throws,
                    // the new colour stays in place.
                    sub.LineColor = new Color(c.R, c.G, c.B);
                }
                if (action.LineweightMm.HasValue)
                {
                    int idx = MmToRevitLineweightIndex(action.LineweightMm.Value);
                    if (idx >= 1) sub.SetLineWeight(idx, GraphicsStyleType.Projection);
                }
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("ctb.apply.global", ex);
                Diag.Error("apply_ctb", "apply", DiagReason.apply_global_failed, ex);
            }
        }

        /// <summary>
        /// Snap a CTB lineweight in mm to the nearest Revit lineweight index
        /// (1..16). Returns -1 when the input is invalid so the caller skips.
        /// </summary>
        private static int MmToRevitLineweightIndex(double mm)
        {
            // Picks the closest table entry by absolute difference. For example, 0.32 gives a
            // difference of 0.02 at index 10 (0.30) and 0.03 at index 11 (0.35), so it returns 10.
            // Any value above 1.00 returns 16, and values between 0 and 0.025 return 1. Because
            // the comparison is strict, an equal difference keeps the lower index.
            if (mm <= 0) return -1;
            int best = 1;
            double bestDelta = Math.Abs(RevitLineweightDefaultsMm[1] - mm);
            for (int i = 2; i <= 16; i++)
            {
                double delta = Math.Abs(RevitLineweightDefaultsMm[i] - mm);
                if (delta < bestDelta) { best = i; bestDelta = delta; }
            }
            return best;
        }

        private sealed class ImportOnlyFilter : ISelectionFilter
        {
            /// <summary>
            /// Only imports are accepted as elements; once an element passes, any reference on it
            /// is allowed.
            /// </summary>
            public bool AllowElement(Element e) => e is ImportInstance;
            public bool AllowReference(Reference r, XYZ p) => true;
        }
    }
}
