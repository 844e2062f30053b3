/*
 * Collects the template views of a Revit document into small records for pickers, and turns a
 * stored numeric id back into a template view. List marks and sorts the records. Resolve is the
 * reverse step for a saved IdValue and returns null whenever the id no longer names a template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Revit2024.UI
{
    /// <summary>
    /// Lists and resolves the view templates of a model.
    /// </summary>
    public static class ViewTemplateSupport
    {
        /// <summary>
        /// Immutable record that keeps only the raw id value, so a picker holds no Revit element
        /// reference.
        /// </summary>
        public sealed class TemplateRef
        {
            public TemplateRef(long idValue, string name, bool isCurrent)
            {
                IdValue = idValue;
                Name = name;
                IsCurrent = isCurrent;
            }
            public long IdValue { get; }
            public string Name { get; }
            public bool IsCurrent { get; }
        }

        /// <summary>Template views in the model, the active view's
        /// template flagged IsCurrent and listed first, the rest by name.</summary>
        public static List<TemplateRef> List(Document doc, View activeView)
        {
            // A null active view, or one without a template, yields InvalidElementId; no template
            // id equals it, so nothing is flagged as current.
            ElementId current = activeView != null && activeView.ViewTemplateId != ElementId.InvalidElementId
                ? activeView.ViewTemplateId
                : ElementId.InvalidElementId;
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v.IsTemplate)
                .Select(v => new TemplateRef(v.Id.Value, v.Name ?? ("#" + v.Id.Value), v.Id == current))
                .OrderByDescending(t => t.IsCurrent)
                .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static View Resolve(Document doc, long templateIdValue)
        {
            try
            {
                // A missing element and a view that is not a template both give null.
                return doc.GetElement(new ElementId(templateIdValue)) is View v && v.IsTemplate ? v : null;
            }
            catch (Exception ex)
            {
                // A failure is logged and reported as null, so callers handle a single "not found"
                // outcome.
                Diag.Error("layer_edit", "read", DiagReason.template_read_failed, ex);
                return null;
            }
        }
    }
}
