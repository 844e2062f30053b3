using System.Collections.Generic;
using Garvavel.Core.Dwg;
using Garvavel.Core.State;

namespace Garvavel.Revit2024.UI;

/// <summary>
/// Maps scan results into picker rows: all readable MicroStation/AutoCAD links for Fix,
/// restore only for links with a cached entry or on-disk backup.
/// </summary>
public static class LinkSelectionBuilder
{
    /// <summary>
    /// Unreadable scans and formats other than AutoCAD or MicroStation produce no row; an empty
    /// result makes the dialog return null at once.
    /// </summary>
    public static List<LinkPickItem> BuildFixItems(
        System.Collections.Generic.IEnumerable<Garvavel.Core.Dwg.DwgScanResult> scans,
        Garvavel.Core.State.GarvavelStateCache           cache,
        Garvavel.Core.State.BackupDiscoveryService        backups)
    {
        var items = new List<LinkPickItem>();
        foreach (var s in scans)
        {
            if (!s.IsReadable) continue;
            if (s.Format is DwgFileFormat.Dwg or DwgFileFormat.Dxf)
            {
                // Fixed state comes from the backup-aware check rather than the path-only
                // cache lookup; links that are already fixed start unchecked.
                bool wasFixed = FixStatusEvaluator.IsCurrentlyFixed(s.Link.SourcePath, cache, backups);
                // The object initializer runs after the constructor, overriding its default
                // IsSelected = true.
                items.Add(new LinkPickItem(s, wasFixed) { IsSelected = !wasFixed });
            }
        }
        return items;
    }

    public static List<LinkPickItem> BuildRestoreItems(
        System.Collections.Generic.IEnumerable<Garvavel.Core.Dwg.DwgScanResult> scans,
        Garvavel.Core.State.GarvavelStateCache           cache,
        Garvavel.Core.State.BackupDiscoveryService        backups)
    {
        var items = new List<LinkPickItem>();
        foreach (var s in scans)
        {
            // Links without a source path are skipped because both the cache and backup lookups
            // need a path.
            if (s.Link.SourcePath == null) continue;
            bool inCache  = cache.Has(s.Link.SourcePath);
            bool hasDisk  = backups.HasAnyBackup(s.Link.SourcePath);
            // Every restore row is marked fixed and stays selected, so all restorable links start
            // checked.
            if (inCache || hasDisk) items.Add(new LinkPickItem(s, wasFixedBefore: true));
        }
        return items;
    }
}
