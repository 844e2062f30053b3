/*
 * Builds a string key for a Revit document. It uses the file path when that is not blank, else the
 * title, else an empty string. A null document also gives an empty string.
 */
using Autodesk.Revit.DB;
using System;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Layers;
using Garvavel.Core.Licensing;

namespace Garvavel.Revit2024.Commands
{
    internal static class DisplayEditKeys
    {
        public static string DocKeyOf(Document doc)
        {
            try
            {
                var path = doc?.PathName;
                if (!string.IsNullOrWhiteSpace(path)) return path;
            }
            catch
            {
                // Fall through to the document title.
            }

            try
            {
                return doc?.Title ?? string.Empty;
            }
            catch (Exception ex)
            {
                // Unsaved documents with the same title get the same key.
                Diag.Error("layer_edit", "state", DiagReason.StateDocKey, ex);
                return string.Empty;
            }
        }
    }
}
