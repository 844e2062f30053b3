using Garvavel.Core.State;
using Garvavel.Revit2024.Solrivel;

namespace Garvavel.Revit2024.Dwg;

/// <summary>
/// The "which links should Fix act on" seam, shared by every caller that needs
/// the default selection so they cannot drift apart.
/// </summary>
internal static class DefaultFixSelection
{
    // Optional cached verdict lookup, supplied through Attach.
    private static Func<string, string>? _cached;

    /// <summary>
    /// Later calls replace the earlier lookup; until called, the selection runs without cached
    /// verdicts.
    /// </summary>
    internal static void Attach(Func<string, string> cachedVerdict) => _cached = cachedVerdict;

    /// <summary>What the scope selector reads to find out whether anything
    /// would be worked on, without opening a dialog to ask.</summary>
    public static List<string> Paths(Autodesk.Revit.DB.Document? doc)
    {
        try
        {
            // A null document yields an empty list, the same as any failure below, so callers see
            // "nothing to fix".
            if (doc is null) return new List<string>();

            var cache = new GarvavelStateCache();
            var backups = new BackupDiscoveryService();
            // The cache and backup service are created once per call and shared by every path
            // check.
            bool IsFixed(string path) => FixStatusEvaluator.IsCurrentlyFixed(path, cache, backups);
            return SolrivelLinkSelection.DefaultFixPaths(SolrivelRevitOps.RowsOf(doc), IsFixed, _cached);
        }
        catch (Exception) { return new List<string>(); }
    }
}
