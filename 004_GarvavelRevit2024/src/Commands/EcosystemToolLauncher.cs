/*
 * Decides what a click on an ecosystem tool does. If a stored entitlement reports v2, the tool
 * opens at once. Otherwise a dialog offers three sign-in providers, and the chosen one starts
 * sign-in with the same open action as its completion callback. Run (owned by Revit's main window)
 * and RunFromPanel (given any owner handle) both go through RunCore.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.UI;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing.Server;
using Garvavel.Core.State;
using Garvavel.Core.Ui;
using Garvavel.Revit2024.Licensing;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// Shared click behavior for the ecosystem tool buttons. A user with a v2 entitlement gets
/// the tool straight away (a local opener if one is given, otherwise the page in the default
/// browser). Anyone else sees a sign-in dialog; picking a provider starts sign-in, and the
/// tool opens once it completes.
/// </summary>
internal static class EcosystemToolLauncher
{
    public static Result Run(ExternalCommandData commandData, string tool, string url, Action<nint>? openLocal = null)
    {
        return RunCore(commandData.Application.MainWindowHandle, tool, url, openLocal);
    }

    internal static void RunFromPanel(nint owner, string tool, string url, Action<nint>? openLocal)
    {
        RunCore(owner, tool, url, openLocal);
    }

    private static Result RunCore(nint owner, string tool, string url, Action<nint>? openLocal)
    {
        // Uses the local opener when one is given, otherwise the URL. A failure to open is logged
        // under the tool's name and not rethrown.
        void Open()
        {
            try
            {
                if (openLocal != null)
                    openLocal(owner);
                else
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("ecotool." + tool + ".open", ex);
            }
        }

        bool signedIn = false;
        try
        {
            // A missing entitlement, one that is not v2, or an exception while loading all leave
            // signedIn false and lead to the sign-in dialog.
            signedIn = EntitlementStore.LoadAny()?.IsV2 ?? false;
        }
        catch (Exception ex)
        {
            GarvavelLog.Exception("ecotool." + tool, ex);
        }
        GarvavelLog.Write("ecotool." + tool, "signedIn=" + signedIn);

        if (signedIn)
        {
            Open();
            return Result.Succeeded;
        }

        var choice = new VitDialog("Garvavel — " + L.T("ribbon.panel." + tool))
            .Head(L.T("ecoTool." + tool + ".head"))
            .Text(L.T("ecoTool." + tool + ".purpose") + "\n\n" + L.T("ecoTool.free") + "\n\n" + L.T("ecoTool.workEmail"))
            .Link(L.T("ecoTool.microsoft"), null)
            .Link(L.T("ecoTool.google"), null)
            .Link(L.T("ecoTool.email"), null)
            .Secondary(L.T("ecoTool.notNow"))
            .DefaultSecondary(true)
            .Show(owner);

        // The three link buttons map in order to providers 0, 1 and 2. "Not now" or any other
        // result gives null, and no sign-in starts.
        string? provider = choice switch
        {
            VitResult.Link1 => EcosystemTools.ProviderAt(0),
            VitResult.Link2 => EcosystemTools.ProviderAt(1),
            VitResult.Link3 => EcosystemTools.ProviderAt(2),
            _ => null
        };

        GarvavelLog.Write("ecotool." + tool + ".dialog", "choice=" + (provider ?? "none"));
        if (provider != null)
            SignInController.Start(owner, provider, Open);

        // Succeeded is returned in every case, including when the dialog is declined.
        return Result.Succeeded;
    }
}
