/*
 * Lists the DWG and DXF imports of an open Revit document as DwgLink records. GetDwgLinks collects
 * every ImportInstance, looks up its CADLinkType, and uses ResolveSourcePath to get the file path
 * and loaded state. IsCadDwg then keeps only items whose path, or whose name when the path is
 * blank, ends in .dwg or .dxf. An exception on one instance is logged and that instance is
 * skipped, so one bad import does not end the scan.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Garvavel.Core.Dwg;
using Garvavel.Core.State;

namespace Garvavel.Revit2024.Dwg
{
    /// <summary>
    /// IDwgLinkProvider slice over the CAD imports of an open Revit document. TypeId ->
    /// CADLinkType carries the source path + load state for the classifier.
    /// </summary>
    public sealed class RevitDwgLinkProvider : IDwgLinkProvider
    {
        private readonly Document _doc;

        public RevitDwgLinkProvider(Document doc)
        {
            // Null is rejected here so GetDwgLinks never has to check the document.
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        public IReadOnlyList<DwgLink> GetDwgLinks()
        {
            List<DwgLink> result = new List<DwgLink>();

            FilteredElementCollector collector = new FilteredElementCollector(_doc)
                .OfClass(typeof(ImportInstance));

            foreach (ImportInstance element in collector)
            {
                try
                {
                    ElementId typeId = element.GetTypeId();
                    CADLinkType cadType = _doc.GetElement(typeId) as CADLinkType;
                    bool isLinked;
                    // isLinked here is the loaded flag from the file reference, not whether the
                    // instance is linked; that comes from element.IsLinked below.
                    string sourcePath = ResolveSourcePath(cadType, out isLinked);

                    // The name falls back from the type name to the category name to the literal
                    // DWG, so IsCadDwg always receives a non-null string.
                    string name = cadType?.Name
                        ?? element.Category?.Name ?? "DWG";

                    if (!IsCadDwg(sourcePath, name))
                    {
                        continue;
                    }

                    result.Add(new DwgLink(
                        element.Id.Value,
                        name,
                        element.IsLinked ? DwgLinkKind.Linked : DwgLinkKind.Imported,
                        sourcePath,
                        isLinked));
                }
                catch (Exception ex)
                {
                    GarvavelLog.Write("scan.import.skip",
                        $"id={element.Id.Value} {ex.GetType().Name}: {ex.Message}");
                    Garvavel.Core.Diagnostics.Diag.Error(
                        Garvavel.Core.Diagnostics.DiagCategory.FixText, "scan",
                        Garvavel.Core.Diagnostics.DiagReason.ModelCreationFailed, ex);
                }
            }

            return result;
        }

        private static string ResolveSourcePath(CADLinkType cadType, out bool isLoaded)
        {
            // Stays true when there is no type or no file reference, so imports whose reference
            // cannot be read are reported as loaded.
            isLoaded = true; // safe default: resolve instead of silently guessing imported
            if (cadType == null)
                return null;

            try
            {
                ExternalFileReference extRef = cadType.GetExternalFileReference();
                if (extRef == null)
                    return null;

                isLoaded = extRef.GetLinkedFileStatus() == LinkedFileStatus.Loaded;

                ModelPath mp = extRef.GetAbsolutePath();
                if (mp == null || mp.Empty)
                    return null;

                return ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private static bool IsCadDwg(string path, string name)
        {
            string candidate = !string.IsNullOrWhiteSpace(path) ? path : name;
            return candidate.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)
                || candidate.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase);
        }
    }
}
