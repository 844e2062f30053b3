using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands
{
    /// <summary>
    /// The primary "explore and customize" command: pick one or more layers
    /// (modeless — the panel stays open while you keep picking), then set
    /// visibility, color and lineweight in a single dialog that Esc closes.
    ///
    /// While picking, each picked layer is tinted inside one open
    /// TransactionGroup. That group is always rolled back when picking ends,
    /// so the tint never survives. The dialog's edit is then applied in its
    /// own group and assimilated into one undoable entry.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class LayerEditCommand : IExternalCommand
    {
        /// <summary>
        /// One picked layer with its state read at pick time; these values are both the dialog
        /// defaults and the baseline that decides what changed.
        /// </summary>
        private sealed class PickedLayer
        {
            public PickedLayer(Autodesk.Revit.DB.Category category, string importName)
            {
                Category    = category;
                ImportName  = importName;
                Qualifier   = Garvavel.Core.Dwg.XrefQualifier.Parse(category.Name);
            }

            public Autodesk.Revit.DB.Category Category { get; }
            public string ImportName { get; }
            public Garvavel.Core.Dwg.LayerQualifier Qualifier { get; }
            public bool CurHidden { get; set; }
            public byte R { get; set; }
            public byte G { get; set; }
            public byte B { get; set; }
            public int CurLineWeight { get; set; } = 1;
            /// <summary>
            /// -1 marks that no style weight was read; CurLineWeight keeps 1 so the dialog still
            /// has a valid pen.
            /// </summary>
            public int RecordedLineWeight { get; set; } = -1;
        }

        /// <summary>
        /// Selection filter: a layer-pick click must resolve to an
        /// <see cref="ImportInstance"/>, so any other element is rejected.
        /// Any geometry reference on an accepted import is allowed.
        /// </summary>
        private sealed class ImportOnlyFilter : ISelectionFilter
        {
            /// <summary>
            /// Only imports are offered, so every reference PickObject returns is on an
            /// ImportInstance.
            /// </summary>
            public bool AllowElement(Element e)
            {
                return e is ImportInstance;
            }

            // Geometry hits on an import are valid regardless of the picked sub-layer.
            public bool AllowReference(Reference r, XYZ p)
            {
                return true;
            }
        }

        /// <summary>Model clay — the projection line colour used to tint
        /// picked layers while picking.</summary>
        private static readonly Color Clay = new(0xD9, 0x77, 0x57);

        // Apply (or clear) the clay tint override for the pending pick group.
        // Restores the saved overrides of removed layers, then tints the newly
        // added layer and remembers its original override for the restore.
        private static void ApplyTint(Document doc, UIDocument uidoc, View view, PickedLayer added,
            List<long> removedKeys, Dictionary<long, OverrideGraphicSettings> tinted)
        {
            // Nothing to add and nothing to restore: no transaction is opened, so an empty pick
            // does not leave an empty entry in the pick group.
            if (added == null && removedKeys.Count == 0) return;
            try
            {
                using (var t = new Transaction(doc, "Garvavel — גוון בחירה"))
                {
                    t.Start();
                    foreach (var key in removedKeys)
                    {
                        // Keys removed before their tint was applied (for example under an
                        // override-controlling template) have no saved entry and are only dropped.
                        if (!tinted.TryGetValue(key, out var saved)) continue;
                        try
                        {
                            view.SetCategoryOverrides(new ElementId(key), saved);
                        }
                        catch (Exception restoreEx)
                        {
                            Core.State.GarvavelLog.Exception("layeredit.tint.restore", restoreEx);
                        }
                        tinted.Remove(key);
                    }
                    // Cleared here so the same removals are not restored again by the next pick's
                    // call.
                    removedKeys.Clear();

                    // A layer already in the tinted map keeps its first saved override; tinting it
                    // again would save the tint itself as the original.
                    if (added != null && !tinted.ContainsKey(added.Category.Id.Value))
                    {
                        try
                        {
                            var original = view.GetCategoryOverrides(added.Category.Id);
                            // A second read rather than a copy of the first, so changing the
                            // tint's colour cannot alter the saved original that is restored
                            // later.
                            var tint = view.GetCategoryOverrides(added.Category.Id);
                            tint.SetProjectionLineColor(Clay);
                            view.SetCategoryOverrides(added.Category.Id, tint);
                            // The original is stored only after the tinted override was written,
                            // so a failed tint leaves no entry and a later removal has nothing to
                            // restore.
                            tinted[added.Category.Id.Value] = original;
                        }
                        catch (Exception applyEx)
                        {
                            Core.State.GarvavelLog.Exception("layeredit.tint.apply", applyEx);
                        }
                    }
                    t.Commit();
                }
                // The refresh runs after Commit so the view shows the committed tint; a refresh
                // failure is ignored because the tint is only visual.
                try { uidoc.RefreshActiveView(); } catch { }
            }
            catch (Exception tintEx)
            {
                Core.State.GarvavelLog.Exception("layeredit.tint", tintEx);
            }
        }

        // Diagnostic snapshot of every CAD layer's view override and visibility,
        // one sorted line per layer, used to compare state before and after picking.
        private static string DumpOverrides(Document doc, View view)
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                foreach (var linkType in new FilteredElementCollector(doc).OfClass(typeof(CADLinkType)).Cast<CADLinkType>())
                {
                    var cat = linkType.Category;
                    if (cat == null || cat.SubCategories == null) continue;

                    var lines = new List<string>();
                    foreach (Category sub in cat.SubCategories)
                    {
                        var ogs = view.GetCategoryOverrides(sub.Id);
                        var c = ogs.ProjectionLineColor;
                        var color = c != null && c.IsValid ? $"{c.Red},{c.Green},{c.Blue}" : "-";
                        var hidden = false;
                        // Some categories cannot report hidden state; those are shown as not
                        // hidden rather than failing the whole dump.
                        try { hidden = view.GetCategoryHidden(sub.Id); } catch { }
                        lines.Add($"{sub.Id.Value}:{Core.State.GarvavelLog.Tok(sub.Name)} color={color} lw={ogs.ProjectionLineWeight} hidden={hidden}");
                    }
                    // Ordinal sort makes the output stable across runs and cultures so the before
                    // and after snapshots compare exactly.
                    lines.Sort(StringComparer.Ordinal);
                    foreach (var line in lines)
                        sb.Append(Core.State.GarvavelLog.Tok(linkType.Name)).Append(" | ").AppendLine(line);
                }
            }
            catch (Exception dumpEx)
            {
                sb.Append("dump failed: ").Append(dumpEx.Message);
            }
            return sb.ToString();
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!Licensing.LicenseGuard.Ensure(commandData, true, true, "Execute"))
            {
                Core.Diagnostics.Diag.Error("layer_edit", "gate", Core.Diagnostics.DiagReason.license_denied);
                return Result.Cancelled;
            }
            var uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null)
            {
                message = Core.I18n.L.T("common.noActiveDoc");
                return Result.Failed;
            }
            var doc    = uidoc.Document;
            var handle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            var docKey = DisplayEditKeys.DocKeyOf(doc);
            // The active graphical view is preferred; the document's active view is only a
            // fallback when none is graphical.
            var view   = uidoc.ActiveGraphicalView ?? doc.ActiveView;

            if (view == null || !Core.Ui.PickViewRule.IsPickable(view.ViewType.ToString(), view.IsTemplate))
            {
                Core.State.GarvavelLog.Write("layeredit.pick.noView",
                    $"view={(view == null ? "<null>" : Core.State.GarvavelLog.Tok(view.Name))} type={view?.ViewType.ToString() ?? "-"}");
                try { GarvavelToast.Show(Core.I18n.L.T("layer.pick.noView"), true, handle, 5000); } catch { }
                return Result.Cancelled;
            }

            // State snapshot before the pick loop and its ESC handling
            var overridesBefore = DumpOverrides(doc, view);
            var trialBefore = -1;
            try { trialBefore = Core.Licensing.LicenseManager.TrialRemaining(); } catch { }
            PickKeyHook.Log = m => Core.State.GarvavelLog.Write("layeredit.pick.hook", m);
            // Read once before picking; the same value decides tinting, override snapshots,
            // override writes and the template notice, so all agree.
            var templateControlsVg = LayerViewNudge.TemplateControlsOverrides(doc, view);
            Core.State.GarvavelLog.Write("layeredit.pick.start",
                $"view={Core.State.GarvavelLog.Tok(view.Name)} templateControlsVG={templateControlsVg} trialRemaining={trialBefore}\n{overridesBefore}");
            if (templateControlsVg)
            {
                // Override-suppressing template — warn BEFORE the user spends effort
                // picking that no tint will show.
                try { GarvavelToast.Show(Core.I18n.L.T("layer.pick.templateNoTint"), true, handle, 5000); } catch { }
            }

            var byId = new Dictionary<long, PickedLayer>();
            var tinted = new Dictionary<long, OverrideGraphicSettings>();
            var removedKeys = new List<long>();
            var endRequested = false;
            System.Windows.Threading.DispatcherTimer escTimer = null;
            TransactionGroup group = null;
            LayerPickPanel panel = null;
            PickKeyHook hook = null;

            // Enter → mark the pick as finished, then close PickObject by sending
            // Esc on a timer until it exits.
            void RequestEnd()
            {
                // Guards against a second timer when Enter is pressed again while Esc retries are
                // still running.
                if (endRequested) return;
                endRequested = true;
                var tries = 0;
                // Esc retries on a timer until PickObject has exited, then stops.
                escTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(120)
                };
                // Each tick sends one Esc; 12 tries at 120 ms give PickObject roughly 1.4 s to
                // exit before retries stop.
                escTimer.Tick += (_, _) =>
                {
                    try
                    {
                        tries++;
                        if (tries > 12)
                        {
                            escTimer.Stop();
                            return;
                        }
                        if (!PickKeyHook.SendEscape(handle))
                        {
                            escTimer.Stop();
                            // Clearing the flag lets a later Enter start a new timer; until then
                            // the pick loop treats a cancel as a plain cancel.
                            endRequested = false;   // timer stopped; may re-request
                        }
                    }
                    catch (Exception e)
                    {
                        escTimer.Stop();
                        Core.Diagnostics.Diag.Error("layer_edit", "esc_timer", Core.Diagnostics.DiagReason.ui_handler_failed, e);
                        // Rethrowing from a dispatcher tick lets the exception reach the
                        // dispatcher instead of being swallowed here.
                        throw;
                    }
                };
                escTimer.Start();
            }

            // The pick tint lives in this group; it is always rolled back when
            // picking ends.
            try
            {
                group = new TransactionGroup(doc, "Garvavel — בחירת שכבות");
                group.Start();
            }
            catch (Exception groupStartEx)
            {
                // Without a group the tint silently skips; the picking itself still works.
                Core.State.GarvavelLog.Exception("layeredit.tint.group", groupStartEx);
                // A null group disables tinting everywhere below, and the finally block then has
                // nothing to roll back.
                group = null;
            }

            try
            {
                panel = new LayerPickPanel(handle);
                panel.Removed += key =>
                {
                    // A row was removed from the panel: drop the layer from the
                    // pick and restore its pre-pick override.
                    removedKeys.Add(key);
                    byId.Remove(key);
                    // Restores immediately while the pick loop is blocked in PickObject, rather
                    // than waiting for the next pick.
                    if (group != null) ApplyTint(doc, uidoc, view, null, removedKeys, tinted);
                };
                Action requestEnd = () => RequestEnd();
                panel.EndRequested += requestEnd;

                panel.Show();
                hook = new PickKeyHook(requestEnd);

                while (true)
                {
                    Reference r;
                    try
                    {
                        r = uidoc.Selection.PickObject(
                            ObjectType.PointOnElement,
                            new ImportOnlyFilter(),
                            Core.I18n.L.T(byId.Count == 0 ? "layer.pick.prompt" : "layer.pick.prompt.again"));
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // Both Esc from the user and the Esc sent by RequestEnd arrive here;
                        // endRequested is what later tells them apart.
                        break;
                    }

                    // Resolve this pick's StyleId into a category. Skip spurious
                    // picks (no geometry style, or the graphic style is missing)
                    // and duplicates silently — simplest + safest to just re-prompt.
                    PickedLayer addedThisPick = null;
                    try
                    {
                        // PickObject can return a reference whose element no longer resolves to an
                        // import; such picks are skipped and the loop prompts again.
                        if (!(doc.GetElement(r.ElementId) is ImportInstance inst))
                            continue;
                        var typeElem = doc.GetElement(inst.GetTypeId()) as CADLinkType;
                        var importName = typeElem?.Name ?? inst.Category?.Name ?? "(?)";

                        var geom = inst.GetGeometryObjectFromReference(r);
                        var styleId = geom?.GraphicsStyleId ?? ElementId.InvalidElementId;
                        // A geometry object without a style yields InvalidElementId, which
                        // resolves to no GraphicsStyle and so to a null category.
                        var cat = (doc.GetElement(styleId) as GraphicsStyle)?.GraphicsStyleCategory;
                        if (cat == null) continue;
                        // Keyed by category id, so picking the same layer twice, even on another
                        // instance of the same import, adds no second row.
                        if (byId.ContainsKey(cat.Id.Value)) continue;

                        var picked = new PickedLayer(cat, importName);
                        // Read the live state at pick time.
                        try { picked.CurHidden = view.GetCategoryHidden(cat.Id); }
                        catch { }
                        try
                        {
                            var lc = cat.LineColor;
                            if (lc != null && lc.IsValid)
                            {
                                picked.R = lc.Red; picked.G = lc.Green; picked.B = lc.Blue;
                            }
                        }
                        catch { }
                        try
                        {
                            var w = cat.GetLineWeight(GraphicsStyleType.Projection);
                            // Pen numbers start at 1; a missing or smaller weight keeps the
                            // defaults, CurLineWeight 1 and RecordedLineWeight -1, so the record
                            // marks the weight as unknown.
                            if (w.HasValue && w.Value >= 1)
                            {
                                picked.CurLineWeight = w.Value;
                                picked.RecordedLineWeight = w.Value;
                            }
                        }
                        catch { }

                        byId[cat.Id.Value] = picked;
                        addedThisPick = picked;
                        // The row key must equal the byId key, since Removed hands that key back
                        // to drop the layer and restore its override.
                        panel.AddRow(cat.Id.Value, picked.Qualifier.LayerName);
                    }
                    catch (Exception resolveEx)
                    {
                        // An exception here leaves addedThisPick null, so the tint call below only
                        // processes pending removals.
                        Core.State.GarvavelLog.Exception("layeredit.resolve", resolveEx);                 Core.Diagnostics.Diag.Error("layer_edit", "pick", Core.Diagnostics.DiagReason.resolve_failed, resolveEx);
                    }

                    // Tint whatever was picked; skipped under an override-controlling
                    // template and when no group could be opened.
                    if (group != null && !templateControlsVg)
                        ApplyTint(doc, uidoc, view, addedThisPick, removedKeys, tinted);

                    // Only the FIRST pick moves the panel near the cursor; later
                    // picks leave it where it is.
                    if (byId.Count == 1 && addedThisPick != null)
                        panel.MoveNearCursor();
                }
            }
            finally
            {
                // The timer and keyboard hook are stopped before the panel closes so no further
                // Esc or Enter reaches the dialog that follows.
                escTimer?.Stop();
                hook?.Dispose();

                panel?.Close();

                // The tint was only a picking aid: roll the pick group back so
                // every override returns to its pre-pick state.
                if (group != null)
                {
                    try
                    {
                        // Rolling back only while the group is still Started keeps the finally
                        // block from throwing when the group was already closed; every tint
                        // transaction committed inside it is discarded together, so no per-layer
                        // restore is needed on this path.
                        if (group.GetStatus() == TransactionStatus.Started)
                            group.RollBack();
                    }
                    catch (Exception rollbackEx)
                    {
                        Core.State.GarvavelLog.Exception("layeredit.tint.rollback", rollbackEx);
                    }
                    try { uidoc.RefreshActiveView(); } catch { }
                }
                // Compared as whole strings with the snapshot taken before picking; the sorted
                // per-layer lines make the comparison independent of enumeration order.
                var overridesAfter = DumpOverrides(doc, view);
                Core.State.GarvavelLog.Write("layeredit.pick.end",
                    $"overridesIdenticalToBefore={overridesAfter == overridesBefore} endRequested={endRequested} picked={byId.Count}"
                    + (overridesAfter == overridesBefore ? "" : "\nAFTER:\n" + overridesAfter));
            }

            // Only an Enter-ended pick with at least one layer goes on to the dialog; a plain Esc,
            // or Enter with nothing picked, ends without a trial use.
            if (!endRequested || byId.Count == 0)
            {
                // pre-pick trial count vs post-unwind count tells us directly
                // whether a cancelled PickObject consumes a trial use.
                var trialAfterCancel = -1;
                try { trialAfterCancel = Core.Licensing.LicenseManager.TrialRemaining(); } catch { }
                Core.State.GarvavelLog.Write("layeredit.pick.cancel",
                    $"no edit, no trial use: trialRemaining before={trialBefore} after={trialAfterCancel}");
                return Result.Cancelled;
            }

            var picks = byId.Values.ToList();

            // Record each layer's first-touch state (original style, visibility
            // and view override) before anything is changed.
            var cache = new Core.State.DisplayEditStateCache(null);
            foreach (var pick in picks)
            {
                // IfAbsent keeps the state from the first time a layer was touched; later edits of
                // the same layer never overwrite it.
                cache.RecordLayerOriginalIfAbsent(
                    docKey, pick.Category.Name, pick.Category.Id.Value,
                    pick.R, pick.G, pick.B, pick.RecordedLineWeight);
                cache.RecordLayerViewVisibilityIfAbsent(
                    docKey, pick.Category.Name, view.Id.Value, pick.CurHidden);
                // Under a template the view's own overrides are not in effect, so none is recorded
                // as an original.
                if (!templateControlsVg)
                {
                    try
                    {
                        var ogs = view.GetCategoryOverrides(pick.Category.Id);
                        var c = ogs.ProjectionLineColor;
                        var hasColor = c != null && c.IsValid;
                        // InvalidPenNumber means no weight override; it is stored as -1, the same
                        // marker used for an unknown style weight.
                        var weight = ogs.ProjectionLineWeight == OverrideGraphicSettings.InvalidPenNumber
                            ? -1 : ogs.ProjectionLineWeight;
                        cache.RecordLayerViewOverrideIfAbsent(
                            docKey, pick.Category.Name, view.Id.Value,
                            hasColor, hasColor ? c.Red : (byte)0, hasColor ? c.Green : (byte)0,
                            hasColor ? c.Blue : (byte)0, weight);
                    }
                    catch (Exception snapEx)
                    {
                        Core.State.GarvavelLog.Exception("layeredit.snapshot.viewOverride", snapEx);
                    }
                }
            }
            var first = picks[0];
            var layerNames = picks.Select(l => l.Qualifier.LayerName).ToList();
            // The xref name is shown only for a single pick, since several layers may come from
            // different xrefs.
            var xrefName = picks.Count == 1 ? first.Qualifier.XrefName : null;
            // The dialog opens with the first layer's values; for a multi-pick every other layer
            // is compared against the dialog's result individually below.
            var dlg = LayerEditDialog.Show(layerNames, xrefName, first.ImportName, first.CurHidden,
                first.R, first.G, first.B, first.CurLineWeight, handle);
            if (dlg == null)
                return Result.Cancelled;   // ESC from the layer dialog cancels

            int changes = 0, styleChanges = 0;
            int affectedLayers = 0;
            bool overrideSkipped = false;

            // One transaction group wraps both the transaction and the
            // explicit Assimilate. Assimilate merges the inner transaction
            // into ONE undoable entry
            // so user can do single ctrl+Z to undo the whole edit.
            TransactionGroup byEditingGroup = null;
            try
            {
                byEditingGroup = new TransactionGroup(doc, "Garvavel — עריכת layer");
                byEditingGroup.Start();
            }
            catch (Exception gEx)
            {
                // TransactionGroup start can fail in rare configurations (e.g.
                // a doc already mid-transaction); proceed without the group so
                // the edit still applies.
                Core.State.GarvavelLog.Exception("layeredit.apply.group", gEx);
                Core.Diagnostics.Diag.Error("layer_edit", "apply", Core.Diagnostics.DiagReason.apply_group_failed, gEx);
                byEditingGroup = null;
            }

            try
            {
            using (var t = new Transaction(doc, "Garvavel — עריכת layer"))
            {
                t.Start();

                foreach (var pick in picks)
                {
                    int applied = 0;
                    var cat = pick.Category;

                    // Writes happen only for fields the user touched and that differ from this
                    // layer's own value, so untouched fields never overwrite per-layer state.
                    if (dlg.VisibilityTouched && dlg.HiddenInView != pick.CurHidden)
                    {
                        try
                        {
                            // Layers that cannot be hidden are skipped without counting as a
                            // change.
                            if (view.CanCategoryBeHidden(cat.Id))
                            {
                                view.SetCategoryHidden(cat.Id, dlg.HiddenInView);
                                applied++;
                            }
                        }
                        catch (Exception visEx)
                        {
                            Core.State.GarvavelLog.Exception("layeredit.apply.visibility", visEx);
                            Core.Diagnostics.Diag.Error("layer_edit", "apply", Core.Diagnostics.DiagReason.apply_visibility_failed, visEx);
                        }
                    }

                    bool colorChanged = dlg.R != pick.R || dlg.G != pick.G || dlg.B != pick.B;
                    if (dlg.ColorTouched && colorChanged)
                    {
                        try
                        {
                            cat.LineColor = new Color(dlg.R, dlg.G, dlg.B);
                            applied++;
                            styleChanges++;
                        }
                        catch (Exception colorEx)
                        {
                            Core.State.GarvavelLog.Exception("layeredit.apply.color", colorEx);
                            Core.Diagnostics.Diag.Error("layer_edit", "apply", Core.Diagnostics.DiagReason.apply_color_failed, colorEx);
                        }
                    }

                    if (dlg.WeightTouched && dlg.LineWeight != pick.CurLineWeight)
                    {
                        try
                        {
                            cat.SetLineWeight(dlg.LineWeight, GraphicsStyleType.Projection);
                            applied++;
                            styleChanges++;
                        }
                        catch (Exception weightEx)
                        {
                            Core.State.GarvavelLog.Exception("layeredit.apply.lineweight", weightEx);
                            Core.Diagnostics.Diag.Error("layer_edit", "apply", Core.Diagnostics.DiagReason.apply_lineweight_failed, weightEx);
                        }
                    }

                    // A template owns the view's overrides — the style edit stays
                    // on the file, but there is no view override to mirror it, so
                    // say so once instead of a silent success.
                    if ((dlg.ColorTouched || dlg.WeightTouched) && templateControlsVg)
                        overrideSkipped = true;

                    // The VIEW's own category override must track the style edit:
                    // an existing override would otherwise outrank the new style.
                    if (!templateControlsVg && (dlg.ColorTouched || dlg.WeightTouched))
                    {
                        try
                        {
                            var ogs = view.GetCategoryOverrides(cat.Id);
                            var written = false;
                            var viewColor = ogs.ProjectionLineColor;
                            if (dlg.ColorTouched)
                            {
                                // An invalid colour means no colour override exists, so one is
                                // written to match the new style colour.
                                if (!viewColor.IsValid || viewColor.Red != dlg.R || viewColor.Green != dlg.G || viewColor.Blue != dlg.B)
                                {
                                    ogs.SetProjectionLineColor(new Color(dlg.R, dlg.G, dlg.B));
                                    written = true;
                                }
                            }
                            // The weight override is rewritten only when the view already has one;
                            // otherwise the new style weight shows through and no override is
                            // added.
                            if (dlg.WeightTouched
                                && ogs.ProjectionLineWeight != OverrideGraphicSettings.InvalidPenNumber
                                && ogs.ProjectionLineWeight != dlg.LineWeight)
                            {
                                ogs.SetProjectionLineWeight(dlg.LineWeight);
                                written = true;
                            }
                            if (written)
                            {
                                view.SetCategoryOverrides(cat.Id, ogs);
                                applied++;
                            }
                            Core.State.GarvavelLog.Write("layeredit.apply.viewOverride",
                                $"layer={Core.State.GarvavelLog.Tok(cat.Name)} hasColor={viewColor.IsValid} weight={ogs.ProjectionLineWeight} written={written}");
                        }
                        catch (Exception ovEx)
                        {
                            Core.State.GarvavelLog.Exception("layeredit.apply.viewOverride", ovEx);
                            Core.Diagnostics.Diag.Error("layer_edit", "apply", Core.Diagnostics.DiagReason.apply_perview_failed, ovEx);
                        }
                    }

                    // Counts layers with at least one write, used for the multi-layer notice;
                    // changes counts individual writes.
                    if (applied > 0) affectedLayers++;
                    changes += applied;

                    Core.State.GarvavelLog.Write("layeredit.apply",
                        $"layer={Core.State.GarvavelLog.Tok(cat.Name)} xref={Core.State.GarvavelLog.Tok(pick.Qualifier.XrefName)} source={Core.State.GarvavelLog.Tok(pick.Qualifier.LayerName)} "
                        + $"import={Core.State.GarvavelLog.Tok(pick.ImportName)} applied={applied} "
                        + $"hidden:{pick.CurHidden}->{dlg.HiddenInView} color:{pick.R},{pick.G},{pick.B}->{dlg.R},{dlg.G},{dlg.B} "
                        + $"lw:{pick.CurLineWeight}->{dlg.LineWeight}");
                }

                // Force a regeneration after we touch GraphicsStyles — Revit
                // doesn't always pick up style changes on ImportInstance render
                // until next doc.Regenerate().
                if (Core.Ui.DisplayRefreshRule.NeedsRegenerate(styleChanges))
                {
                    try
                    {
                        doc.Regenerate();
                        Core.State.GarvavelLog.Write("layeredit.apply.regen", $"styleWrites={styleChanges}");
                    }
                    catch (Exception regenEx)
                    {
                        Core.State.GarvavelLog.Exception("layeredit.apply.regen", regenEx);
                        Core.Diagnostics.Diag.Error("layer_edit", "apply", Core.Diagnostics.DiagReason.regen_failed, regenEx);
                    }
                }

                t.Commit();
            }

            if (byEditingGroup != null)
            {
                try
                {
                    // The nudge runs inside the still-open group so its own transactions are
                    // merged into the same undo entry by Assimilate.
                    if (Core.Ui.DisplayRefreshRule.NeedsRegenerate(styleChanges) && !templateControlsVg)
                    {
                        // The nudge only forces a redraw of the edited layers;
                        // under a template it is skipped.
                        LayerViewNudge.Run(doc, view,
                            picks.Select(pl => pl.Category.Id), "layeredit.apply.nudge");
                    }
                    byEditingGroup.Assimilate();
                }
                catch (Exception gaEx)
                {
                    // If Assimilate fails, the inner transaction has already
                    // committed so the edit is applied — just not as one undo unit.
                    Core.State.GarvavelLog.Exception("layeredit.apply.assimilate", gaEx);
                    Core.Diagnostics.Diag.Error("layer_edit", "apply", Core.Diagnostics.DiagReason.assimilate_failed, gaEx);
                    // A second Assimilate is tried only if the first left the group still Started.
                    try { if (byEditingGroup.GetStatus() == TransactionStatus.Started) byEditingGroup.Assimilate(); } catch { }
                }
            }
            }
            catch (Exception rethrowEx)
            {
                Core.Diagnostics.Diag.Error("layer_edit", "apply", Core.Diagnostics.DiagReason.unhandled_layer_edit, rethrowEx);
                // Collapse any still-open group on the exceptional path so a
                // partial edit doesn't survive as the doc's pending unit.
                try
                {
                    // Rollback here also discards the committed inner transaction, since it
                    // belongs to the group.
                    if (byEditingGroup != null && byEditingGroup.GetStatus() == TransactionStatus.Started)
                        byEditingGroup.RollBack();
                }
                catch { }

                throw;                                         // let Revit's outer catch handle other failures
            }
            finally
            {
                // Defensive — close any group still open so the doc isn't left mid-group.
                try
                {
                    if (byEditingGroup != null
                        && byEditingGroup.GetStatus() == TransactionStatus.Started)
                    {
                        // Reached only if the group is still open after the paths above; the
                        // committed edit is kept rather than discarded.
                        byEditingGroup.Assimilate();
                    }
                }
                catch { }
            }

            // imports re-evaluate their GraphicsStyles lazily;
            // RefreshActiveView forces the redraw.
            try { uidoc.RefreshActiveView(); } catch { }

            if (overrideSkipped)
            {
                try { GarvavelToast.Show(Core.I18n.L.T("layer.edit.templateNoOverride"), true, handle, 6000); } catch { }
            }

            // multi-layer toast counts the layers ACTUALLY adjusted, not the
            // raw number of writes.
            if (picks.Count > 1)
            {
                if (affectedLayers > 0)
                    GarvavelToast.ShowSuccess($"{Core.I18n.L.T("layer.toast.updatedMulti.prefix")}{affectedLayers}{Core.I18n.L.T("layer.toast.updatedMulti.suffix")}", handle, 3000);
                else
                    GarvavelToast.ShowSuccess(Core.I18n.L.T("layer.toast.noChangeMulti"), handle, 3000);
            }
            else
            {
                var qualifier = picks[0].Qualifier;
                var picked = Core.Ui.Bidi.Ltr(qualifier.LayerName);
                if (changes > 0)
                    GarvavelToast.ShowSuccess($"{Core.I18n.L.T("layer.toast.updated.prefix")}{picked}{Core.I18n.L.T("layer.toast.updated.mid")}{changes}{Core.I18n.L.T("layer.toast.updated.suffix")}", handle, 3000);
                else
                    GarvavelToast.ShowSuccess($"{Core.I18n.L.T("layer.toast.noChange.prefix")}{picked}{Core.I18n.L.T("layer.toast.noChange.suffix")}", handle, 3000);
            }

            if (changes == 0)
            {
                // The command ran but changed nothing — record it so the trend
                // line isn't silently missing points.
                Core.Diagnostics.Diag.Error("layer_edit", "telemetry", Core.Diagnostics.DiagReason.zero_applied);
            }

            // Lightweight telemetry: no pick names, no layer names — enum + bool only
            try
            {
                // Order matters: any multi-pick or more than one write is "multiple"; a single
                // write is then classified by the first differing field, visibility before colour
                // before weight.
                var fieldChanged = changes == 0 ? "none"
                    : picks.Count > 1 ? "multiple"
                    : changes > 1 ? "multiple"
                    : dlg.HiddenInView != picks[0].CurHidden ? "visibility"
                    : (dlg.R != picks[0].R || dlg.G != picks[0].G || dlg.B != picks[0].B) ? "color"
                    : "lineweight";
                Telemetry.TelemetryService.Track("layer_edit", new object[]
                {
                    "field_changed", fieldChanged,
                    "is_xref_layer", picks.Any(l => l.Qualifier.IsXref),
                });
            }
            catch { }
            // Reached only after the dialog was confirmed and the edit ran; every cancel path
            // returned earlier, so a trial use is counted once per completed edit, even with zero
            // changes.
            Licensing.LicenseGuard.CommitTrialUse("Execute");
            try
            {
                var trialAfterCommit = Core.Licensing.LicenseManager.TrialRemaining();
                Core.State.GarvavelLog.Write("layeredit.trial",
                    $"after commit: trialRemaining before={trialBefore} after={trialAfterCommit}");
            }
            catch { }
            try
            {
                Telemetry.TelemetryService.Track("command_invoked", new object[]
                {
                    "command", "layer_edit",
                    "success", true,
                    "duration_ms", 0L,
                });
            }
            catch { }
            return Result.Succeeded;
        }
    }
}
