using VitSchedules.Core.Infra;
using System;
using VitSchedules.Core.Ai.Frozen;
using VitSchedules.Core.Contracts;
using VitSchedules.Core.Ai.Pane;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The live <see cref="IPaneHost"/> the pane receives. State fields are
    /// plain volatile values, set by the active-model tracker and read by
    /// the pane.
    /// </summary>
    internal sealed class SolrivelPaneHost
        : IPaneHost, IEngineSetupReasonHost, IDocumentTitleHost, IHostAppNameHost, IIssueReportHost, IToolOpenHost, IPaneModelIdentity
    {
        private readonly ISolrivelShell _shell;
        private volatile string _hostAppName;
        public const string NoModelCode = "solrivel.link.no_model";
        // Whole-state snapshot: Folder/Title/Kind travel together, so one read covers them all.
        private volatile SolrivelModelLocation _location = SolrivelModelLocation.NoDocument;

        public SolrivelHostNotices Notices { get; } = new SolrivelHostNotices();

        private volatile string _theme = "light";
        // Injectable so tests decide the "not linked" fact
        // deterministically instead of probing the user's real AppData.
        private volatile Func<RevitModelIdentity, bool> _isLinked = SolrivelModelLinkStore.IsLinked;

        public SolrivelPaneHost(
            ILicenseStatus license,
            ISolrivelTelemetry telemetry,
            IRevitTools revit,
            IEngineStore engines,
            IClock clock,
            ISolrivelShell shell)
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
            get => _location;
            set
            {
                // Setting null stores NoDocument, so readers never see a null location.
                _location = value ?? SolrivelModelLocation.NoDocument;
                // Notices and the link hint are updated on every set, even when the value is
                // unchanged.
                Notices.SetModel(_location.Kind);
                RefreshLinkHint();
            }
        }

        public string ModelFolder
        {
            get => _location.PaneFolder;
            // A folder string builds a local location with no identity, so the link hint reads as
            // linked afterwards.
            set => Location = value == null ? SolrivelModelLocation.NoDocument : SolrivelModelLocation.Local(value);
        }

        public string ModelKey => string.IsNullOrEmpty(_location.Identity?.Id) ? null : _location.Identity.Id;
        public string ModelPath => string.IsNullOrEmpty(_location.Identity?.Path) ? null : _location.Identity.Path;

        // Header form of the document title: '-' -> non-breaking hyphen,
        // ' ' -> non-breaking space; null when there is no title.
        public string DocumentTitle {
            get {
                var raw = _location.Title;
                return string.IsNullOrEmpty(raw) ? null : SolrivelModelNaming.ForHeader(raw);
            }
        }

        // The title as classified, without the header rewriting; null when there is no title.
        public string DocumentFullTitle
        {
            get
            {
                var raw = _location.Title;
                return string.IsNullOrEmpty(raw) ? null : raw;
            }
        }

        /// <summary>
        /// Host application label for the pane footer. Blank stays null so the
        /// footer shows nothing instead of an empty label.
        /// </summary>
        public string HostAppName
        {
            get => _hostAppName;
            // Whitespace counts as blank.
            set => _hostAppName = string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// Bare version digits ('2026', '2026.5') → 'Revit 2026' / 'Revit
        /// 2026.5'; null for anything else (empty, or any character other
        /// than digits and dots).
        /// </summary>
        internal static string FormatHostAppName(string versionNumber)
        {
            var v = (versionNumber ?? "").Trim();
            if (v.Length == 0) return null;
            // "2026.5" passes, and so does "..", since dots alone are allowed.
            foreach (var c in v) if (!char.IsDigit(c) && c != '.') return null;
            return "Revit " + v;
        }

        public string Theme
        {
            get => _theme;
            // Any value other than exactly "dark", including "Dark" or null, becomes light.
            set => _theme = value == "dark" ? "dark" : "light";
        }

        /// <summary>The Launch button's hint bit: is the desktop app currently running?
        /// Also refreshes the link hint. Fail-closed false.</summary>
        public bool DesktopAppRunning
        {
            get
            {
                try
                {
                    // The link hint is refreshed here as a side effect of each poll, before the
                    // shell is asked.
                    RefreshLinkHint();
                    return _shell.DesktopAppRunning();
                }
                catch (Exception) { return false; }
            }
        }

        public void OpenUrl(string url)
        {
            try { _shell.OpenUrl(url); }
            catch (Exception ex) { SolrivelHostLog.Write("open_url_refused", ex.GetType().Name); }
        }

        public void CopyToClipboard(string text)
        {
            try { _shell.CopyToClipboard(text); }
            catch (Exception ex) { SolrivelHostLog.Write("clipboard_failed", ex.GetType().Name); }
        }

        public Result<Unit> OpenEngineSetup() => OpenSetup(null);

        /// <summary>
        /// Reason-carrying open. "link-model" opens the link confirm; a reason
        /// the desktop app knows goes to a shell that accepts reasons; anything
        /// else opens the setup screen.
        /// </summary>
        public Result<Unit> OpenEngineSetup(string reason) => OpenSetup(reason);

        /// <summary>
        /// The Report an issue action. A shell without the capability degrades
        /// to a Failure.
        /// </summary>
        public Result<Unit> OpenIssueReport()
        {
            try
            {
                // A throwing issue shell is logged and degrades to the same unavailable failure.
                if (_shell is ISolrivelIssueShell issueShell) return issueShell.OpenIssueReport();
            }
            catch (Exception ex) { SolrivelHostLog.Write("issue_failed", ex.GetType().Name); }
            return Result.Failure("solrivel.issue.unavailable", L.T("solrivel.issue.unavailable"));
        }

        /// <summary>
        /// Opens a tool by id through the shell. "issue_report" falls back to the
        /// issue report; no capability ⇒ <see cref="Result.Failure"/>.
        /// </summary>
        public Result<Unit> OpenTool(string openId)
        {
            try
            {
                // A shell with tool-open support handles every id, so the issue-report fallback
                // applies only to shells without it.
                if (_shell is ISolrivelToolOpenShell toolOpen) return toolOpen.OpenTool(openId);
                if (openId == "issue_report" && _shell is ISolrivelIssueShell issueShell) return issueShell.OpenIssueReport();
            }
            catch (Exception ex) { SolrivelHostLog.Write("toolopen_failed", ex.GetType().Name); }
            return Result.Failure("solrivel.toolopen.unavailable", L.T("solrivel.toolopen.unavailable"));
        }

        public Func<RevitModelIdentity, bool> IsModelLinked
        {
            get => _isLinked;
            set
            {
                // Setting null disables the check; ModelNeedsLink then reads every model as
                // linked.
                _isLinked = value;
                RefreshLinkHint();
            }
        }

        /// <summary>
        /// Recompute the LINKED/UNLINKED hint from the current location and the
        /// link check. No model identity, no check, or a throwing check all read
        /// as linked.
        /// </summary>
        public void RefreshLinkHint() => Notices.SetModelNotLinked(ModelNeedsLink());

        /// <summary>
        /// Hand the live model identity and its folder to the shell's link flow.
        /// Without a model identity, or with a shell that lacks the capability,
        /// the result is the no-model failure.
        /// </summary>
        public Result<Unit> OpenLinkModel()
        {
            // The location is read once so identity and folder come from the same snapshot.
            var location = _location;
            var control = location.Identity;
            if (control == null)
                return Result.Failure(NoModelCode, Garvavel.Core.I18n.L.T(NoModelCode));
            Result<Unit> result;
            try
            {
                // Location.Folder is null for cloud and unsaved models, so the shell may receive a
                // null folder.
                result = _shell is ISolrivelLinkShell linkShell
                    ? linkShell.OpenLinkModel(control, location.Folder)
                    : Result.Failure(NoModelCode, Garvavel.Core.I18n.L.T(NoModelCode));
            }
            catch (Exception ex)
            {
                // A handler failure must never escape into Revit's UI thread.
                result = Result.Failure("failed", Garvavel.Core.I18n.L.T("solrivel.host.desktop_start_failed"), ex.GetType().Name);
            }
            // The banner is cleared on success and on any other failure code.
            Notices.SetDesktopMissing(!result.Ok && string.Equals(result.ErrorCode, "solrivel.host.desktop_missing", StringComparison.Ordinal));
            return result;
        }

        // Fail-closed: no model identity, no link check, or a throwing check
        // all read as linked — no hint.
        private bool ModelNeedsLink()
        {
            var location = _location;
            var hasModel = location.Identity != null;
            var sink = _isLinked;    // one snapshot read
            // Without identity or a check there is no hint and no redirect to the link flow.
            if (!hasModel || sink == null) return false;
            try { return !sink(location.Identity); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Shared tail of both setup openers: "link-model", or no reason on a
        /// model that needs linking, goes to the link confirm; otherwise the
        /// shell opens the setup (with the reason when it is a known one and
        /// the shell accepts reasons). A desktop-missing failure arms the banner.
        /// </summary>
        private Result<Unit> OpenSetup(string reason)
        {
            // An explicit reason other than "link-model" goes to setup even when the model needs
            // linking.
            if (reason == "link-model" || (reason == null && ModelNeedsLink()))
                return OpenLinkModel();
            Result<Unit> result;
            try
            {
                // An unknown reason, or a shell that cannot accept reasons, falls back to the
                // plain setup open.
                result = SolrivelDesktopApp.IsKnownReason(reason)
                    && _shell is ISolrivelReasonShell reasonShell
                    ? reasonShell.OpenEngineSetup(reason) : _shell.OpenEngineSetup();
            }
            catch (Exception ex)
            {
                // A handler failure must never escape into Revit's UI thread.
                result = Result.Failure("failed", Garvavel.Core.I18n.L.T("solrivel.host.desktop_start_failed"), ex.GetType().Name);
            }
            var missing = !result.Ok && string.Equals(result.ErrorCode, "solrivel.host.desktop_missing", StringComparison.Ordinal);
            Notices.SetDesktopMissing(missing);
            if (missing) SolrivelHostLog.Write("desktop_missing");
            return result;
        }
    }
}
