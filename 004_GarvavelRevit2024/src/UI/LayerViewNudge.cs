using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.State;

namespace Garvavel.Revit2024.UI;

/// <summary>
/// View helpers for imported-CAD layer edits. Revit does not always redraw an import after its
/// layer styles change; <see cref="Run"/> forces the redraw. <see cref="TemplateControlsOverrides"/>
/// says whether the view's template owns its import overrides, in which case the view's own
/// overrides have no effect.
/// </summary>
internal static class LayerViewNudge
{
    /// <summary>
    /// True when the view has a template and that template controls "V/G Overrides Import".
    /// A template that cannot be read counts as not controlling.
    /// </summary>
    public static bool TemplateControlsOverrides(Document doc, View view)
    {
        try
        {
            if (view == null || view.ViewTemplateId == null || view.ViewTemplateId == ElementId.InvalidElementId) return false;
            if (!(doc.GetElement(view.ViewTemplateId) is View template)) return false;
            var importOverrides = new ElementId(BuiltInParameter.VIS_GRAPHICS_IMPORT);
            return !template.GetNonControlledTemplateParameterIds().Contains(importOverrides);
        }
        catch (Exception ex)
        {
            Diag.Error("layer_edit", "read", DiagReason.template_read_failed, ex);
            return false;
        }
    }

    /// <summary>
    /// Hides and shows again each given layer in the view inside one transaction, with a
    /// regenerate between, so the import is redrawn with its new styles. Nothing is left
    /// changed; layers that cannot be hidden are left out. Failures are logged under
    /// <paramref name="logTag"/> and never thrown.
    /// </summary>
    public static void Run(Document doc, View view, IEnumerable<ElementId> categoryIds, string logTag)
    {
        var ids = categoryIds.Where(id => id != null).Distinct().ToList();
        if (ids.Count == 0) return;
        int nudged = 0;
        try
        {
            using (var t = new Transaction(doc, "Garvavel — רענון תצוגה"))
            {
                t.Start();
                var flipped = new List<(ElementId id, bool hidden)>();
                foreach (var id in ids)
                {
                    try
                    {
                        if (!view.CanCategoryBeHidden(id)) continue;
                        bool hidden = view.GetCategoryHidden(id);
                        view.SetCategoryHidden(id, !hidden);
                        flipped.Add((id, hidden));
                    }
                    catch (Exception ex) { GarvavelLog.Exception(logTag, ex); }
                }
                doc.Regenerate();
                // Every layer flipped above is put back before the commit.
                foreach (var f in flipped)
                {
                    view.SetCategoryHidden(f.id, f.hidden);
                    nudged++;
                }
                t.Commit();
            }
        }
        catch (Exception ex)
        {
            GarvavelLog.Exception(logTag, ex);
            Diag.Error("layer_edit", "apply", DiagReason.regen_failed, ex);
        }
        GarvavelLog.Write(logTag, $"layers={ids.Count} nudged={nudged}");
    }
}
