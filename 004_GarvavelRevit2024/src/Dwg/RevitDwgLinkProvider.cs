/*
 * Scans the document for CAD import instances and keeps only those whose resolved file path, or
 * failing that whose name, ends in .dwg or .dxf. For each one it reports the element id, a display
 * name, whether it is a link or an import, the source path and whether the file is loaded. An
 * instance that throws while being read is logged and skipped, so one bad element does not abort
 * the scan.
 */
using Autodesk.Revit.DB;
using Garvavel.Core.Dwg;
using Garvavel.Core.State;

namespace Garvavel.Revit2024.Dwg;

/// <summary>
/// Revit 2024 (.NET 8) provider of the document's DWG/DXF imports and links.
/// </summary>
public sealed class RevitDwgLinkProvider : IDwgLinkProvider
{
    private readonly Document _doc;

    public RevitDwgLinkProvider(Document doc)
    {
        // A null document is refused here, so GetDwgLinks never has to check it.
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    }

    public IReadOnlyList<DwgLink> GetDwgLinks()
    {
        var links = new List<DwgLink>();

        foreach (var inst in new FilteredElementCollector(_doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>())
        {
            try
            {
                var cadType = _doc.GetElement(inst.GetTypeId()) as CADLinkType;
                var resolvedPath = ResolveSourcePath(cadType, out var isLoaded);
                // Name falls back from the link type's name to the instance's category name, then
                // to the literal "DWG".
                var name = cadType?.Name ?? inst.Category?.Name ?? "DWG";

                // With no path, the name decides: "site.dwg" passes, but the "DWG" fallback fails
                // because it has no extension.
                if (!IsCadDwg(resolvedPath, name)) continue;

                links.Add(new DwgLink(
                    elementId: inst.Id.Value,
                    name: name,
                    kind: inst.IsLinked ? DwgLinkKind.Link : DwgLinkKind.Import,
                    sourcePath: resolvedPath,
                    isLoaded: isLoaded));
            }
            catch (Exception ex)
            {
                GarvavelLog.Write(
                    "scan.import.skip",
                    $"id={inst.Id.Value} {ex.GetType().Name}: {ex.Message}");
                Garvavel.Core.Diagnostics.Diag.Error(Garvavel.Core.Diagnostics.DiagCategory.FixText, "scan", Garvavel.Core.Diagnostics.DiagReason.link_scan_item_failed, ex);
            }
        }

        return links;
    }

    private static string? ResolveSourcePath(CADLinkType? cadType, out bool isLoaded)
    {
        // Starts true, so an element that returns before its status is read (no type, no
        // reference, InvalidOperationException) is reported as loaded.
        isLoaded = true;
        if (cadType is null) return null;

        try
        {
            var ext = cadType.GetExternalFileReference();
            if (ext is null) return null;

            isLoaded = ext.GetLinkedFileStatus() == LinkedFileStatus.Loaded;
            var modelPath = ext.GetAbsolutePath();
            if (modelPath is null || modelPath.Empty) return null;

            return ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private static bool IsCadDwg(string? path, string name)
    {
        // A whitespace-only path counts as absent, so the name is checked instead.
        var candidate = !string.IsNullOrWhiteSpace(path) ? path : name;
        return candidate.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)
            || candidate.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase);
    }
}
