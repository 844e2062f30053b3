/*
 * Serves the pane's Revit reads and the silent text fix for whatever document is active on the API
 * event. Instance members resolve the active UIDocument on each call. Static helpers such as
 * RowsOf and LocationOf take a document directly, so the host runtime and event handler use them
 * too. Most Revit property reads sit in their own try and fall back to an empty string, false or
 * null. FixSilently filters the requested paths, asks the license gate, runs the fix inside a
 * paid-run scope, then logs and reports the counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Dwg;
using Garvavel.Core.Licensing;
using Garvavel.Core.State;
using Garvavel.Revit2024.Commands;
using Garvavel.Revit2024.Dwg;
using Garvavel.Revit2024.Licensing;
using VitSchedules.Core.Ai.Frozen;

namespace Garvavel.Revit2024.Solrivel
{
    internal sealed class SolrivelRevitOps : ISolrivelRevitOps
    {
        /// <summary>
        /// The operation name passed both to the license gate and to the trial-use commit.
        /// </summary>
        private const String OpName = "solrivel.fix_text";

        private readonly SolrivelApiEvent _api;
        private readonly SolrivelContentCheck _content;

        public SolrivelRevitOps(SolrivelApiEvent api, SolrivelContentCheck content)
        {
            _api = api;
            // A null content check throws at construction.
            _content = content ?? throw new ArgumentNullException(nameof(content));
        }

        public Func<String, String?> ContentVerdict => _content.Check;

        /// <summary>
        /// Null when no UIApplication is current or it has no active document.
        /// </summary>
        private UIDocument? Ui => _api.Current?.ActiveUIDocument;

        public Boolean HasDocument => Ui?.Document != null;

        /// <summary>
        /// Empty when no document is open. If counting DWG links fails, the sentence is built with
        /// 0 links.
        /// </summary>
        public String StatusText()
        {
            var doc = Ui?.Document;
            if (doc == null)
                return "";

            var links = 0;
            try
            {
                links = new RevitDwgLinkProvider(doc).GetDwgLinks().Count;
            }
            catch (Exception)
            {
            }

            var name = ModelNameOf(doc);
            return SolrivelStatusSentence.Of("0.6.1", name, links);
        }

        public IReadOnlyList<SolrivelLinkRow> LinkRows() => RowsOf(Ui?.Document);

        internal static List<SolrivelLinkRow> RowsOf(Document? doc)
        {
            var rows = new List<SolrivelLinkRow>();
            if (doc == null)
                return rows;
            // Readable needs both a readable source and a binary or XML DWG format. IsDwg is true
            // for binary, false for XML and null for any other format.
            foreach (var r in new DwgLinkScanner(new RevitDwgLinkProvider(doc)).Scan())
            {
                rows.Add(new SolrivelLinkRow
                {
                    Path = r.Link.SourcePath ?? "",
                    Exists = r.SourceExists,
                    Readable = r.IsReadable && (r.Format == DwgFileFormat.DwgBinary || r.Format == DwgFileFormat.DwgXml),
                    IsDwg = r.Format == DwgFileFormat.DwgBinary ? true
                          : r.Format == DwgFileFormat.DwgXml ? (Boolean?)false : null
                });
            }
            return rows;
        }

        public Func<String, String?> CachedVerdict => _content.Cached;

        public String? ModelFolder => FolderOf(Ui?.Document);

        internal static String? FolderOf(Document? doc) => LocationOf(doc).Folder;

        internal static SolrivelModelLocation LocationOf(Document? doc)
        {
            // The path and cloud flag default to empty and false if Revit refuses the read; the
            // name comes from ModelNameOf.
            if (doc == null)
                return SolrivelModelLocation.NoDocument;
            String path = "", title = "";
            Boolean cloud = false;
            try { path = doc.PathName ?? ""; } catch (Exception) { }
            title = ModelNameOf(doc);
            try { cloud = doc.IsModelInCloud; } catch (Exception) { }
            return SolrivelModelLocation.Classify(true, path, cloud, title)
                .WithIdentity(IdentityOf(doc, cloud, path, title));
        }

        internal static String ModelNameOf(Document doc)
        {
            String title = "";
            try { title = doc.Title ?? ""; } catch (Exception) { }
            return SolrivelModelNaming.StripLocalCopySuffix(title, UserNameOf(doc), CentralNameOf(doc));
        }

        private static String? UserNameOf(Document doc)
        {
            try { return doc.Application?.Username; } catch (Exception) { return null; }
        }

        /// <summary>
        /// Null unless the document is workshared and not detached. The central path loses its
        /// folder and its last extension, so C:\Models\Tower.rvt becomes Tower. A dot at position
        /// 0, as in .rvt, keeps the whole name.
        /// </summary>
        private static String? CentralNameOf(Document doc)
        {
            try
            {
                if (!doc.IsWorkshared || doc.IsDetached)
                    return null;
                var path = doc.GetWorksharingCentralModelPath();
                if (path == null)
                    return null;
                var p = ModelPathUtils.ConvertModelPathToUserVisiblePath(path) ?? "";
                var i = p.LastIndexOfAny(new[] { '\\', '/' });
                var file = i >= 0 ? p.Substring(i + 1) : p;
                var dot = file.LastIndexOf('.');
                return dot > 0 ? file.Substring(0, dot) : file;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Cloud models need a cloud model path whose CloudPath is true, and file models need a
        /// non-empty path. Any failure gives null.
        /// </summary>
        internal static RevitModelIdentity? IdentityOf(Document doc, Boolean cloud, String path, String title)
        {
            try
            {
                if (cloud)
                {
                    var cp = doc.GetCloudModelPath();
                    if (cp == null || !cp.CloudPath)
                        return null;
                    return RevitModelIdentity.Cloud(cp.Region, cp.GetProjectGUID(), cp.GetModelGUID(), title);
                }
                return path.Length == 0 ? null : RevitModelIdentity.File(doc.CreationGUID, path, title);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Each read of this property builds a new state cache and backup service. Taking it once
        /// and reusing the returned function avoids rebuilding them for every path.
        /// </summary>
        public Func<String, Boolean> IsFixed
        {
            get
            {
                var cache = new GarvavelStateCache(null);
                var backups = new BackupDiscoveryService();
                return path => FixStatusEvaluator.IsCurrentlyFixed(path, cache, backups);
            }
        }

        public SolrivelFixRun FixSilently(IReadOnlyList<String> requested)
        {
            var uiDoc = Ui;
            var doc = uiDoc?.Document;
            if (uiDoc == null || doc == null)
                return new SolrivelFixRun { NoDocument = true };

            // Null and empty entries are dropped; for example, a list of a, an empty string and
            // null leaves one path.
            var paths = requested != null
                ? requested.Where(p => !String.IsNullOrEmpty(p)).ToList()
                : new List<String>();
            if (paths.Count == 0)
                return new SolrivelFixRun { NoLinks = true };

            FixOutcome? outcome = null;
            Int32 consumed;
            GateOutcome gate;
            // The origin scope stays open across the gate check and the paid run, and closes
            // before logging.
            using (SolrivelPaidRun.OriginScope())
            {
                gate = LicenseGuard.EnsureSilently(OpName);
                if (!SilentGate.MayRun(gate))
                    return new SolrivelFixRun { Blocked = true, Requested = paths.Count };

                // The paid run receives the gate, the fix (which returns the fixed count), the
                // trial-use commit and the number of requested paths. It reports how many trial
                // uses were consumed.
                var paid = SolrivelPaidRun.Run(gate,
                    () =>
                    {
                        outcome = FixGibberishCommand.RunSilently(uiDoc, paths);
                        return outcome.FixedCount;
                    },
                    () => LicenseGuard.CommitTrialUse(OpName),
                    paths.Count);
                consumed = paid.Consumed;
            }

            // When there are failures, the file name comes from the first requested path that a
            // fresh IsFixed check still reports as unfixed. Any error leaves the name empty.
            var firstFailed = "";
            if (outcome.FailCount > 0)
            {
                try
                {
                    var isFixed = IsFixed;
                    var stillBroken = paths.FirstOrDefault(p => !isFixed(p));
                    firstFailed = stillBroken == null ? "" : SolrivelLinkClassifier.NameOf(stillBroken);
                }
                catch (Exception)
                {
                    firstFailed = "";
                }
            }
            // Counts use the invariant culture so the log entry does not vary with locale.
            SolrivelHostLog.Write("fix_run", "requested-" + paths.Count.ToString(CultureInfo.InvariantCulture),
                "fixed-" + outcome.FixedCount.ToString(CultureInfo.InvariantCulture),
                "failed-" + outcome.FailCount.ToString(CultureInfo.InvariantCulture),
                "consumed-" + consumed.ToString(CultureInfo.InvariantCulture),
                "gate-" + gate);

            return new SolrivelFixRun
            {
                Requested = paths.Count,
                Fixed = outcome.FixedCount,
                Failed = outcome.FailCount,
                FirstFailedFile = firstFailed,
                TrialUsesConsumed = consumed,
                BackupSaved = outcome.AnyBackupSaved
            };
        }
    }
}
