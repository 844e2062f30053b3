/*
 * Lets the user pick layers of imported CAD drawings in the active view and then edits their
 * visibility, line color and line weight in Revit. The pick loop repeatedly calls PickObject,
 * resolves the hit geometry to its layer's category and collects it in byId. A Revit
 * TransactionGroup wraps every tint transaction and is rolled back at the end, so the Clay
 * highlight never persists. The byId, tinted and removedKeys collections are shared by the loop,
 * the panel's Removed handler and ApplyTint. A confirmed session snapshots the original values,
 * shows LayerEditDialog and writes the changes in one transaction inside a second group that
 * Assimilate merges into a single undo step; the trial use is committed only at the end of that
 * path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Garvavel.Core.Dwg;
using Garvavel.Core.I18n;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.State;
using Garvavel.Core.Ui;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands
{
    /// <summary>
    /// שכבות מתוך DWG מיובא ב-Revit — בחירה על השרטוט, ועריכת נראות, צבע ועובי קו של ה-Category
    /// ב-Revit בלבד — קובץ ה-DWG המקורי לא משתנה.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class LayerEditCommand : IExternalCommand
    {
        /// <summary>
        /// Lets PickObject land only on ImportInstance elements; any reference on such an element
        /// is accepted, so the point under the cursor decides which geometry and therefore which
        /// layer is read.
        /// </summary>
        private sealed class ImportOnlyFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is ImportInstance;
            public bool AllowReference(Reference r, XYZ p) => true;
        }

        /// <summary>צבע הדגשת הבחירה (Projection Lines).</summary>
        private static readonly Color Clay = new Color(217, 119, 87);

        /// <summary>שכבה שנבחרה מהשרטוט, לפי ה-Category שלה.</summary>
        private sealed class PickedLayer
        {
            /// <summary>
            /// Qualifier is parsed once from the category name here and is never refreshed
            /// afterwards.
            /// </summary>
            public PickedLayer(Category category, string importName)
            {
                Category = category;
                ImportName = importName;
                Qualifier = XrefQualifier.Parse(category.Name);
            }
            /// <summary>
            /// Defaults to 1 and is overwritten only when the category reports a weight of 1 or
            /// more; the dialog is seeded with it and edits compare against it. Example: a null
            /// reading leaves CurLineWeight 1 and RecordedLineWeight -1, so the snapshot can tell a
            /// real reading from the default.
            /// </summary>
            public int CurLineWeight { get; set; } = 1;
            /// <summary>המשקל שנקרא מה-Category — -1 אם לא נקרא.</summary>
            public int RecordedLineWeight { get; set; } = -1;
            public Category Category { get; }
            public string ImportName { get; }
            /// <summary>הפירוק של שם ה-Category לשם שכבה ול-XREF.</summary>
            public LayerQualifier Qualifier { get; }
            /// <summary>
            /// CurHidden, R, G and B hold what was read at pick time; they stay false and 0,0,0
            /// when a read throws or the color is invalid.
            /// </summary>
            public bool CurHidden { get; set; }
            public byte R { get; set; }
            public byte G { get; set; }
            public byte B { get; set; }
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license gate runs before anything touches the document; a refusal is logged and
            // returns Cancelled.
            if (!Licensing.LicenseGuard.Ensure(commandData, true, true, nameof(Execute)))
            {
                Diag.Error("layer_edit", "gate", DiagReason.LicenseInvalid);
                return Result.Cancelled;
            }
            var uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc is null) { message = L.T("common.noActiveDoc"); return Result.Failed; }

            var doc = uidoc.Document;
            // The Revit main window handle owns the toasts, the pick panel and the dialog, and it
            // is also the target that escape is sent to.
            var handle = Process.GetCurrentProcess().MainWindowHandle;
            var docKey = DisplayEditKeys.DocKeyOf(doc);
            // Prefers the active graphical view and falls back to the document's active view;
            // PickViewRule decides from the view type name and the template flag whether picking
            // can start.
            var view = uidoc.ActiveGraphicalView ?? doc.ActiveView;
            if (view is null || !PickViewRule.IsPickable(view.ViewType.ToString(), view.IsTemplate))
            {
                GarvavelLog.Write("layeredit.pick.noView", $"view={(view is null ? "<null>" : GarvavelLog.Tok(view.Name))} type={view?.ViewType.ToString() ?? "-"}");
                try { GarvavelToast.Show(L.T("layer.pick.noView"), warning: true, ownerHandle: handle); } catch { }
                return Result.Cancelled;
            }
            // Taken before any tint is applied, so the end log can show whether the rollback
            // returned every layer override to this state.
            string overridesBefore = DumpOverrides(doc, view);
            int trialBefore = -1;
            try { trialBefore = Core.Licensing.LicenseManager.TrialRemaining(); } catch { }
            PickKeyHook.Log = m => GarvavelLog.Write("layeredit.pick.hook", m);
            // When true, no tint is applied during picking and no view override is written later;
            // only the category itself is edited, and a warning toast explains this.
            bool viewLocksCategories = LayerViewNudge.TemplateControlsOverrides(doc, view);
            // גוון הבחירה זמני בלבד: בתום הבחירה ה-TransactionGroup מתגלגל אחורה ולא נשמר מידע.
            GarvavelLog.Write("layeredit.pick.start", $"view={GarvavelLog.Tok(view.Name)} templateControlsVG={viewLocksCategories} trialRemaining={trialBefore}\n{overridesBefore}");
            if (viewLocksCategories)
            {
                try { GarvavelToast.Show(L.T("layer.pick.templateNoTint"), warning: true, ownerHandle: handle); } catch { }
            }
            // byId holds the picked layers keyed by category id value, one row each; tinted holds
            // each tinted category's overrides from before the tint; removedKeys holds ids removed
            // in the panel and waiting for ApplyTint to restore them.
            var byId = new Dictionary<long, PickedLayer>();
            var tinted = new Dictionary<long, OverrideGraphicSettings>();   // ערך מקור לפני גוון בחירה
            var removedKeys = new List<long>();
            bool endRequested = false;
            DispatcherTimer? escTimer = null;
            TransactionGroup? group = null;
            LayerPickPanel? panel = null;
            PickKeyHook? hook = null;
            try
            {
                // If the group cannot start, group stays null and picking continues with no tint
                // at all, because every ApplyTint call is guarded by group.
                try
                {
                    group = new TransactionGroup(doc, "Garvavel — בחירת שכבות");
                    group.Start();
                }
                catch (Exception ex) { GarvavelLog.Exception("layeredit.tint.group", ex); group = null; }

                panel = new LayerPickPanel(handle);
                // Removing a row drops the layer from byId and restores its original overrides at
                // once, so the view stops showing that layer as picked.
                panel.Removed += key =>
                {
                    removedKeys.Add(key);
                    byId.Remove(key);
                    if (group is not null) ApplyTint(doc, uidoc, view, null, removedKeys, tinted);
                };
                // Ends the blocking PickObject call from outside by posting escape to the main
                // window every 120 ms, which makes PickObject throw OperationCanceledException.
                // The endRequested flag blocks a second timer and also marks the session as
                // confirmed rather than cancelled.
                Action requestEnd = () =>
                {
                    if (endRequested) return;
                    endRequested = true;
                    int tries = 0;
                    escTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
                    escTimer.Tick += (s, e) =>
                    {
                        try
                        {
                            tries++;
                            // Tick 13 stops the timer, so at most 12 escapes go out (about 1.4 s);
                            // otherwise the timer runs until the finally block stops it once the
                            // loop has exited.
                            if (tries > 12) { escTimer.Stop(); return; }
                            if (!PickKeyHook.SendEscape(handle))
                            {
                                escTimer.Stop();
                                endRequested = false;    // השליחה נכשלה: אפשר לנסות שוב בבקשה הבאה
                            }
                        }
                        catch (Exception ex)
                        {
                            escTimer.Stop();
                            Diag.Error("layer_edit", "esc_timer", DiagReason.TimerFailed, ex);
                            throw;
                        }
                    };
                    escTimer.Start();
                };
                panel.EndRequested += requestEnd;
                panel.Show();
                // The key hook gets the same end callback as the panel, so both lead to the single
                // escape sequence guarded by endRequested.
                hook = new PickKeyHook(requestEnd);

                // Each pass asks for one point. An escape from the user or from the timer breaks
                // the loop; only endRequested tells the two apart afterwards.
                while (true)
                {
                    Reference hit;
                    try { hit = uidoc.Selection.PickObject(ObjectType.PointOnElement, new ImportOnlyFilter(), L.T(byId.Count == 0 ? "layer.pick.prompt" : "layer.pick.prompt.again")); }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }

                    PickedLayer? touched = null;
                    try
                    {
                        // Because continue is inside the try block, a pick that resolves to
                        // nothing or to an already listed layer also skips the tint and the panel
                        // move below.
                        if (doc.GetElement(hit.ElementId) is not ImportInstance instance) continue;

                        var type = doc.GetElement(instance.GetTypeId()) as CADLinkType;
                        // Name fallback: CAD link type name, then the instance's category name,
                        // then "(?)".
                        string importName = type?.Name ?? instance.Category?.Name ?? "(?)";

                        // The layer is resolved from the geometry under the picked point, through
                        // its graphics style to that style's category. Geometry with no style
                        // gives InvalidElementId, no GraphicsStyle and a null category, so the
                        // pick is skipped.
                        var geom = instance.GetGeometryObjectFromReference(hit);
                        var styleId = geom?.GraphicsStyleId ?? ElementId.InvalidElementId;
                        var style = doc.GetElement(styleId) as GraphicsStyle;
                        var category = style?.GraphicsStyleCategory;
                        if (category is null) continue;
                        if (byId.ContainsKey(category.Id.Value)) continue;    // אותה category — לא מוסיפים שורה שנייה

                        var layer = new PickedLayer(category, importName);
                        // Each read is guarded on its own, so a failing read keeps that field's
                        // default and the layer is still added.
                        try { layer.CurHidden = view.GetCategoryHidden(category.Id); } catch { }
                        try
                        {
                            var c = category.LineColor;
                            if (c is not null && c.IsValid) { layer.R = c.Red; layer.G = c.Green; layer.B = c.Blue; }
                        }
                        catch { }
                        try
                        {
                            int? w = category.GetLineWeight(GraphicsStyleType.Projection);
                            // A null or sub-1 weight leaves both weight fields at their defaults.
                            if (w.HasValue && w.Value >= 1) { layer.CurLineWeight = w.Value; layer.RecordedLineWeight = w.Value; }
                        }
                        catch { }

                        byId[category.Id.Value] = layer;
                        touched = layer;
                        // The row key is the category id value, the same key that the panel's
                        // Removed event hands back to remove it from byId.
                        panel.AddRow(category.Id.Value, layer.Qualifier.LayerName);
                    }
                    catch (Exception ex)
                    {
                        GarvavelLog.Exception("layeredit.resolve", ex);
                        Diag.Error("layer_edit", "pick", DiagReason.SelectionInvalid, ex);
                    }
                    // Runs after every pick attempt that reaches this line, including failed ones
                    // where touched is null; then ApplyTint only handles pending removals, or
                    // returns at once if there are none.
                    if (group is not null && !viewLocksCategories) ApplyTint(doc, uidoc, view, touched, removedKeys, tinted);
                    if (byId.Count == 1 && touched is not null) panel.MoveNearCursor();    // הפאנל עובר ליד הסמן אחרי השורה הראשונה
                }
            }
            finally
            {
                // Teardown order: stop the escape timer, release the hook and close the panel,
                // then roll back the group so every tint transaction vanishes, and refresh so the
                // view shows it.
                escTimer?.Stop();
                hook?.Dispose();
                panel?.Close();
                if (group is not null)
                {
                    try { if (group.GetStatus() == TransactionStatus.Started) group.RollBack(); }
                    catch (Exception ex) { GarvavelLog.Exception("layeredit.tint.rollback", ex); }
                    try { uidoc.RefreshActiveView(); } catch { }
                }
                // The after dump is appended to the log only when it differs from the before dump.
                string overridesAfter = DumpOverrides(doc, view);
                GarvavelLog.Write("layeredit.pick.end", $"overridesIdenticalToBefore={overridesAfter == overridesBefore} endRequested={endRequested} picked={byId.Count}{(overridesAfter == overridesBefore ? "" : "\nAFTER:\n" + overridesAfter)}");
            }

            // Continues only when the loop ended through requestEnd with at least one layer; a
            // plain escape from the user leaves endRequested false and returns here before any
            // trial use is committed.
            if (!endRequested || byId.Count == 0)
            {
                int trialAfter = -1;
                try { trialAfter = Core.Licensing.LicenseManager.TrialRemaining(); } catch { }
                GarvavelLog.Write("layeredit.pick.cancel", $"no edit, no trial use: trialRemaining before={trialBefore} after={trialAfter}");
                return Result.Cancelled;
            }

            var picked = byId.Values.ToList();
            // שומרים את הערכים המקוריים לפני העריכה.
            var snapshotCache = new DisplayEditStateCache();
            foreach (var l in picked)
            {
                snapshotCache.RecordLayerOriginalIfAbsent(docKey, l.Category.Name, l.Category.Id.Value, l.R, l.G, l.B, l.RecordedLineWeight);
                snapshotCache.RecordLayerViewVisibilityIfAbsent(docKey, l.Category.Name, view.Id.Value, l.CurHidden);
                if (!viewLocksCategories)
                {
                    try
                    {
                        var ogs = view.GetCategoryOverrides(l.Category.Id);
                        var oc = ogs.ProjectionLineColor;
                        bool hasColor = oc is not null && oc.IsValid;
                        // InvalidPenNumber means there is no weight override and is stored as -1;
                        // a missing color override is stored as hasColor false with 0,0,0.
                        int weight = ogs.ProjectionLineWeight == OverrideGraphicSettings.InvalidPenNumber ? -1 : ogs.ProjectionLineWeight;
                        snapshotCache.RecordLayerViewOverrideIfAbsent(
                            docKey, l.Category.Name, view.Id.Value, hasColor,
                            hasColor ? oc!.Red : (byte)0,
                            hasColor ? oc!.Green : (byte)0,
                            hasColor ? oc!.Blue : (byte)0, weight);
                    }
                    catch (Exception ex) { GarvavelLog.Exception("layeredit.snapshot.viewOverride", ex); }
                }
            }
            // The dialog is seeded with the first layer's values even when several layers are
            // picked, and the source file is shown only for a single pick. A null result cancels
            // before the trial use is committed.
            var first = picked[0];
            var dlg = LayerEditDialog.Show(
                layerNames: picked.Select(l => l.Qualifier.LayerName).ToList(),
                sourceFile: picked.Count == 1 ? first.Qualifier.XrefName : null,
                importName: first.ImportName,
                curHidden: first.CurHidden, curR: first.R, curG: first.G, curB: first.B, curLineWeight: first.CurLineWeight,
                ownerHandle: handle);
            if (dlg is null) return Result.Cancelled;

            // === החלת השינויים כקבוצה אחת
            int touchedCount = 0, appliedLayerCount = 0, styleWrites = 0;
            bool viewTemplateNoOverride = false;
            // The second group merges all writes into one undo entry through Assimilate. If it
            // cannot start, the writes still go through the single transaction below.
            TransactionGroup? group2 = null;
            try
            {
                group2 = new TransactionGroup(doc, "Garvavel — עריכת layer");
                group2.Start();
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("layeredit.apply.group", ex);
                Diag.Error("layer_edit", "apply", DiagReason.TransactionFailed, ex);
                group2 = null;
            }
            try
            {
              using (var tx = new Transaction(doc, "Garvavel — עריכת layer"))
              {
                tx.Start();
                foreach (var pl in picked)
                {
                    int perLayer = 0;
                    var cat = pl.Category;
                    // Each attribute is written only when the dialog marks it touched and its
                    // value differs from what was read at pick time. Example: with dialog color
                    // 255,0,0, a layer read as 255,0,0 gets no category color write, but the
                    // view-override branch can still run for it.
                    bool hiddenChanged = !Equals(dlg.HiddenInView, pl.CurHidden);
                    if (dlg.VisibilityTouched && hiddenChanged)
                    {
                        try
                        {
                            // The check avoids an exception for categories this view cannot hide;
                            // such layers simply get no visibility write.
                            if (view.CanCategoryBeHidden(cat.Id))
                            {
                                view.SetCategoryHidden(cat.Id, dlg.HiddenInView);
                                perLayer++;
                            }
                        }
                        catch (Exception ex) { GarvavelLog.Exception("layeredit.apply.visibility", ex); Diag.Error("layer_edit", "apply", DiagReason.VisibilityFailed, ex); }
                    }

                    bool colorChanged = dlg.R != pl.R || dlg.G != pl.G || dlg.B != pl.B;
                    if (dlg.ColorTouched && colorChanged)
                    {
                        // LineColor and SetLineWeight change the category's object style for the
                        // whole document, not just this view; styleWrites counts these writes to
                        // decide on regeneration.
                        try { cat.LineColor = new Color(dlg.R, dlg.G, dlg.B); perLayer++; styleWrites++; }
                        catch (Exception ex) { GarvavelLog.Exception("layeredit.apply.color", ex); Diag.Error("layer_edit", "apply", DiagReason.ApplyFailed, ex); }
                    }

                    if (dlg.WeightTouched && dlg.LineWeight != pl.CurLineWeight)
                    {
                        try { cat.SetLineWeight(dlg.LineWeight, GraphicsStyleType.Projection); perLayer++; styleWrites++; }
                        catch (Exception ex) { GarvavelLog.Exception("layeredit.apply.lineweight", ex); Diag.Error("layer_edit", "apply", DiagReason.LineWeightFailed, ex); }
                    }

                    // With a locked template, color and weight reach only the category, and a
                    // toast after commit explains that no view override was written.
                    if ((dlg.ColorTouched || dlg.WeightTouched) && viewLocksCategories) viewTemplateNoOverride = true;
                    if ((dlg.ColorTouched || dlg.WeightTouched) && !viewLocksCategories)
                    {
                        try
                        {
                            // The color override is written when the view has none or it differs.
                            // The weight override is replaced only when one already exists and
                            // differs. Example: an existing weight of InvalidPenNumber with a
                            // dialog weight of 5 writes nothing here, leaving the category weight
                            // set above to apply.
                            var ogsFound = view.GetCategoryOverrides(cat.Id);
                            var fc = ogsFound.ProjectionLineColor;
                            bool foundHasColor = fc is not null && fc.IsValid;

                            bool touched = false;
                            if (dlg.ColorTouched)
                            {
                                if (!foundHasColor || fc!.Red != dlg.R || fc.Green != dlg.G || fc.Blue != dlg.B)
                                { ogsFound.SetProjectionLineColor(new Color(dlg.R, dlg.G, dlg.B)); touched = true; }
                            }
                            if (dlg.WeightTouched && ogsFound.ProjectionLineWeight != OverrideGraphicSettings.InvalidPenNumber
                                                  && ogsFound.ProjectionLineWeight != dlg.LineWeight)
                            { ogsFound.SetProjectionLineWeight(dlg.LineWeight); touched = true; }

                            // SetCategoryOverrides is called only when something changed, so
                            // perLayer counts only real writes.
                            if (touched)
                            {
                                view.SetCategoryOverrides(cat.Id, ogsFound);
                                perLayer++;
                            }
                            GarvavelLog.Write("layeredit.apply.viewOverride",
                                $"layer={GarvavelLog.Tok(cat.Name)} hasColor={foundHasColor} weight={ogsFound.ProjectionLineWeight} written={touched}");
                        }
                        catch (Exception ex) { GarvavelLog.Exception("layeredit.apply.viewOverride", ex); Diag.Error("layer_edit", "apply", DiagReason.ApplyFailed, ex); }
                    }

                    // appliedLayerCount counts layers with at least one write, while touchedCount
                    // sums every write across all layers; the two choose the toast wording below.
                    if (perLayer > 0) appliedLayerCount++;
                    touchedCount += perLayer;
                    GarvavelLog.Write("layeredit.apply",
                        $"layer={GarvavelLog.Tok(cat.Name)} xref={GarvavelLog.Tok(pl.Qualifier.XrefName)} source={GarvavelLog.Tok(pl.Qualifier.LayerName)} " +
                        $"import={GarvavelLog.Tok(pl.ImportName)} applied={perLayer} " +
                        $"hidden:{pl.CurHidden}->{dlg.HiddenInView} color:{pl.R},{pl.G},{pl.B}->{dlg.R},{dlg.G},{dlg.B} lw:{pl.CurLineWeight}->{dlg.LineWeight}");
                }

                // רענון רק אם נכתבו שינויי סגנון ל-Category.
                if (Garvavel.Core.Ui.DisplayRefreshRule.NeedsRegenerate(styleWrites))
                {
                    try { doc.Regenerate(); GarvavelLog.Write("layeredit.apply.regen", $"styleWrites={styleWrites}"); }
                    catch (Exception ex) { GarvavelLog.Exception("layeredit.apply.regen", ex); Diag.Error("layer_edit", "apply", DiagReason.RegenFailed, ex); }
                }
                tx.Commit();
              }
              if (group2 is not null)
              {
                try
                {
                  // After commit, the nudge runs only when category styles were written and the
                  // view is not locked; Assimilate then merges everything into one undo step. If
                  // either call throws, Assimilate is tried once more while the group is still
                  // Started.
                  if (Garvavel.Core.Ui.DisplayRefreshRule.NeedsRegenerate(styleWrites) && !viewLocksCategories)
                      LayerViewNudge.Run(doc, view, picked.Select(pl => pl.Category.Id), "layeredit.apply.nudge");
                  group2.Assimilate();
                }
                catch (Exception ex)
                {
                    GarvavelLog.Exception("layeredit.apply.assimilate", ex);
                    Diag.Error("layer_edit", "apply", DiagReason.AssimilateFailed, ex);
                    try { if (group2.GetStatus() == TransactionStatus.Started) group2.Assimilate(); } catch { /* best-effort */ }
                }
              }
            }
            catch (Exception ex)
            {
                // On any failure the group is rolled back if still started and the exception is
                // rethrown. The using block has already disposed the transaction, and disposing a
                // started Revit transaction rolls it back.
                Diag.Error("layer_edit", "apply", DiagReason.ValidationFailed, ex);
                try { if (group2 is not null && group2.GetStatus() == TransactionStatus.Started) group2.RollBack(); } catch { /* best-effort */ }
                throw;
            }
            finally
            {
                // Acts only when the group is still Started after the paths above.
                try { if (group2 is not null && group2.GetStatus() == TransactionStatus.Started) group2.Assimilate(); } catch { }
            }
            try { uidoc.RefreshActiveView(); } catch { }
            if (viewTemplateNoOverride)
            {
                try { GarvavelToast.Show(L.T("layer.edit.templateNoOverride"), true, handle, 6000); } catch { }
            }

            // A multi-layer pick reports how many layers changed; a single pick reports the layer
            // name, wrapped by Bidi.Ltr, and the number of writes.
            if (picked.Count > 1)
            {
                if (appliedLayerCount > 0)
                    GarvavelToast.ShowSuccess(L.T("layer.toast.updatedMulti.prefix") + appliedLayerCount + L.T("layer.toast.updatedMulti.suffix"), handle, 3000);
                else
                    GarvavelToast.ShowSuccess(L.T("layer.toast.noChangeMulti"), handle, 3000);
            }
            else
            {
                string chosenName = Bidi.Ltr(picked[0].Qualifier.LayerName);
                if (touchedCount > 0)
                    GarvavelToast.ShowSuccess(L.T("layer.toast.updated.prefix") + chosenName + L.T("layer.toast.updated.mid") + touchedCount + L.T("layer.toast.updated.suffix"), handle, 3000);
                else
                    GarvavelToast.ShowSuccess(L.T("layer.toast.noChange.prefix") + chosenName + L.T("layer.toast.noChange.suffix"), handle, 3000);
            }

            // Zero writes are only logged with reason NoChange; the command still succeeds and
            // commits the trial use below.
            if (touchedCount == 0)
                Diag.Error("layer_edit", "telemetry", DiagReason.NoChange);

            // telemetry: which field changed (never the values themselves) + whether a layer belongs to an XREF
            try
            {
                // "none" when nothing was written and "multiple" for several layers or several
                // writes. Otherwise the single write is classified by comparing dialog and
                // pick-time values in the order visibility, color, lineweight. Example: one layer
                // whose only write was a visibility change gives touchedCount 1 and "visibility";
                // a color change that also wrote a view override gives 2 and "multiple".
                string field = touchedCount == 0 ? "none"
                    : picked.Count > 1 ? "multiple"
                    : touchedCount != 1 ? "multiple"
                    : dlg.HiddenInView != picked[0].CurHidden ? "visibility"
                    : dlg.R != picked[0].R || dlg.G != picked[0].G || dlg.B != picked[0].B ? "color"
                    : "lineweight";
                Garvavel.Revit2024.Telemetry.TelemetryService.Track("layer_edit",
                    "field_changed", field,
                    "is_xref_layer", picked.Any(l => l.Qualifier.IsXref));
            }
            catch { }

            // Reached only after an accepted dialog; every cancel path returns earlier, so an
            // aborted session uses no trial.
            Licensing.LicenseGuard.CommitTrialUse(nameof(Execute));
            try
            {
                GarvavelLog.Write("layeredit.trial", $"after commit: trialRemaining before={trialBefore} after={Garvavel.Core.Licensing.LicenseManager.TrialRemaining()}");
            }
            catch { }

            try { Garvavel.Revit2024.Telemetry.TelemetryService.Track("command_invoked", "command", "layer_edit", "success", true, "duration_ms", 0L); } catch { }
            return Result.Succeeded;
        }

        /// <summary>
        /// צובע ב-Clay את השכבה שנוספה ומשחזר את ה-overrides המקוריים של שכבות שהוסרו מהרשימה.
        /// </summary>
        private static void ApplyTint(Document doc, UIDocument uidoc, Autodesk.Revit.DB.View view,
            PickedLayer? added, List<long> removedKeys, Dictionary<long, OverrideGraphicSettings> tinted)
        {
            // Returns without opening a transaction when there is nothing to tint or restore.
            // Otherwise each call is its own transaction inside the pick group, so the final
            // rollback undoes it.
            if (added is null && removedKeys.Count == 0) return;
            try
            {
                using var tx = new Transaction(doc, "Garvavel — גוון בחירה");
                tx.Start();
                // Restores first: each removed id with a saved original gets those overrides back
                // and is forgotten. Ids that were never tinted are just dropped, and the list is
                // cleared so each removal is handled once.
                foreach (long key in removedKeys)
                {
                    if (!tinted.TryGetValue(key, out var orig)) continue;
                    try { view.SetCategoryOverrides(new ElementId(key), orig); }
                    catch (Exception ex) { GarvavelLog.Exception("layeredit.tint.restore", ex); }
                    tinted.Remove(key);
                }
                removedKeys.Clear();
                // An already tinted category is not tinted again, so its saved original is never
                // replaced by the Clay version.
                if (added is not null && !tinted.ContainsKey(added.Category.Id.Value))
                {
                    try
                    {
                        // Two reads give one value to keep as the original and one to modify; only
                        // the projection line color changes, and any other overrides carry over
                        // into the tint.
                        var orig = view.GetCategoryOverrides(added.Category.Id);    // מה שהתצוגה הציגה עד כה
                        var tint = view.GetCategoryOverrides(added.Category.Id);
                        tint.SetProjectionLineColor(Clay);
                        view.SetCategoryOverrides(added.Category.Id, tint);
                        tinted[added.Category.Id.Value] = orig;
                    }
                    catch (Exception ex) { GarvavelLog.Exception("layeredit.tint.apply", ex); }
                }
                // A failing restore or tint for one layer is logged and the rest still commit; a
                // failure of the whole transaction is logged and picking goes on.
                tx.Commit();
                try { uidoc.RefreshActiveView(); } catch { }
            }
            catch (Exception ex) { GarvavelLog.Exception("layeredit.tint", ex); }
        }

        /// <summary>
        /// מצב ה-overrides של שכבות כל ייבוא CAD בתצוגה — שורה לכל שכבה, ממוינות, ללוג.
        /// </summary>
        private static string DumpOverrides(Document doc, Autodesk.Revit.DB.View view)
        {
            // For each CAD link type, writes one line per subcategory with its override color ("-"
            // when none), projection weight and hidden flag, prefixed by the link type name. Any
            // failure appends "dump failed:" with the message and returns the partial text.
            var sb = new StringBuilder();
            try
            {
                foreach (var linkType in new FilteredElementCollector(doc).OfClass(typeof(CADLinkType)).Cast<CADLinkType>())
                {
                    var parent = linkType.Category;
                    if (parent is null || parent.SubCategories is null) continue;

                    var lines = new List<string>();
                    foreach (Category sub in parent.SubCategories)
                    {
                        var ogs = view.GetCategoryOverrides(sub.Id);
                        var c = ogs.ProjectionLineColor;
                        string color = c is not null && c.IsValid ? $"{c.Red},{c.Green},{c.Blue}" : "-";
                        bool hidden = false;
                        try { hidden = view.GetCategoryHidden(sub.Id); } catch { }
                        lines.Add($"{sub.Id.Value}:{GarvavelLog.Tok(sub.Name)} color={color} lw={ogs.ProjectionLineWeight} hidden={hidden}");
                    }
                    // The ordinal sort makes the text independent of subcategory enumeration
                    // order, which the before/after equality check at the end of picking relies
                    // on.
                    lines.Sort(StringComparer.Ordinal);
                    foreach (string line in lines)
                        sb.Append(GarvavelLog.Tok(linkType.Name)).Append(" | ").AppendLine(line);
                }
            }
            catch (Exception ex)
            {
                sb.Append("dump failed: ").Append(ex.Message);
            }
            return sb.ToString();
        }
    }
}
