using System;
using Autodesk.Revit.UI;
using Garvavel.Core.Licensing;
using Garvavel.Core.Mcp;
using Garvavel.Core.State;
using Garvavel.Core.Solrivel;
using Garvavel.Revit2024.UI;
using Garvavel.Revit2024.Solrivel;

namespace Garvavel.Revit2024.Mcp
{
    /// <summary>
    /// The Revit host's seam into the ready-made approval card: the wording lives in
    /// <see cref="BridgeCardText"/>; this prompts through the runtime's own themed <see cref="VitDialog"/>
    /// and records the answer in the ledger.
    /// </summary>
    internal static class BridgeApprovalCard
    {
        /// <summary>This add-in's installed folder: the parent of the assembly's own folder.</summary>
        internal static string AddinDir()
        {
            // Two GetDirectoryName calls climb from the assembly file to its folder and then to
            // that folder's parent. A location that cannot be read gives an empty string rather
            // than throwing, so callers always get a string back.
            try { return System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(typeof(BridgeApprovalCard).Assembly.Location)) ?? ""; }
            catch { return ""; }
        }

        /// <summary>The first card line when the request is refused before any card is shown.</summary>
        internal static string RefusalBeforeCard(BridgeRequest r)
            => BridgeCardText.RefusalBeforeCard(r, SolrivelLicenseReader.Instance);

        /// <summary>Starts the license check once, ahead of the first card.</summary>
        internal static void WarmLicenseOnce() => SolrivelLicensePrimer.Default.StartOnce();

        /// <summary>
        /// Opens the approval card and records the answer. A request that may not be approved with the
        /// current <see cref="SolrivelLicenseSnapshot"/> is declined without asking, and the shortfall is
        /// said in a plain window. An export resolves its real target the same way the approved command
        /// does (<see cref="BridgeExportTarget"/>); a target that cannot be resolved is declined.
        /// </summary>
        internal static void Ask(nint owner, BridgeRequest r, int dwgFiles, int otherFiles,
            ApprovalLedger ledger, Func<long> now)
        {
            // The answer starts as a refusal, so any exception below ends in Decline rather than
            // Grant.
            bool ok = false;
            try
            {
                // The snapshot is read once and used for both the approval test and the card body,
                // so both judge the same license state.
                var snap = SolrivelLicenseReader.Instance.Read("dwg_editor");
                string? resolved = null;
                // The card must show the same target the command will later use; an unresolvable one ends here.
                if (r.Tool == "garvavel_export_view")
                {
                    // Only the first path is the export target; with no paths, null goes in and
                    // the resolver decides.
                    if (!BridgeExportTarget.TryResolve(GarvavelConfig.DataDir(),
                        r.Paths.Count > 0 ? r.Paths[0] : null, out string target, out _))
                    { ledger.Decline(r.Source, r.ArgsHash); return; }
                    // The resolved target goes into the card body, so the user approves the exact
                    // file the command will write.
                    resolved = target;
                }
                bool deployed = TrialCost.EngineDeployed(AddinDir());
                // A request that fails this check never reaches the card; the user only sees why
                // it was refused.
                if (!BridgeCardText.MayApprove(r.Tool, dwgFiles, otherFiles, snap, deployed))
                {
                    ShowShortfall(owner, r, new BridgeTrialPlan(dwgFiles, otherFiles, snap, deployed));
                    // The decline is recorded after the window closes. If the window throws, the
                    // catch in ShowShortfall swallows it and this line still runs.
                    ledger.Decline(r.Source, r.ArgsHash);
                    return;
                }
                string body = BridgeCardText.Body(r.Tool, dwgFiles, otherFiles, snap, TrialCost.EngineDeployed(AddinDir()), resolved);
                // Only an explicit click on the primary button approves. Cancel is the default, so
                // Enter, Escape or closing the window all count as declining.
                ok = new VitDialog(BridgeCardText.Title)
                        .Head(BridgeCardText.Head(r.Source))
                        .Text(body)
                        .Primary(BridgeCardText.Approve)
                        .Secondary(BridgeCardText.Cancel)
                        .DefaultSecondary()
                        .Show(owner) == VitResult.Primary;
            }
            catch { ok = false; }
            // Exactly one ledger entry is written per call, at this single point, except for the
            // two early returns above, which write their own Decline.
            if (ok) ledger.Grant(r.Source, r.ArgsHash, now());
            else ledger.Decline(r.Source, r.ArgsHash);
        }

        /// <summary>
        /// The trial picture of one request, read once from the same snapshot and engine marker
        /// the card is asked from.
        /// </summary>
        internal static BridgeTrialPlan Plan(int dwgFiles, int otherFiles)
            => new BridgeTrialPlan(dwgFiles, otherFiles, SolrivelLicenseReader.Instance.Read("dwg_editor"),
                TrialCost.EngineDeployed(AddinDir()));

        /// <summary>
        /// The plain window behind a refused request: says, in the runtime's own window style,
        /// that nothing was changed and why. A window that cannot be shown is ignored; the request
        /// is declined either way.
        /// </summary>
        internal static void ShowShortfall(nint owner, BridgeRequest r, BridgeTrialPlan plan)
        {
            try
            {
                // No resolved target is passed here, since the window only explains the refusal
                // and shows no export path.
                string body = BridgeCardText.Body(r.Tool, plan.DwgFiles, plan.OtherFiles, plan.Snapshot, plan.EngineDeployed);
                BridgeShortfallWindow.Show(owner, BridgeCardText.ShortfallTitle, BridgeCardText.Head(r.Source), body,
                    BridgeCardText.Close);
            }
            catch { /* could not be shown: the declined call already says no */ }
        }
    }
}
