using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Garvavel.Revit2024.Dwg;
using Garvavel.Revit2024.Solrivel;

namespace Garvavel.Revit2024.Bridge
{
    /// <summary>
    /// Revit binding for the consultant selection scope. Computing the safe
    /// default when none is supplied reuses the exact predicate the side panel uses.
    /// Fails closed to an empty approved set: a scope failure must never widen to the
    /// whole model.
    /// </summary>
    internal static class BridgeLinkScope
    {
        public static LinkScopeResult Resolve(Document doc, IReadOnlyList<string> requested)
        {
            try
            {
                if (doc == null) return new LinkScopeResult();
                // No explicit request means the default selection, never every link in the model.
                if (requested == null || requested.Count == 0)
                {
                    LinkScopeResult safe = new LinkScopeResult();
                    safe.Approved.AddRange(DefaultFixSelection.Paths(doc));
                    return safe;
                }
                // Requested paths are checked only against links present in this document.
                IEnumerable<string> available = SolrivelRevitOps.RowsOf(doc).Select(row => row.Path);
                return LinkScope.Resolve(requested, available);
            }
            catch (Exception)
            {
                // A scope failure must never widen to the whole model: empty approved
                // set + a visible Refused marker forces the caller to refuse.
                LinkScopeResult failed = new LinkScopeResult();
                // The empty entry only marks a failure so Refused is non-empty; it names no link.
                failed.Refused.Add("");
                return failed;
            }
        }
    }
}
