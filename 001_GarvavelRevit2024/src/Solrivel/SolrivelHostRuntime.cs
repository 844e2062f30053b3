/*
 * Assembles and owns the objects behind the Solrivel dockable pane: a request queue tied to an API
 * event, license and content checks, the tool set, the pane host and view, the ribbon badge and an
 * engine config watcher. Create runs all of this wiring at once, while RegisterPane and
 * SubscribeEvents are separate later calls. SubscribeEvents hands this runtime to
 * SolrivelRevitEvents, which then reads Host, View, Badge, Ops and Queue from it. Host.Theme and
 * Host.Location are set here and set again by those event handlers.
 */
using System;
using Autodesk.Revit.UI;
using VitSchedules.Core.Ai.Frozen;
using VitSchedules.Core.Ai.Providers;
using Garvavel.Core.Solrivel;
using Garvavel.Revit2024.Commands;
using Garvavel.Core.Licensing;
using Garvavel.Core.State;
using Garvavel.Core.Telemetry;
using Garvavel.Revit2024.Dwg;
using Garvavel.Revit2024.Mcp;

namespace Garvavel.Revit2024.Solrivel
{
    internal sealed class SolrivelHostRuntime : IDisposable
    {
        private readonly UIControlledApplication _app;

        public SolrivelApiQueue Queue { get; }
        public SolrivelApiEvent ApiEvent { get; }
        public SolrivelRevitOps Ops { get; }
        public SolrivelPaneHost Host { get; }
        public SolrivelPaneView View { get; }
        public SolrivelRibbonBadge Badge { get; }
        public SolrivelRevitEvents Events { get; private set; }
        public SolrivelSnapshotHook Snapshot { get; private set; }
        public SolrivelEngineConfigWatch EngineWatch { get; private set; }
        public Boolean PaneRegistered { get; private set; }

        private SolrivelHostRuntime(UIControlledApplication app, String addinDir)
        {
            _app = app;

            // Captures the dispatcher of whichever thread runs this constructor.
            // Dispatcher.CurrentDispatcher makes a new dispatcher for a thread that has none, so
            // calling Create from another thread would capture that thread's dispatcher instead.
            SolrivelUiThread.Init(System.Windows.Threading.Dispatcher.CurrentDispatcher);

            // The queue and the event reference each other. The queue is built first, the event
            // wraps it and is created, and only then is the event attached back to the queue.
            Queue = new SolrivelApiQueue(null);
            ApiEvent = new SolrivelApiEvent(Queue);
            ApiEvent.Create();
            Queue.Attach(ApiEvent);

            var license = new SolrivelLicenseAdapter(() => SolrivelLicenseReader.Instance, TimeSpan.FromSeconds(2),
                SolrivelLicenseRefresher.Default.EnsureFresh);
            // The limit is 64 × 1024 × 1024 = 67,108,864 bytes, and the L suffix keeps the product
            // a long.
            var content = new SolrivelContentCheck(SolrivelContentCheck.HostEngineProber(addinDir), null,
                trustLimitBytes: 64L * 1024 * 1024);
            Ops = new SolrivelRevitOps(ApiEvent, content);
            // Both statics get the same Cached function, so they read one shared verdict cache.
            DefaultFixSelection.Attach(content.Cached);
            BridgeLinkStatus.AttachVerdicts(content.Cached);
            // Fire-and-forget on the thread pool: startup does not wait for it, and nothing here
            // observes a failure.
            _ = System.Threading.Tasks.Task.Run(() => SolrivelContentCheck.CleanStaleScratchAtStartup());

            var addinsRoot = SafeParent(addinDir);
            // These lambdas run on each call, so the log tail, engine check and license state are
            // read at the moment they are asked for. If the parent lookup threw, addinsRoot is
            // null and an empty string is passed instead.
            var tools = new SolrivelRevitTools(Queue, Ops,
                logTail: lines => SolrivelLogTail.Tail(GarvavelLog.LogPath, lines),
                engineDeployed: () => TrialCost.EngineDeployed(addinsRoot ?? ""),
                dwgBundlePresent: () => license.Read("dwg_editor").Kind == LicenseStateKind.Trial);
            Host = new SolrivelPaneHost(license, new SolrivelTelemetryAdapter(() => SolrivelTelemetry.Instance), tools, CreateEngineStore(addinDir),
                new SystemClock(), new SolrivelWpfShell(addinDir, new SolrivelIssueShell(Queue, OpenIssueReportOnApiThread),
                    new SolrivelToolOpenShell(Queue, OpenToolOnApiThread)));
            Host.Theme = CurrentTheme();
            try
            {
                Host.HostAppName = SolrivelPaneHost.FormatHostAppName(app.ControlledApplication.VersionNumber);
            }
            catch (Exception error)
            {
                SolrivelHostLog.Write("start_failed", error.GetType().Name);
            }

            // The view gets a factory that builds a backend over Host for each post callback it
            // supplies.
            View = new SolrivelPaneView(addinDir, post => new SolrivelControllerBackend(Host, post), Host.Theme);
            View.AttachNotices(Host.Notices);
            // Connect → the same browser sign-in as the shelf CONNECT button (EcosystemToolLauncher.RunFromPanel `solrivel`).
            View.ConnectAction = owner => RunConnect(owner);

            Badge = new SolrivelRibbonBadge(app, addinDir);

            // Subscribe to the Engine config file and re-render the boot the instant it changes.
            EngineWatch = StartEngineWatch(() => SafeHostChanged(-1));
        }

        /// <summary>
        /// Does nothing when the API event has no current UIApplication.
        /// </summary>
        private void OpenIssueReportOnApiThread()
        {
            var uiApp = ApiEvent.Current;
            if (uiApp == null)
                return;
            ReportIssueCommand.Run(uiApp.Application, data: null, record: false);
        }

        private void OpenToolOnApiThread(String openId)
        {
            var uiApp = ApiEvent.Current;
            if (uiApp == null)
                return;
            switch (openId)
            {
                case "dwg_editor":
                    FixGibberishCommand.RunFromPane(uiApp);
                    break;
                case "office":
                    EcosystemToolLauncher.RunFromPanel(uiApp.MainWindowHandle, "office",
                        "https://tools.example/forum");
                    break;
                case "issue_report":
                    ReportIssueCommand.Run(uiApp.Application, data: null, record: false);
                    break;
            }
        }

        /// <summary>
        /// Returns a running watcher only when Start succeeds. A false Start disposes the watcher,
        /// and an exception is logged; both cases return null.
        /// </summary>
        private static SolrivelEngineConfigWatch StartEngineWatch(Action changed)
        {
            try
            {
                var watch = new SolrivelEngineConfigWatch(StoragePaths.EngineFile, StoragePaths.EngineKeyFile, changed, 500);
                if (watch.Start())
                    return watch;
                watch.Dispose();
            }
            catch (Exception error)
            {
                SolrivelHostLog.Write("engine_watch", "create_failed", error.GetType().Name);
            }
            return null;
        }

        public static SolrivelHostRuntime Create(UIControlledApplication app)
        {
            var addinDir = System.IO.Path.GetDirectoryName(typeof(SolrivelHostRuntime).Assembly.Location) ?? "";
            return new SolrivelHostRuntime(app, addinDir);
        }

        private static IEngineStore CreateEngineStore(String addinDir)
        {
            SolrivelEngineWiring.RegisterBroker(addinDir);
            return new EngineStore(new HttpClientTransport());
        }

        private static String? SafeParent(String dir)
        {
            try { return System.IO.Path.GetDirectoryName(dir); }
            catch (Exception) { return null; }
        }

        public static String CurrentTheme()
        {
            try
            {
                // Only the Dark theme yields dark; any other theme, or a failed read, yields
                // light.
                return UIThemeManager.CurrentTheme == UITheme.Dark ? "dark" : "light";
            }
            catch (Exception)
            {
                return "light";
            }
        }

        public Boolean RegisterPane()
        {
            PaneRegistered = SolrivelDockablePane.Register(_app, View);
            return PaneRegistered;
        }

        public void SubscribeEvents()
        {
            // Needs the objects built in the constructor: the event handlers read this runtime's
            // members, and the snapshot hook uses Ops.
            Events = new SolrivelRevitEvents(_app, this);
            Events.Subscribe();
            Snapshot = new SolrivelSnapshotHook(_app, Ops);
            Snapshot.Subscribe();
        }

        public void SafeHostChanged(Int32 linkFindings)
        {
            // Callers pass -1 for a plain refresh or the scan's badge count. Exceptions from the
            // web view are not caught here.
            View.Web.HostChanged(linkFindings);
        }

        private static void RunConnect(IntPtr owner)
        {
            // A zero owner falls back to the process main window; if that lookup throws, the
            // handle stays zero.
            var handle = owner;
            if (handle == IntPtr.Zero)
            {
                try { handle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; }
                catch (Exception) { }
            }
            EcosystemToolLauncher.RunFromPanel(handle, "solrivel",
                "https://tools.example/solrivel", SolrivelConnectFlow.Show);
        }

        public void ShowPane(UIApplication app)
        {
            try
            {
                Host.Location = SolrivelRevitOps.LocationOf(app.ActiveUIDocument?.Document);
            }
            catch (Exception)
            {
            }
            SolrivelDockablePane.Show(app);
        }

        public void Dispose()
        {
            // Each step catches its own exceptions so one failure does not skip the rest. Event
            // handlers are detached before the web view and API event they use are disposed.
            try { Events?.Dispose(); } catch (Exception) { }
            try { Snapshot?.Dispose(); } catch (Exception) { }
            try { EngineWatch?.Dispose(); } catch (Exception) { }
            try { View.Web.Dispose(); } catch (Exception) { }
            try { ApiEvent.Dispose(); } catch (Exception) { }
        }
    }
}
