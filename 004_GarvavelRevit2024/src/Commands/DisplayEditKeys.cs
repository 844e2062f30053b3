using System;
using Autodesk.Revit.DB;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// Shared keying for Display > Layers saved edit scopes. The same document can be reached
/// through different wrapper objects, so the key is the document's path, with the title
/// as fallback.
/// </summary>
internal static class DisplayEditKeys
{
    /// <summary>
    /// Returns the path when it is set, and the document title otherwise. If both fail, it returns
    /// an empty string, so unsaved documents that share a title also share a key.
    /// </summary>
    public static string DocKeyOf(Document doc)
    {
        try
        {
            string path = doc?.PathName;
            if(!string.IsNullOrWhiteSpace(path)) return path;
        }
        catch { }
        try { return doc?.Title ?? string.Empty; }
        catch (Exception ex) { Diag.Error("layer_edit","state",DiagReason.doc_key_failed,ex); return string.Empty; }
    }
}
