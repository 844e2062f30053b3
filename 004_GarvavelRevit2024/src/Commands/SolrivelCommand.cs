using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Revit2024.Solrivel;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// Solrivel, the document-grounded assistant. Opens the Solrivel host when it can be shown;
/// otherwise falls back to the shared ecosystem tool launcher, which asks a signed-out
/// user to sign in first.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class SolrivelCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // Show returns false when the host cannot be displayed. In that case the shared launcher
        // decides between opening the tool and asking the user to sign in.
        if (SolrivelHost.Show(commandData)) return Result.Succeeded;

        // SolrivelConnectFlow.Show is passed as the local opener, so a signed-in user gets that flow
        // instead of the browser page.
        return EcosystemToolLauncher.Run(commandData, "solrivel",
            "https://ecosystem-portal.example/solrivel", SolrivelConnectFlow.Show);
    }
}
