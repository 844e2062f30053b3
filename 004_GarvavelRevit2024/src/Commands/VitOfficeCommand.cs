using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// The communication and consultation tool. Goes through the shared ecosystem tool
/// launcher, so a signed-out user is asked to sign in before the page opens.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class VitOfficeCommand : IExternalCommand
{
    /// <summary>
    /// No local opener is passed, so a signed-in user gets the URL in the default browser.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // Send signed-in users to the live discussion page.
        return EcosystemToolLauncher.Run(commandData, "office",
            "https://ecosystem-portal.example/forum");
    }
}
