using System;
using Garvavel.Core.Dwg;
using Garvavel.Core.Licensing;
using Garvavel.Core.Mcp;
using Garvavel.Core.State;
using Garvavel.Revit2024.Solrivel;

namespace Garvavel.Revit2024.Mcp
{
    /// <summary>
    /// The Revit host's seam into per-file link status for the read-only bridge surfaces and its
    /// hook into fix accounting. The status is the same classification the dock uses
    /// (<c>SolrivelLinkClassifier</c> with a <c>FixStatusEvaluator</c> fix predicate), and a cached
    /// verdict source can be wired once through <see cref="AttachVerdicts"/>.
    /// </summary>
    internal static class BridgeLinkStatus
    {
        /// <summary>The cached verdict per path, when one has been attached.</summary>
        private static Func<string, string>? _cachedVerdict;

        /// <summary>
        /// Passing null detaches the verdict source; from then on every verdict falls back to
        /// "unchecked".
        /// </summary>
        internal static void AttachVerdicts(Func<string, string>? cachedVerdict) => _cachedVerdict = cachedVerdict;

        /// <summary>
        /// The link status of one scanned file, as a bridge wire label. A verdict that cannot be
        /// read falls back to <c>unchecked</c>. Never throws.
        /// </summary>
        internal static string Of(DwgScanResult s, GarvavelStateCache cache, BackupDiscoveryService backups)
        {
            try
            {
                // Only Dwg and Dxf count as readable. IsDwg is true for Dwg, false
                // for Dxf, and null (unknown) for any other format.
                var row = new SolrivelLinkRow
                {
                    Path = s.Link.SourcePath ?? "",
                    Exists = s.SourceExists,
                    Readable = s.IsReadable && (s.Format == DwgFileFormat.Dwg || s.Format == DwgFileFormat.Dxf),
                    IsDwg = s.Format == DwgFileFormat.Dwg ? true : s.Format == DwgFileFormat.Dxf ? false : (bool?)null
                };
                // The delegate is copied to a local so that a concurrent AttachVerdicts cannot
                // swap it out in the middle of a classification.
                var cached = _cachedVerdict;
                // Both a throwing verdict source and a null verdict become "unchecked", so one bad
                // path cannot fail the whole status.
                return BridgeWire.LinkStatus(SolrivelLinkClassifier.Classify(row,
                    p => FixStatusEvaluator.IsCurrentlyFixed(p, cache, backups),
                    p => { string? v = null; try { v = cached?.Invoke(p); } catch { v = null; } return v ?? "unchecked"; }).Status);
            }
            catch (Exception) { return "unchecked"; }
        }

        /// <summary>
        /// The fixes to charge for a run through <c>SolrivelFixAccounting</c>: nothing when no fix
        /// succeeded, never negative, and nothing when the accounting throws.
        /// </summary>
        internal static int Consumed(GateOutcome gate, int before, int after, bool counted, int fixedCount, int attempted)
        {
            // A run with no successful fix is never charged, whatever the before/after counts say.
            if (fixedCount <= 0) return 0;
            // Math.Max clamps the result at zero, so a negative result from the accounting never
            // turns into a refund.
            try { return Math.Max(0, SolrivelFixAccounting.Consumed(gate, before, after, counted, fixedCount, attempted)); }
            catch (Exception) { return 0; }
        }
    }
}
