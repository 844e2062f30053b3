/*
 * Toggles the saved language setting between "en" and "he", saves it, applies it, and shows a
 * confirmation dialog over Revit's main window.
 */
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.I18n;
using Garvavel.Core.State;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// Read-only suffices because no Revit document element is changed.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class LanguageToggleCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var cfg = GarvavelConfig.Load(null);
        // Any value other than "en", including null, becomes "en".
        var next = cfg.Language == "en" ? "he" : "en";
        cfg.Language = next;
        cfg.Save();
        L.Set(next);

        VitDialog.Info(
            Process.GetCurrentProcess().MainWindowHandle,
            "Garvavel",
            L.T("lang.switched.title"),
            L.T("lang.switched.body"),
            L.T("common.close"));
        return Result.Succeeded;
    }
}
