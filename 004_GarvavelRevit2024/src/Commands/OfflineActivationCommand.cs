using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.I18n;
using Garvavel.Core.State;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// «Activate without internet» (ribbon account stack): opens the offline-activation window,
/// where this computer's code is copied for the portal and the activation code the portal
/// returns is pasted and checked (<see cref="OfflineKey"/>).
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class OfflineActivationCommand : IExternalCommand
{
    /// <summary>
    /// Not gated by a license, since it is a way a license is obtained. A successful activation
    /// refreshes the account button and says so in a toast.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var owner = commandData.Application.MainWindowHandle;
        var win = new OfflineActivationWindow(owner);
        win.ShowDialog();
        if (!win.Activated) return Result.Cancelled;
        GarvavelLog.Write("license.offline", "activated from the offline window");
        GarvavelApp.RefreshAccountButton();
        GarvavelToast.ShowSuccess(L.T("license.offline.ok"), owner);
        return Result.Succeeded;
    }
}
