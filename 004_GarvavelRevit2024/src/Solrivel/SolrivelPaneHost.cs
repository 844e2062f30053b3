/*
 * Connects the Revit session to the pane's host interfaces. It holds the active model location,
 * theme and host app name, forwards shell actions, and keeps SolrivelHostNotices in step. Setting
 * Location or IsModelLinked, and polling DesktopAppRunning, each re-check whether the current
 * model still needs linking. Shell calls are wrapped so exceptions become log entries or Result
 * failures instead of reaching the pane. The setup and link actions set or clear the
 * desktop-missing notice from the error code they get back.
 */
using System;
using VitSchedules.Core.Ai.Frozen;
using VitSchedules.Core.Ai.Pane;
using VitSchedules.Core.Contracts;
using InfraL = VitSchedules.Core.Infra.L;
using I18nL = Garvavel.Core.I18n.L;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>The pane's view of the Revit host: model location, theme, shell actions and notices.</summary>
    internal sealed class SolrivelPaneHost : IPaneHost, IEngineSetupReasonHost, IDocumentTitleHost, IHostAppNameHost,
                                          IIssueReportHost, IToolOpenHost, IPaneModelIdentity
    {
        public const string NoModelCode = "solrivel.link.no_model";

        private readonly ISolrivelShell _shell;
        /// <summary>
        /// These fields are volatile and are always replaced whole, so other threads read a
        /// complete value without locking.
        /// </summary>
        private volatile string _hostAppName;
        private volatile SolrivelModelLocation _location = SolrivelModelLocation.NoDocument;
        private volatile string _theme = "light";
        /// <summary>
        /// Defaults to the links store's folder check and can be replaced through IsModelLinked.
        /// </summary>
        private volatile Func<RevitModelIdentity, bool> _isLinked = SolrivelModelLinkStore.IsLinked;

        public SolrivelHostNotices Notices { get; } = new SolrivelHostNotices();

        public SolrivelPaneHost(ILicenseStatus license, ISolrivelTelemetry telemetry, IRevitTools revit,
                             IEngineStore engines, IClock clock, ISolrivelShell shell)
        {
            License = license;
            Telemetry = telemetry;
            Revit = revit;
            Engines = engines;
            Clock = clock;
            _shell = shell;
        }

        public string Surface => "pane";
        public ILicenseStatus License { get; }
        public ISolrivelTelemetry Telemetry { get; }
        public IRevitTools Revit { get; }
        public IEngineStore Engines { get; }
        public IClock Clock { get; }

        public SolrivelModelLocation Location
        {
            get { return _location; }
            set
            {
                // Null becomes NoDocument. The model kind goes to Notices before the link hint is
                // recomputed.
                _location = value ?? SolrivelModelLocation.NoDocument;
                Notices.SetModel(_location.Kind);
                RefreshLinkHint();
            }
        }

        public string ModelFolder
        {
            get { return _location.PaneFolder; }
            // A folder set here carries no identity, so ModelKey and ModelPath read null and no
            // link hint is raised.
            set { Location = value == null ? SolrivelModelLocation.NoDocument : SolrivelModelLocation.Local(value); }
        }

        public string ModelKey =>
            string.IsNullOrEmpty(_location.Identity?.Id) ? null : _location.Identity.Id;

        public string ModelPath =>
            string.IsNullOrEmpty(_location.Identity?.Path) ? null : _location.Identity.Path;

        public string DocumentTitle
        {
            get
            {
                string title = _location.Title;
                // The header form swaps hyphens and spaces for non-breaking ones, while
                // DocumentFullTitle keeps the plain title.
                return string.IsNullOrEmpty(title) ? null : SolrivelModelNaming.ForHeader(title);
            }
        }

        public string DocumentFullTitle
        {
            get
            {
                string title = _location.Title;
                return string.IsNullOrEmpty(title) ? null : title;
            }
        }

        public string HostAppName
        {
            get { return _hostAppName; }
            set { _hostAppName = string.IsNullOrWhiteSpace(value) ? null : value; }
        }

        internal static string FormatHostAppName(string versionNumber)
        {
            string version = (versionNumber ?? "").Trim();
            if (version.Length == 0) return null;
            // Only digits and dots pass: "2024" gives "Revit 2024", while "2024 R1" or an empty
            // string gives null.
            foreach (char ch in version)
                if (!char.IsDigit(ch) && ch != '.') return null;
            return "Revit " + version;
        }

        public string Theme
        {
            get { return _theme; }
            // Anything other than exactly "dark", null included, reads as "light".
            set { _theme = value == "dark" ? "dark" : "light"; }
        }

        public bool DesktopAppRunning
        {
            get
            {
                try
                {
                    // Every poll of this property also refreshes the link hint.
                    RefreshLinkHint();
                    return _shell.DesktopAppRunning();
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public void OpenUrl(string url)
        {
            try { _shell.OpenUrl(url); }
            catch (Exception ex) { SolrivelHostLog.Write("open_url_refused", new[] { ex.GetType().Name }); }
        }

        public void CopyToClipboard(string text)
        {
            try { _shell.CopyToClipboard(text); }
            catch (Exception ex) { SolrivelHostLog.Write("clipboard_failed", new[] { ex.GetType().Name }); }
        }

        public Result<Unit> OpenEngineSetup() => OpenSetup(null);

        public Result<Unit> OpenEngineSetup(string reason) => OpenSetup(reason);

        public Result<Unit> OpenIssueReport()
        {
            try
            {
                // A shell without the issue capability, or one that throws, falls through to the
                // unavailable failure.
                if (_shell is ISolrivelIssueShell issueShell) return issueShell.OpenIssueReport();
            }
            catch (Exception ex)
            {
                SolrivelHostLog.Write("issue_failed", new[] { ex.GetType().Name });
            }
            return Result.Failure("solrivel.issue.unavailable", InfraL.T("solrivel.issue.unavailable"), null);
        }

        public Result<Unit> OpenTool(string openId)
        {
            try
            {
                // A shell with general tool opening handles every id. Otherwise only
                // "issue_report" has a fallback.
                if (_shell is ISolrivelToolOpenShell toolShell) return toolShell.OpenTool(openId);
                if (openId == "issue_report" && _shell is ISolrivelIssueShell issueShell)
                    return issueShell.OpenIssueReport();
            }
            catch (Exception ex)
            {
                SolrivelHostLog.Write("toolopen_failed", new[] { ex.GetType().Name });
            }
            return Result.Failure("solrivel.toolopen.unavailable", InfraL.T("solrivel.toolopen.unavailable"), null);
        }

        public Func<RevitModelIdentity, bool> IsModelLinked
        {
            get { return _isLinked; }
            set
            {
                _isLinked = value;
                // A null predicate makes ModelNeedsLink false, which clears the hint.
                RefreshLinkHint();
            }
        }

        public void RefreshLinkHint() => Notices.SetModelNotLinked(ModelNeedsLink());

        public Result<Unit> OpenLinkModel()
        {
            // The location is read once, so identity and folder come from the same snapshot.
            // Folder is null for non-local models.
            SolrivelModelLocation location = _location;
            RevitModelIdentity identity = location.Identity;
            if (identity == null)
                return Result.Failure(NoModelCode, I18nL.T(NoModelCode), null);

            Result<Unit> result;
            try
            {
                result = _shell is ISolrivelLinkShell linkShell
                    ? linkShell.OpenLinkModel(identity, location.Folder)
                    : Result.Failure(NoModelCode, I18nL.T(NoModelCode), null);
            }
            catch (Exception ex)
            {
                result = Result.Failure("failed", I18nL.T("solrivel.host.desktop_start_failed"), ex.GetType().Name);
            }
            // Only the desktop_missing error code sets the notice; success or any other failure
            // clears it.
            Notices.SetDesktopMissing(!result.Ok
                && string.Equals(result.ErrorCode, "solrivel.host.desktop_missing", StringComparison.Ordinal));
            return result;
        }

        private bool ModelNeedsLink()
        {
            RevitModelIdentity identity = _location.Identity;
            Func<RevitModelIdentity, bool> isLinked = _isLinked;
            // Copies the volatile fields first. With no identity, no predicate, or a predicate
            // that throws, no link is requested.
            if (identity == null || isLinked == null) return false;
            try { return !isLinked(identity); }
            catch (Exception) { return false; }
        }

        private Result<Unit> OpenSetup(string reason)
        {
            // && binds tighter than ||, so an explicit "link-model" reason, or no reason while the
            // model needs linking, goes to OpenLinkModel.
            if (reason == "link-model" || reason == null && ModelNeedsLink()) return OpenLinkModel();

            Result<Unit> result;
            try
            {
                // Only reasons SolrivelDesktopApp knows are passed on. An unknown reason, or a
                // shell without reason support, opens plain setup.
                ISolrivelReasonShell reasonShell = SolrivelDesktopApp.IsKnownReason(reason) ? _shell as ISolrivelReasonShell : null;
                result = reasonShell != null ? reasonShell.OpenEngineSetup(reason) : _shell.OpenEngineSetup();
            }
            catch (Exception ex)
            {
                result = Result.Failure("failed", I18nL.T("solrivel.host.desktop_start_failed"), ex.GetType().Name);
            }

            bool missing = !result.Ok
                && string.Equals(result.ErrorCode, "solrivel.host.desktop_missing", StringComparison.Ordinal);
            Notices.SetDesktopMissing(missing);
            if (missing) SolrivelHostLog.Write("desktop_missing", Array.Empty<string>());
            return result;
        }
    }
}
