using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Revit2024.Licensing;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// «Sign in to Garvavel» — starts the sign-in flow, owned by Revit's main window.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class SignInCommand : IExternalCommand
{
    /// <summary>
    /// Sign-in is not gated by a license, since it is the way a license is obtained. It always
    /// reports Succeeded.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        SignInController.Start(commandData.Application.MainWindowHandle, null, null);
        return Result.Succeeded;
    }
}
