using Autodesk.Revit.UI;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Garvavel.Core.Solrivel;
using Garvavel.Core.Dwg;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;
using Garvavel.Core.Mcp;
using Garvavel.Core.State;
using Garvavel.Core.Telemetry;
using Garvavel.Revit2024.UI;
using Garvavel.Revit2024.Solrivel;
using VitSchedules.Core.Ai.Frozen;

namespace Garvavel.Revit2024.Mcp
{
    internal static class BridgeApprovalCard
    {
        /// <summary>The loaded add-in dir, for the shipped-engine test.</summary>
        internal static string AddinDir()
        {
            // Two directory hops from the assembly location: the engine test looks one level above
            // the folder holding this DLL. Any failure, including an empty location, yields an
            // empty string rather than throwing.
            try { return System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(typeof(BridgeApprovalCard).Assembly.Location)) ?? ""; }
            catch { return ""; }
        }

        internal static string RefusalBeforeCard(BridgeRequest r) => BridgeCardText.RefusalBeforeCard(r, SolrivelLicenseReader.Instance);

        /// <summary>
        /// Starts the background license cache once.
        /// </summary>
        internal static void WarmLicenseOnce() => SolrivelLicensePrimer.Default.StartOnce();

        /// <summary>
        /// Every path through this method ends in exactly one Grant or Decline on the ledger for
        /// this source and argument hash, so the caller always gets a settled answer.
        /// </summary>
        internal static void Ask(IntPtr owner, BridgeRequest r, int dwgFiles, int otherFiles,
            ApprovalLedger ledger, Func<long> now)
        {
            // Starts false so that an exception thrown anywhere before the dialog returns still
            // ends in a decline.
            var approved = false;
            try
            {
                // The license snapshot is read once here and shared by the shortfall check, the
                // plan and the card body, so all three judge the same state.
                var snap = SolrivelLicenseReader.Instance.Read("dwg_editor");
                // The sink folder this card names, settled BEFORE the trial charge: a bad destination
                // must not burn an execution.
                string destination = null;
                // Only the export tool names a destination; other tools reach the card with a null
                // destination.
                if (r.Tool == "garvavel_export_view")
                {
                    // Only the first path is offered as the sink; with no paths, null is passed
                    // and the resolver decides. A failed resolve declines before any trial plan or
                    // charge is considered.
                    if (!BridgeExportTarget.TryResolve(GarvavelConfig.DataDir(),
                            r.Paths.Count > 0 ? r.Paths[0] : null, out var sink, out _)) { ledger.Decline(r.Source, r.ArgsHash); return; }
                    destination = sink;
                }
                var deployed = TrialCost.EngineDeployed(AddinDir());
                var plan = new BridgeTrialPlan(dwgFiles, otherFiles, snap, deployed);
                // The shortfall check runs before the consent card, so a user is never asked to
                // approve a run the trial cannot cover.
                if (!BridgeCardText.MayApprove(r.Tool, dwgFiles, otherFiles, snap, deployed))
                {
                    ShowShortfall(owner, r, plan);
                    ledger.Decline(r.Source, r.ArgsHash);
                    return;
                }
                // Deployment is tested a second time here rather than reusing the value above, so
                // the body may see a different engine state than the approval check did.
                var body = BridgeCardText.Body(r.Tool, dwgFiles, otherFiles, snap, TrialCost.EngineDeployed(AddinDir()), destination);
                // Cancel is the default button, so pressing Enter or dismissing the card does not
                // approve.
                var choice = new VitDialog(BridgeCardText.Title)
                    .Head(BridgeCardText.Head(r.Source))
                    .Text(body)
                    .Primary(BridgeCardText.Approve)
                    .Secondary(BridgeCardText.Cancel)
                    .DefaultSecondary(true)
                    .Show(owner);
                approved = choice == VitResult.Primary;
            }
            catch { approved = false; }   // no UI (cancel path): refuse, never approve in the dark

            // The grant is stamped with the supplied clock, which keeps the approval time
            // testable.
            if (approved) ledger.Grant(r.Source, r.ArgsHash, now());
            else ledger.Decline(r.Source, r.ArgsHash);
        }

        /// <summary>
        /// Builds the same plan Ask builds, from a fresh license read, for callers that need the
        /// cost without showing a card.
        /// </summary>
        internal static BridgeTrialPlan Plan(int dwgFiles, int otherFiles) => new BridgeTrialPlan(
            dwgFiles, otherFiles, SolrivelLicenseReader.Instance.Read("dwg_editor"),
            TrialCost.EngineDeployed(AddinDir()));

        /// <summary>
        /// The shortfall: the trial does not cover a charged run. A modal window with one
        /// sentence of named facts and a single way out.
        /// </summary>
        internal static void ShowShortfall(IntPtr owner, BridgeRequest r, BridgeTrialPlan plan)
        {
            try
            {
                // The shortfall body is built without a destination, since no run will happen.
                var body = BridgeCardText.Body(r.Tool, plan.DwgFiles, plan.OtherFiles, plan.Snapshot, plan.EngineDeployed);
                BridgeShortfallWindow.Show(owner, BridgeCardText.ShortfallTitle,
                    BridgeCardText.Head(r.Source), body, BridgeCardText.Close);
            }
            catch { /* no UI: the caller still declines */ }
        }
    }

    internal static class BridgeLicenseStatus
    {
        /// <summary>
        /// One read-only account: the current truth of every product, built for this request.
        /// </summary>
        internal static string Json(string id) => BridgeLicenseStatusJson.Build(id, SolrivelLicenseReader.Instance.ReadAll());

        /// <summary>
        /// Only requests from the "solrivel-mcp" source open an origin scope; every other source gets
        /// null, so callers must handle a null IDisposable (a using block does).
        /// </summary>
        internal static IDisposable OriginScope(string source) =>
            source == "solrivel-mcp" ? CommandOrigin.Begin("solrivel") : null;
    }

    /// <summary>One owned view's DWG-link truth — the shared taxonomy, and a link the shared
    /// probe could not decide is <c>unchecked</c>.</summary>
    internal static class BridgeLinkStatus
    {
        // The one cached link verdict. Attached once by the entry point; null = no cache.
        private static Func<string, string> _cachedVerdict;
        /// <summary>
        /// A later call replaces the earlier delegate; passing null turns the cache off.
        /// </summary>
        internal static void AttachVerdicts(Func<string, string> cachedVerdict) => _cachedVerdict = cachedVerdict;
        /// <summary>
        /// The one observed truth about a DWG link, through the shared <see cref="SolrivelLinkClassifier"/>,
        /// the fix-status evaluator and the cached verdict. When nothing can be resolved, the answer
        /// is <c>unchecked</c>.
        /// </summary>
        internal static string Of(DwgScanResult s, GarvavelStateCache cache, BackupDiscoveryService backups)
        {
            try
            {
                // The field is copied to a local so that a concurrent AttachVerdicts cannot change
                // it partway through this classification.
                var cached = _cachedVerdict;
                // Only DXF and DWG count as readable. IsDwg is tri-state: true for DWG, false for
                // DXF, null for any other format.
                var info = SolrivelLinkClassifier.Classify(new SolrivelLinkRow
                {
                    Path = s.Link.SourcePath ?? "",
                    Exists = s.SourceExists,
                    Readable = s.IsReadable && (s.Format == DwgFileFormat.DXF || s.Format == DwgFileFormat.DWG),
                    IsDwg = s.Format == DwgFileFormat.DWG ? true : s.Format == DwgFileFormat.DXF ? false : (bool?)null,
                }, p => FixStatusEvaluator.IsCurrentlyFixed(p, cache, backups),
                   p =>
                    {
                        string verdict = null;
                        // A throwing or empty cache lookup both collapse to "unchecked" rather
                        // than failing the whole classification.
                        try { verdict = cached?.Invoke(p); }
                        catch (Exception) { verdict = null; }   // unreadable cache: unchecked
                        return verdict ?? "unchecked";
                    });
                return BridgeWire.LinkStatus(info.Status);
            }
            catch (Exception)   // never a guess: a link nobody could inspect is unchecked
            { return "unchecked"; }
        }

        /// <summary>
        /// The uses consumed by a run — never for a run that fixed nothing. Failing soft
        /// counts nothing.
        /// </summary>
        internal static int Consumed(GateOutcome gate, int before, int after, bool counted, int fixedCount, int attempted)
        {
            // A run that fixed nothing is never charged, whatever the accounting would say.
            if (fixedCount <= 0) return 0;
            // Negative results are clamped to zero, so a run never refunds uses.
            try { return System.Math.Max(0, SolrivelFixAccounting.Consumed(gate, before, after, counted, fixedCount, attempted)); }
            catch (Exception) { return 0; }
        }
    }
}
