/*
 * Opens the settings window, owned by Revit's main window, but only after the license gate passes;
 * a failed gate is logged and the command returns Cancelled.
 */
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Diagnostics;
using Garvavel.Revit2024.Licensing;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// Garvavel — Settings command (Ribbon Settings panel): opens the SettingsWindow.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class SettingsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The gate runs before any UI, so no window is created on failure.
        if (!LicenseGuard.Ensure(commandData, false, false))
        {
            Diag.Error("settings", "gate", DiagReason.unknown);
            return Result.Cancelled;
        }
        SettingsWindow.Show(Process.GetCurrentProcess().MainWindowHandle);
        return Result.Succeeded;
    }
}
