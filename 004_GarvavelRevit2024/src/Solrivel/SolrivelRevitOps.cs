using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Solrivel;

namespace Garvavel.Revit2024.Solrivel
{
    // Document-aware status + link-badge data for the Solrivel panel and event path.
    // Must run ON the API thread.
    internal sealed class SolrivelRevitOps : ISolrivelRevitOps
    {
        private const string OpName = "solrivel.fix_text";
        private readonly SolrivelApiEvent _api;

        private readonly SolrivelContentCheck _content;

        public SolrivelRevitOps(SolrivelApiEvent api, SolrivelContentCheck content)
        {
            _api = api;
            // Null content is rejected, as ContentVerdict and CachedVerdict take the delegate
            // straight from it.
            _content = content ?? throw new ArgumentNullException(nameof(content));
        }

        // Fix-text content verdict for one file, gated by SolrivelContentCheck.
        public Func<string, string> ContentVerdict => _content.Check;

        private UIDocument? Ui => _api.Current?.ActiveUIDocument;
        public bool HasDocument => Ui?.Document != null;

        public string StatusText()
        {
            var doc = Ui?.Document;
            if (doc == null) return "";
            int n = 0;
            // Any failure to count links leaves n at 0 and the status sentence is still built.
            try { n = new Garvavel.Revit2024.Dwg.RevitDwgLinkProvider(doc).GetDwgLinks().Count; }
            catch (Exception) { /* inert */ }
            // The title is stripped of its local-copy suffix so a workshared local copy shows its
            // central model name.
            string model = ModelNameOf(doc);                // site model - never a title-block sheet name
            return SolrivelStatusSentence.Of("0.6.1", model, n);
        }

        public System.Collections.Generic.IReadOnlyList<SolrivelLinkRow> LinkRows()
            => RowsOf(Ui?.Document);

        // Raw DWG link rows for a doc, shared by SolrivelRevitOps.LinkRows and the
        // event path's scan.
        internal static List<SolrivelLinkRow> RowsOf(Document? doc)
        {
            var rows = new List<SolrivelLinkRow>();
            // With no document an empty list comes back, never null.
            if (doc == null) return rows;
            foreach (var r in new Garvavel.Core.Dwg.DwgLinkScanner(
                         new Garvavel.Revit2024.Dwg.RevitDwgLinkProvider(doc)).Scan())
            {
                rows.Add(new SolrivelLinkRow
                {
                    Path = r.Link.SourcePath ?? "",
                    Exists = r.SourceExists,
                    Readable = r.IsReadable && (r.Format == Core.Dwg.DwgFileFormat.Dwg
                                                 || r.Format == Core.Dwg.DwgFileFormat.Dxf),
                    IsDwg = r.Format == Core.Dwg.DwgFileFormat.Dwg ? true
                          : r.Format == Core.Dwg.DwgFileFormat.Dxf ? false : (bool?)null,
                });
            }
            return rows;
        }

        // The verdict cache's read-only view, for the event path.
        public Func<string, string> CachedVerdict => _content.Cached;

        public string ModelFolder => FolderOf(Ui?.Document);

        internal static string FolderOf(Document? doc) => LocationOf(doc).Folder;

        /// <summary>
        /// Where the user's model lives.
        /// <see cref="SolrivelModelLocation.Classify"/> is pure string work; the
        /// lookups each fail soft, never throw.
        /// </summary>
        internal static SolrivelModelLocation LocationOf(Document? doc)
        {
            if (doc == null) return SolrivelModelLocation.NoDocument;
            string path = "";
            string title = "";
            bool cloud = false;
            try { path = doc.PathName ?? ""; } catch (Exception) { }
            title = ModelNameOf(doc);
            try { cloud = doc.IsModelInCloud; } catch (Exception) { }
            // Classify gets true for "has document" since null was handled above; identity may be
            // null and is attached as given.
            return SolrivelModelLocation.Classify(true, path, cloud, title)
                .WithIdentity(IdentityOf(doc, cloud, path, title));
        }

        internal static string ModelNameOf(Document doc)
        {
            string title = "";
            try { title = doc.Title ?? ""; } catch (Exception) { }
            return SolrivelModelNaming.StripLocalCopySuffix(title, UserNameOf(doc), CentralNameOf(doc));
        }

        private static string? UserNameOf(Document doc)
        {
            try { return doc.Application?.Username; }
            catch (Exception) { return null; }
        }

        private static string? CentralNameOf(Document doc)
        {
            try
            {
                // Only an attached workshared model has a central path; otherwise there is no
                // suffix to strip.
                if (!doc.IsWorkshared || doc.IsDetached) return null;
                var central = doc.GetWorksharingCentralModelPath();
                if (central == null) return null;
                string visible = ModelPathUtils.ConvertModelPathToUserVisiblePath(central) ?? "";
                int slash = visible.LastIndexOfAny(new[] { '\\', '/' });
                string file = slash >= 0 ? visible.Substring(slash + 1) : visible;
                int dot = file.LastIndexOf('.');
                // The extension is removed only at a dot after the first character, so "a.b.rvt"
                // gives "a.b" and ".rvt" stays whole.
                return dot > 0 ? file.Substring(0, dot) : file;
            }
            catch (Exception) { return null; }
        }

        // The model's identity read off the OPEN document: cloud region/project/
        // model GUIDs for a cloud model, else the creation GUID plus path.
        internal static RevitModelIdentity? IdentityOf(Document doc, bool cloud, string path, string title)
        {
            try
            {
                if (cloud)
                {
                    var cp = doc.GetCloudModelPath();
                    // A cloud flag without a real cloud path gives no identity rather than a
                    // half-filled one.
                    if (cp == null || !cp.CloudPath) return null;
                    return RevitModelIdentity.Cloud(cp.Region, cp.GetProjectGUID(), cp.GetModelGUID(), title);
                }
                // An unsaved local model has an empty path and so no file identity.
                if (path.Length == 0) return null;
                return RevitModelIdentity.File(doc.CreationGUID, path, title);
            }
            catch (Exception) { return null; }
        }

        // The EXISTING fix-status definition (FixStatusEvaluator.IsCurrentlyFixed),
        // exposed as a predicate.
        public Func<string, bool> IsFixed
        {
            get
            {
                // Each get builds a fresh cache and backup service; take it into a local once per
                // batch, as FixSilently and the scan do.
                var cache = new Garvavel.Core.State.GarvavelStateCache(null);
                var backups = new Garvavel.Core.State.BackupDiscoveryService();
                return path => Garvavel.Core.State.FixStatusEvaluator
                    .IsCurrentlyFixed(path, cache, backups);
            }
        }

        // The Fix Text tool's own silent path (FixGibberishCommand.RunSilently).
        public SolrivelFixRun FixSilently(IReadOnlyList<string>? requested)
        {
            var uiDoc = Ui;
            var doc = uiDoc?.Document;
            if (uiDoc == null || doc == null)
                return new SolrivelFixRun { NoDocument = true };
            // Blank and null entries are dropped; an empty result reports NoLinks before any
            // licence gate or credit use.
            var paths = requested?.Where(p => !string.IsNullOrEmpty(p)).ToList()
                        ?? new List<string>();
            if (paths.Count == 0) return new SolrivelFixRun { NoLinks = true };

            // PAID gate, taken PER CALL: licensed tier or trial credits remain,
            // else no fix runs and no credit is spent.
            Garvavel.Revit2024.Commands.FixOutcome? outcome = null;
            Garvavel.Core.Licensing.GateOutcome gate;
            SolrivelPaidRunResult run;
            // The gate and the paid run sit inside one origin scope, so both are credited to this
            // pane run.
            using (SolrivelPaidRun.OriginScope())
            {
                gate = Garvavel.Revit2024.Licensing.LicenseGuard.EnsureSilently(OpName);
                // A blocked gate returns before the run, so no fix is tried and no credit is
                // taken.
                if (!Garvavel.Core.Licensing.SilentGate.MayRun(gate))
                    return new SolrivelFixRun { Blocked = true, Requested = paths.Count };

                // Trial/credit accounting is SolrivelPaidRun's business.
                run = SolrivelPaidRun.Run(
                    gate,
                    () =>
                    {
                        // Runs only inside SolrivelPaidRun, which is given the requested count and
                        // the commit hook for charging.
                        outcome = Garvavel.Revit2024.Commands.FixGibberishCommand
                            .RunSilently(uiDoc, paths);
                        // Distinct paths actually repaired.
                        return outcome.FixedCount;
                    },
                    () => Garvavel.Revit2024.Licensing.LicenseGuard.CommitTrialUse(OpName),
                    paths.Count,
                    null);   // silent contract: no messages
            }
            int consumed = run.Consumed;

            // One-line field log: the gate, files requested/fixed/failed, and
            // trial uses consumed.
            string firstFailed = "";
            // Reached only after the paid run, which sets outcome through the delegate above.
            if (outcome!.FailCount > 0)
            {
                try
                {
                    var isFixed = IsFixed;
                    // Failure is judged against the current fix status, so the first path still
                    // not fixed is logged, not the first path tried.
                    var stillFailing = paths.FirstOrDefault(p => !isFixed(p));
                    firstFailed = stillFailing == null
                        ? "" : SolrivelLinkClassifier.NameOf(stillFailing);
                }
                catch (Exception) { /* diagnostics only */ }
            }
            SolrivelHostLog.Write("fix_run",
                "requested-" + paths.Count.ToString(CultureInfo.InvariantCulture),
                "fixed-" + outcome!.FixedCount.ToString(CultureInfo.InvariantCulture),
                "failed-" + outcome.FailCount.ToString(CultureInfo.InvariantCulture),
                "consumed-" + consumed.ToString(CultureInfo.InvariantCulture),
                "gate-" + gate.ToString());
            return new SolrivelFixRun
            {
                Requested = paths.Count,
                Fixed = outcome.FixedCount,
                Failed = outcome.FailCount,
                FirstFailedFile = firstFailed,
                TrialUsesConsumed = consumed,
                BackupSaved = outcome.AnyBackupSaved,
            };
        }
    }
}
