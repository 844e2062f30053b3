using System;
using Autodesk.Revit.UI;

namespace Garvavel.Revit2024.Solrivel
{
    // Owns the Solrivel panel's wiring: the API queue and external event, the
    // content check, the pane host and view, the ribbon badge, and (once
    // SubscribeEvents runs) the document/view/idling event hooks.
    internal sealed class SolrivelHostRuntime : IDisposable
    {
        /// <summary>
        /// Kept for SubscribeEvents, which builds the event hooks and snapshot hook against the
        /// same controlled application.
        /// </summary>
        private readonly UIControlledApplication _app;

        public SolrivelApiQueue Queue { get; }
        public SolrivelApiEvent ApiEvent { get; }
        public SolrivelRevitOps Ops { get; }
        public SolrivelPaneHost Host { get; }
        public SolrivelPaneView View { get; }       // the dockable pane's view (content + WebView2)
        public SolrivelRibbonBadge Badge { get; }  // Solrivel ribbon badge + tab colour
        public SolrivelRevitEvents Events { get; private set; } // set after SubscribeEvents()

        // The dockable pane's registration flag.
        public bool PaneRegistered { get; private set; }

        // Snapshot hook subscribed alongside the events (see SolrivelSnapshotHook).
        public SolrivelSnapshotHook Snapshot { get; private set; }

        // The engine settings/key file watch (see SolrivelEngineConfigWatch).
        public SolrivelEngineConfigWatch EngineWatch { get; private set; }

        private SolrivelHostRuntime(UIControlledApplication app, string addinDir)
        {
            _app = app;
            // Captures the dispatcher of the thread running the constructor, so construction must
            // run on the UI thread for the later UI marshalling to reach it.
            SolrivelUiThread.Init(System.Windows.Threading.Dispatcher.CurrentDispatcher);
            Queue = new SolrivelApiQueue();
            ApiEvent = new SolrivelApiEvent(Queue);
            // The external event is created before Attach, so the queue is never bound to an event
            // that does not exist yet.
            ApiEvent.Create();
            Queue.Attach(ApiEvent);
            var license = new SolrivelLicenseAdapter(
                () => Garvavel.Core.Licensing.SolrivelLicenseReader.Instance,
                TimeSpan.FromSeconds(2),
                Garvavel.Core.Licensing.SolrivelLicenseRefresher.Default.EnsureFresh);
            // The host-engine prober needs the add-in folder.
            var content = new SolrivelContentCheck(
                SolrivelContentCheck.HostEngineProber(addinDir, null));
            // Ops shares the content check with the verdict-cache attachments below, so the pane,
            // fix selection and bridge status all read one cache.
            Ops = new SolrivelRevitOps(ApiEvent, content);
            // Couple runtime surfaces onto the SAME verdict cache as the pane.
            Garvavel.Revit2024.Dwg.DefaultFixSelection.Attach(content.Cached);
            // Bridge link status reads the SAME verdict cache.
            Garvavel.Revit2024.Mcp.BridgeLinkStatus.AttachVerdicts(content.Cached);
            // Scratch cleanup runs on a worker so startup does not wait on file I/O; any failure
            // stays on that task and never reaches the constructor.
            System.Threading.Tasks.Task.Run(() => SolrivelContentCheck.CleanStaleScratchAtStartup());
            // The add-ins root is the add-in folder's parent.
            string addinsRoot = SafeParent(addinDir);
            // A null add-ins root is passed as an empty string, so the engine-deployed check never
            // receives null.
            var tools = new SolrivelRevitTools(Queue, Ops, lines => SolrivelLogTail.Tail(Garvavel.Core.State.GarvavelLog.LogPath, lines),
                () => Garvavel.Core.Licensing.TrialCost.EngineDeployed(addinsRoot ?? ""),
                // Capability gate for the Solrivel-operated Office channel: the
                // Professional tier.
                () => license.Read("dwg_editor")
                    .Kind == VitSchedules.Core.Ai.Frozen.LicenseStateKind.Professional);
            Host = new SolrivelPaneHost(license,
                new SolrivelTelemetryAdapter(() => Garvavel.Core.Telemetry.SolrivelTelemetry.Instance), tools,
                CreateEngineStore(addinDir), new VitSchedules.Core.Ai.Frozen.SystemClock(),
                new SolrivelWpfShell(addinDir,
                    new SolrivelIssueShell(Queue, OpenIssueReportOnApiThread),
                    new SolrivelToolOpenShell(Queue, OpenToolOnApiThread)));
            // Set the theme BEFORE the View reads it for its initial bootstrap.
            Host.Theme = CurrentTheme();
            // Branded host name: the display label only. A failure is logged and
            // the default label stays.
            try
            {
                // This runs after Theme is set and before View is built, so a version-format
                // failure leaves the default name and still lets the view bootstrap.
                Host.HostAppName = SolrivelPaneHost.FormatHostAppName(app.ControlledApplication.VersionNumber);
            }
            catch (Exception ex)
            {
                SolrivelHostLog.Write("start_failed", ex.GetType().Name);
            }
            // The view receives Host.Theme, which was set above, so its first render matches the
            // current theme.
            View = new SolrivelPaneView(addinDir,
                post => new SolrivelControllerBackend(Host, post),
                Host.Theme);
            // The host posts notices; the panel renders them as in-pane cards.
            View.AttachNotices(Host.Notices);
            // Any IntPtr.Zero owner passed from the pane is resolved in RunConnect.
            View.ConnectAction = owner => RunConnect(owner);
            Badge = new SolrivelRibbonBadge(app, addinDir);
            // Engine settings hot-swap (see SolrivelEngineConfigWatch): a change is
            // observed here and the host state re-pushed - no restart. 500 ms
            // debounce; a failed start leaves no watch.
            EngineWatch = StartEngineWatch(() => SafeHostChanged(-1));
        }

        /// <summary>
        /// Runs on the API thread through the queue; with no current application it does nothing.
        /// </summary>
        private void OpenIssueReportOnApiThread()
        {
            var uiApp = ApiEvent.Current;
            if (uiApp == null) return;
            Commands.ReportIssueCommand.Run(uiApp.Application, null, false);
        }

        /// <summary>
        /// Unknown ids fall through the switch and are ignored.
        /// </summary>
        private void OpenToolOnApiThread(string openId)
        {
            var uiApp = ApiEvent.Current;
            if (uiApp == null) return;
            switch (openId)
            {
                case "dwg_editor":
                    Commands.FixGibberishCommand.RunFromPane(uiApp);
                    return;
                case "office":
                    Commands.EcosystemToolLauncher.RunFromPanel(
                        uiApp.MainWindowHandle,
                        "office",
                        "https://tools.example/forum",
                        null);
                    return;
                case "issue_report":
                    Commands.ReportIssueCommand.Run(uiApp.Application, null, false);
                    return;
            }
        }

        /// <summary>
        /// Returns null when the watch throws or Start reports false; the failed watch is disposed
        /// so no file handles are left open.
        /// </summary>
        private static SolrivelEngineConfigWatch? StartEngineWatch(Action changed)
        {
            try
            {
                var watch = new SolrivelEngineConfigWatch(
                    VitSchedules.Core.Ai.Frozen.StoragePaths.EngineFile,
                    VitSchedules.Core.Ai.Frozen.StoragePaths.EngineKeyFile,
                    changed,
                    SolrivelEngineConfigWatch.DefaultDebounceMs);
                if (watch.Start()) return watch;
                watch.Dispose();
            }
            catch (Exception ex)
            {
                SolrivelHostLog.Write("engine_watch", "create_failed", ex.GetType().Name);
            }
            return null;
        }

        public static SolrivelHostRuntime Create(UIControlledApplication app)
        {
            // An assembly without a directory gives an empty folder rather than null.
            string addinDir = System.IO.Path.GetDirectoryName(typeof(SolrivelHostRuntime).Assembly.Location) ?? "";
            return new SolrivelHostRuntime(app, addinDir);
        }

        private static VitSchedules.Core.Ai.Frozen.IEngineStore CreateEngineStore(string addinDir)
        {
            // The broker is registered before the store is built, since the store is created with
            // the same add-in folder wiring.
            SolrivelEngineWiring.RegisterBroker(addinDir, null, null);
            return new VitSchedules.Core.Ai.Providers.EngineStore(
                new VitSchedules.Core.Ai.Providers.HttpClientTransport(null));
        }

        /// <summary>
        /// Returns null rather than throwing on a malformed folder, for example when the folder is
        /// empty.
        /// </summary>
        private static string? SafeParent(string dir)
        {
            try { return System.IO.Path.GetDirectoryName(dir); }
            catch (Exception) { return null; }
        }

        public static string CurrentTheme()
        {
            // Any theme read failure falls back to "light".
            try { return UIThemeManager.CurrentTheme == UITheme.Dark ? "dark" : "light"; }
            catch (Exception) { return "light"; }
        }

        // Event hooks are subscribed separately from construction, once the
        // host application is initialized.
        public void SubscribeEvents()
        {
            Events = new SolrivelRevitEvents(_app, this);
            Events.Subscribe();
            Snapshot = new SolrivelSnapshotHook(_app, Ops);
            Snapshot.Subscribe();
        }

        /// <summary>
        /// Stores the registration result so later code can tell whether the pane exists.
        /// </summary>
        public bool RegisterPane() => PaneRegistered = SolrivelDockablePane.Register(_app, View);

        /// <summary>
        /// Minus one means "no link count known"; callers pass a real count only after a scan.
        /// </summary>
        public void SafeHostChanged(int linkFindings)
        {
            View.Web.HostChanged(linkFindings);
        }

        /// <summary>
        /// The pane's Connect card: the given owner window, else the window
        /// owning the Revit process - then the connected-confirmation flow.
        /// </summary>
        private static void RunConnect(IntPtr owner)
        {
            // A zero owner falls back to Revit's main window; if that lookup throws, the zero
            // handle remains and the dialog opens without a parent.
            var ownerWindow = owner;
            if (ownerWindow == IntPtr.Zero)
            {
                try { ownerWindow = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; }
                catch (Exception) { /* parentless fallback */ }
            }
            Commands.EcosystemToolLauncher.RunFromPanel(
                ownerWindow,
                "solrivel",
                "https://tools.example/solrivel",
                flow => Commands.SolrivelConnectFlow.Show(flow));
        }

        public void ShowPane(UIApplication app)
        {
            // Location is refreshed before showing, so the pane never opens with a stale model.
            try { Host.Location = SolrivelRevitOps.LocationOf(app.ActiveUIDocument?.Document); }
            catch (Exception) { /* classify fails soft: the pane shows the no-document card */ }
            SolrivelDockablePane.Show(app);
        }

        public void Dispose()
        {
            // Events are unhooked first so no handler fires into the view or API event while those
            // are torn down.
            try { Events?.Dispose(); } catch (Exception) { }
            try { Snapshot?.Dispose(); } catch (Exception) { }
            try { EngineWatch?.Dispose(); } catch (Exception) { }
            try { View.Web.Dispose(); } catch (Exception) { }
            try { ApiEvent.Dispose(); } catch (Exception) { }
        }
    }
}
