using Garvavel.Revit2024.Bridge;
using Garvavel.Revit2024.Solrivel;

namespace Garvavel.Revit2024.Dwg;

/// <summary>
/// Glue between the Revit document and the validator. Not unit-tested (it is
/// Revit API); the validator behind it is (LinkScopeTests).
/// </summary>
internal static class BridgeLinkScope
{
    /// <summary>An empty request falls back to the links Fix would act on by
    /// default; a failure refuses the request.</summary>
    public static LinkScopeResult Resolve(Autodesk.Revit.DB.Document doc, IReadOnlyList<string>? requested)
    {
        try
        {
            // A null document gives an empty result with nothing approved and nothing refused.
            if (doc is null) return new LinkScopeResult();

            if (requested is null || requested.Count == 0)
            {
                // No explicit scope: approve the links the default Fix
                // selection would work on.
                var everything = new LinkScopeResult();
                everything.Approved.AddRange(DefaultFixSelection.Paths(doc));
                return everything;
            }
            // Explicit requests are checked against the paths of the document's current links.
            return LinkScope.Resolve(requested, SolrivelRevitOps.RowsOf(doc).Select(r => r.Path));
        }
        catch (Exception) { return new LinkScopeResult { Refused = { "" } }; }
    }
}
