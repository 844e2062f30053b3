using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using VitSchedules.Core.Ai.Frozen;

namespace Garvavel.Revit2024.Solrivel;

// Owns the WebView2 control inside the shared SOLRIVEL dock pane, loads the
// packaged WEB_DIR through a virtual host and wires the backend. The loader is
// deterministic: native loader folder, known user-data folder, named host,
// WebMessage round trip and meaningful failure states — never an infinite
// loading screen and never ten stacked environments.
internal sealed class SolrivelWebHost : IDisposable
{
    internal const string SolrivelHostName = "solrivel.panel.local";

    private static readonly object EnvGate = new();
    private static readonly Dictionary<string, Task<CoreWebView2Environment>> Envs =
        new(StringComparer.OrdinalIgnoreCase);
    private static int _versionLogged;

    private readonly Border _container;
    private readonly string _addinDir;
    private readonly Func<Action<string>, ISolrivelBackend> _backendFactory;
    private SolrivelPalette _palette;

    // WebView2 is an airspace-bound HwndHost. Once its core is dead the control
    // is recreated and a fresh core adopted instead of reusing the old one.
    private Microsoft.Web.WebView2.Wpf.WebView2? _web;
    private CoreWebView2? _wired;
    private ISolrivelBackend? _backend;
    private bool _starting;
    private bool _disposed;
    private bool _coreDead;

    // A controller/contract failure is one outage: one diagnostic, one failure
    // state, no retry loop. Cleared by RetryAsync.
    private bool _controllerFailed;

    // One hostchanged_failed diagnostic per exception type for this Revit
    // session, so a persistent failure does not write once per change forever.
    private readonly HashSet<string> _hostChangedLogged = new(StringComparer.Ordinal);

    // Runtime discovery is injectable so the no-runtime path can be exercised.
    // Production discovery is static and never creates an environment.
    internal Func<string?> RuntimeProbe { get; set; } =
        () => CoreWebView2Environment.GetAvailableBrowserVersionString();

    public SolrivelWebHost(Border container, string addinDir, Func<Action<string>, ISolrivelBackend> backendFactory, SolrivelPalette palette)
    {
        _container = container;
        _addinDir = addinDir;
        _backendFactory = backendFactory;
        _palette = palette;
    }

    public string? WebDirOverride { get; set; }

    // Diagnostic tap: sees every outbound frame, even one the pane transport
    // drops before delivery.
    public Action<string>? OutboundTap { get; set; }

    public SolrivelFallback Fallback { get; private set; } = SolrivelFallback.None;

    public event Action<SolrivelFallback>? FallbackChanged;

    public int BackendsCreated { get; private set; }

    public bool CoreReady => _web?.CoreWebView2 is not null && !_coreDead;

    public string UserDataFolder { get; private set; } = "";

    public string WebviewAssemblyVersion { get; private set; } = "";

    public string BrowserVersion { get; private set; } = "";

    /// <summary>
    /// Re-entry while a start is in flight, or after disposal, is ignored; any exception from the
    /// loader becomes the StartFailed state rather than escaping to the caller.
    /// </summary>
    public async Task StartAsync()
    {
        if (_starting || _disposed) return;
        _starting = true;
        try
        {
            await StartCoreAsync();
        }
        catch (Exception error)
        {
            SolrivelHostLog.Write("start_failed", error.GetType().Name);
            SetFallback(SolrivelFallback.StartFailed);
        }
        finally
        {
            // Cleared in finally so a failed start never blocks a later EnsureStarted or
            // RetryAsync.
            _starting = false;
        }
    }

    // Opening the pane starts the loader again only while no failure state is
    // shown and the core is missing or dead.
    public void EnsureStarted()
    {
        if (_disposed || _starting || Fallback != SolrivelFallback.None) return;
        if (_web?.CoreWebView2 is null || _coreDead) StartAsyncFireAndForget();
    }

    /// <summary>
    /// async void so the pane-open path never awaits; the catch keeps a fault out of the UI
    /// thread's unhandled-exception path.
    /// </summary>
    private async void StartAsyncFireAndForget()
    {
        try
        {
            await StartAsync();
        }
        catch (Exception error)
        {
            SolrivelHostLog.Write("start_failed", error.GetType().Name);
        }
    }

    // Explicit retry clears the one-outage latch first.
    public async Task RetryAsync()
    {
        // Cleared before starting, otherwise Dispatch would swallow the next backend fault without
        // showing a failure state.
        _controllerFailed = false;
        await StartAsync();
    }

    private async Task StartCoreAsync()
    {
        // Each attempt begins from no failure state; the checks below set a fresh one if they
        // fail.
        SetFallback(SolrivelFallback.None);
        string webDir = WebDirOverride ?? Path.Combine(_addinDir, "Solrivel", "Web");

        // Files before runtime: a missing page is the more useful diagnosis.
        SolrivelPanelFilesResult files = SolrivelPanelFiles.Check(webDir);
        if (!files.Ok)
        {
            SolrivelHostLog.Write("files_missing");
            SetFallback(SolrivelFallback.FilesMissing);
            return;
        }

        if (files.Warnings.Count > 0) SolrivelHostLog.Write("files_warning", files.Warnings.ToArray());

        // A live core is kept; only the backend is rebuilt and the page reloaded below.
        if (_web?.CoreWebView2 is null || _coreDead)
        {
            // Load the native loader from this add-in, before the environment.
            try
            {
                CoreWebView2Environment.SetLoaderDllFolderPath(_addinDir);
            }
            catch (Exception)
            {
                // The explicit folder is a preference, not a requirement.
            }

            string? runtime;
            try
            {
                runtime = RuntimeProbe();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                SolrivelHostLog.Write("runtime_missing");
                SetFallback(SolrivelFallback.RuntimeMissing);
                return;
            }

            // An empty or null version string is treated the same as the not-found exception.
            if (string.IsNullOrEmpty(runtime))
            {
                SolrivelHostLog.Write("runtime_missing");
                SetFallback(SolrivelFallback.RuntimeMissing);
                return;
            }

            BrowserVersion = runtime;
            // The same folder on every start, so GetEnvironmentAsync returns the shared
            // environment instead of creating another.
            string udf = Path.Combine(StoragePaths.LocalRoot, "webview");
            Directory.CreateDirectory(udf);
            UserDataFolder = udf;

            CoreWebView2Environment env = await GetEnvironmentAsync(udf);

            // A dead host is recreated whole, not patched.
            RecreateControl();
            // Set before the core exists so the pane shows the theme colour, not white, while
            // loading.
            _web!.DefaultBackgroundColor = _palette.PaperDrawing;
            await _web!.EnsureCoreWebView2Async(env);
            // Cleared only after the new core is up; a throw above leaves the core marked dead for
            // the next start.
            _coreDead = false;

            Wire(_web.CoreWebView2);
            LogVersionOnce();
        }

        // A backend built against a disposed core must be replaced, or the
        // panel keeps talking to a dead connection.
        DisposeBackend();
        try
        {
            _backend = _backendFactory(Post);
            BackendsCreated++;
        }
        catch (Exception error)
        {
            SolrivelHostLog.Write("controller_failed", error.GetType().Name);
            SetFallback(SolrivelFallback.ControllerFailed);
            return;
        }

        var address = new UriBuilder(Uri.UriSchemeHttps, SolrivelHostName) { Path = "/index.html" };
        _web!.CoreWebView2.Navigate(address.Uri.AbsoluteUri);
    }

    // One environment per distinct user-data folder: concurrent callers share
    // the in-flight task, so a panel reload cannot create a second environment.
    private static Task<CoreWebView2Environment> GetEnvironmentAsync(string udf)
    {
        lock (EnvGate)
        {
            // A faulted or cancelled task is replaced so one failed creation does not poison every
            // later start for that folder.
            if (!Envs.TryGetValue(udf, out var task) || task.IsFaulted || task.IsCanceled)
            {
                task = CoreWebView2Environment.CreateAsync(userDataFolder: udf);
                Envs[udf] = task;
            }
            return task;
        }
    }

    // Tear the old control down for real before a new one takes its place:
    // detach the child, dispose it, then replace the reference.
    private void RecreateControl()
    {
        var old = _web;
        // Cleared so Wire hardens and subscribes the new core even if it compares equal to a stale
        // reference.
        _wired = null;

        if (old is not null)
        {
            try
            {
                _container.Child = null;
            }
            catch (Exception)
            {
                // detaching is best-effort; disposal still releases the core
            }

            try
            {
                old.Dispose();
            }
            catch (Exception)
            {
                // disposal is best-effort
            }
        }

        _web = new Microsoft.Web.WebView2.Wpf.WebView2
        {
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
        };
        _container.Child = _web;
    }

    private void Wire(CoreWebView2 core)
    {
        // Guards against double subscription, which would dispatch each message twice.
        if (ReferenceEquals(_wired, core)) return;
        _wired = core;

        CoreWebView2Settings settings = core.Settings;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsWebMessageEnabled = true;
        try
        {
            settings.AreBrowserAcceleratorKeysEnabled = false;
        }
        catch (Exception)
        {
            // Not exported by every runtime; the other hardening items apply.
        }

        // The virtual host family is one design: this literal host name only.
        string webDir = WebDirOverride ?? Path.Combine(_addinDir, "Solrivel", "Web");
        // Deny blocks cross-origin access to the mapped folder from other origins.
        core.SetVirtualHostNameToFolderMapping(SolrivelHostName, webDir, CoreWebView2HostResourceAccessKind.Deny);

        core.NavigationStarting += (_, e) =>
        {
            // Scheme and host must both match; anything else, including a null or relative URI, is
            // cancelled.
            if (!AllowedAddress(e.Uri))
            {
                e.Cancel = true;
                SolrivelHostLog.Write("nav_blocked");
            }
        };
        core.NewWindowRequested += (_, e) =>
        {
            // Handled with no window supplied, so no popup opens.
            e.Handled = true;
            SolrivelHostLog.Write("nav_blocked");
        };
        core.WebMessageReceived += OnWebMessage;

        core.NavigationCompleted += (_, e) =>
        {
            // ERR_ABORTED is what a superseding navigation reports for the one
            // it cancelled; that is not a missing file and must not surface as
            // one. Any other navigation failure keeps the diagnosable state.
            if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            SolrivelHostLog.Write("files_missing", e.WebErrorStatus.ToString());
            SetFallback(SolrivelFallback.FilesMissing);
        };

        // A killed renderer leaves a dead white surface in the pane. Treat
        // every process fault as a lost core: release the backend and show a
        // diagnosable failure state instead.
        core.ProcessFailed += (_, e) =>
        {
            SolrivelHostLog.Write("process_failed", e.ProcessFailedKind.ToString());
            // Helper processes (GPU, utility and the like) are restarted by the runtime; only
            // the browser or the page's renderer failing leaves the pane unusable.
            if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited &&
                e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited &&
                e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) return;
            _coreDead = true;
            DisposeBackend();
            SetFallback(SolrivelFallback.StartFailed);
        };
    }

    /// <summary>
    /// Host compared case-insensitively because host names are; scheme is compared exactly against
    /// the lowercase https constant.
    /// </summary>
    internal static bool AllowedAddress(string? uri)
    {
        if (string.IsNullOrEmpty(uri)) return false;
        return Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
               && string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
               && string.Equals(parsed.Host, SolrivelHostName, StringComparison.OrdinalIgnoreCase);
    }

    private void LogVersionOnce()
    {
        // The static flag makes this once per process, across all hosts, not once per instance.
        if (Interlocked.Exchange(ref _versionLogged, 1) != 0) return;
        try
        {
            // Version and folder are taken from the loaded managed assembly.
            Assembly assembly = typeof(CoreWebView2).Assembly;
            string webview = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion ?? "unknown";
            // Logs only the containing folder's name, with spaces replaced so the log field stays
            // one token.
            string source = Path.GetFileName(Path.GetDirectoryName(assembly.Location) ?? "") ?? "";
            WebviewAssemblyVersion = webview;
            SolrivelHostLog.Write("webview", webview, BrowserVersion, source.Replace(' ', '_'));
        }
        catch (Exception error)
        {
            SolrivelHostLog.Write("start_failed", error.GetType().Name);
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string message;
        try
        {
            message = e.TryGetWebMessageAsString();
        }
        catch (ArgumentException)
        {
            // The frontend only sends strings; anything else has no use here.
            SolrivelHostLog.Write("msg_not_string");
            return;
        }
        catch (Exception error)
        {
            SolrivelPaneTrace.DispatchFailed(error);
            return;
        }

        Dispatch(message);
    }

    private void Dispatch(string message)
    {
        SolrivelPaneTrace.Inbound(message);

        // Read once into a local so a concurrent DisposeBackend cannot null it between the check
        // and the call.
        ISolrivelBackend? backend = _backend;
        if (backend is null)
        {
            SolrivelPaneTrace.Dropped("no_backend");
            return;
        }

        try
        {
            backend.Handle(message);
        }
        catch (Exception error)
        {
            SolrivelPaneTrace.DispatchFailed(error);

            // One outage is one diagnostic and one failure view; a contract
            // error cannot recover by being dispatched again.
            if (_controllerFailed) return;
            _controllerFailed = true;
            SolrivelHostLog.Write("controller_failed", error.GetType().Name);
            SetFallback(SolrivelFallback.ControllerFailed);
        }
    }

    private void Post(string json)
    {
        SolrivelPaneTrace.Queued(json);

        // Delivery runs on the UI thread and is traced even when the browser
        // is gone by the time it lands.
        bool queued = SolrivelUiThread.Post(() =>
        {
            try
            {
                OutboundTap?.Invoke(json);
            }
            catch (Exception)
            {
                // The tap is diagnostic only; it must never break a render.
            }
            CoreWebView2? core = _web?.CoreWebView2;
            // When the core is gone a null delivery action is passed, so the frame is still traced
            // but not sent.
            SolrivelPaneTrace.Deliver(json, _disposed, core is null ? null : () => core.PostWebMessageAsString(json));
        });

        // Queued only means the marshal ran; delivery is traced separately.
        if (!queued) SolrivelPaneTrace.NotQueued(json);
    }

    /// <summary>
    /// -1 is the default passed through when no link-findings count is known.
    /// </summary>
    public void HostChanged(int linkFindings = -1)
    {
        ISolrivelBackend? backend = _backend;
        if (backend is null) return;
        try
        {
            backend.HostChanged(linkFindings);
        }
        catch (Exception error)
        {
            // One diagnostic per fault type, so a persistent failure stays
            // visible without flooding the log.
            if (_hostChangedLogged.Add(error.GetType().Name))
                SolrivelHostLog.Write("hostchanged_failed", error.GetType().Name);
        }
    }

    public void ApplyTheme(SolrivelPalette palette)
    {
        _palette = palette;
        try
        {
            if (_web is not null) _web.DefaultBackgroundColor = palette.PaperDrawing;
        }
        catch (Exception)
        {
            // The control may be between recreations; theme is harmless to skip.
        }
    }

    /// <summary>
    /// Repeated values raise no event, so listeners see only real state changes.
    /// </summary>
    private void SetFallback(SolrivelFallback value)
    {
        if (Fallback == value) return;
        Fallback = value;
        FallbackChanged?.Invoke(value);
    }

    // The backend reference is cleared before disposal, so no later message
    // reaches a disposed backend.
    private void DisposeBackend()
    {
        ISolrivelBackend? backend = _backend;
        _backend = null;
        if (backend is null) return;
        try
        {
            backend.Dispose();
        }
        catch (Exception)
        {
            // already releasing a dead connection
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so a queued outbound delivery can see the host is disposed.
        _disposed = true;
        DisposeBackend();
        try
        {
            _container.Child = null;
        }
        catch (Exception)
        {
            // The control may already be detached during shutdown.
        }

        try
        {
            _web?.Dispose();
        }
        catch (Exception)
        {
            // Teardown is best-effort.
        }

        // Cleared so CoreReady reports false after disposal.
        _web = null;
    }
}
