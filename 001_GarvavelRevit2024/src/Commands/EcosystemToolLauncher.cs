using System;
using Autodesk.Revit.UI;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing.Server;
using Garvavel.Core.State;
using Garvavel.Core.Ui;
using Garvavel.Revit2024.Licensing;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands
{
    /// <summary>
    /// Shared launch policy for the ecosystem tools. Two cases, neither of
    /// which disables the tool:
    ///   • Signed in → open the local editor, or the tool's url when there
    ///     is no local editor.
    ///   • Signed out → one-screen explanation + one-click sign-in choices.
    ///     The chosen provider's sign-in starts directly and opens the tool
    ///     when it completes.
    /// The dialog is parented to an explicit nint owner handle.
    /// </summary>
    internal static class EcosystemToolLauncher
    {
        public static Result Run(
            ExternalCommandData commandData,
            string tool,
            string url,
            Action<nint> openLocal = null)
        {
            return RunCore(commandData.Application.MainWindowHandle, tool, url, openLocal);
        }

        /// <summary>
        /// Same policy for the native dockable panel: the signed-out choices
        /// surface a modal dialog parented to the panel's owner handle.
        /// </summary>
        internal static void RunFromPanel(nint owner, string tool, string url, Action<nint> openLocal)
            => RunCore(owner, tool, url, openLocal);

        private static Result RunCore(nint owner, string tool, string url, Action<nint> openLocal)
        {
            bool signedIn = false;
            // Only a V2 entitlement counts as signed in; a load error is logged and treated as
            // signed out, so the dialog still appears instead of the command failing.
            try { signedIn = EntitlementStore.LoadAny()?.IsV2 == true; }
            catch (Exception e) { GarvavelLog.Exception("ecotool." + tool, e); }
            GarvavelLog.Write("ecotool." + tool, "signedIn=" + signedIn);

            if (signedIn)
            {
                OpenTool();
                return Result.Succeeded;
            }

            var result = new VitDialog("Garvavel — " + L.T("ribbon.panel." + tool))
                .Head(L.T("ecoTool." + tool + ".head"))
                .Text(L.T("ecoTool." + tool + ".purpose") + "\n\n"
                      + L.T("ecoTool.free") + "\n\n"
                      + L.T("ecoTool.workEmail"))
                .Link(L.T("ecoTool.microsoft"))
                .Link(L.T("ecoTool.google"))
                .Link(L.T("ecoTool.email"))
                .Secondary(L.T("ecoTool.notNow"))
                .DefaultSecondary(true)
                .Show(owner);

            // Link1 through Link3 map to provider slots 0 through 2 in the order the links were
            // added; any other result, including Not now, means no sign-in.
            string provider = result == VitResult.Link1 ? EcosystemTools.ProviderAt(0)
                : result == VitResult.Link2 ? EcosystemTools.ProviderAt(1)
                : result == VitResult.Link3 ? EcosystemTools.ProviderAt(2)
                : null;
            GarvavelLog.Write("ecotool." + tool + ".dialog", "choice=" + (provider ?? "none"));
            if (provider != null)
                SignInController.Start(owner, provider, OpenTool);

            return Result.Succeeded;

            void OpenTool()
            {
                try
                {
                    // A local editor takes precedence over the url; open errors are logged and
                    // swallowed, so the command still reports success.
                    if (openLocal != null) openLocal(owner);
                    else System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch (Exception e)
                {
                    GarvavelLog.Exception("ecotool." + tool + ".open", e);
                }
            }
        }
    }
}
