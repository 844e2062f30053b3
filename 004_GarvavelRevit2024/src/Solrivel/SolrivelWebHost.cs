using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The embedded WebView2 host of the SOLRIVEL pane.
    /// <para>
    /// This host only wires messages to <see cref="ISolrivelBackend"/>: it receives a
    /// WebMessage and hands the raw string to the backend; the backend calls back
    /// to post a JSON string over the reverse channel.
    /// </para>
    /// </summary>
    internal sealed class SolrivelWebHost : IDisposable
    {
        // One virtual host name; pinned local root. Everything else is unreachable
        // by construction (NewWindowRequested cancelled, NavigationStarting
        // allowlist, dev tools off).
        internal const string SolrivelHostName = "solrivel.panel.local";

        /// <summary>
        /// Guards the environment cache; creation must be looked up and stored under one lock so
        /// two hosts on the same folder never start two environments.
        /// </summary>
        static readonly object EnvGate = new object();
        // Per user-data folder, shared by every host that uses it.
        static readonly Dictionary<string, Task<CoreWebView2Environment>> Envs =
            new Dictionary<string, Task<CoreWebView2Environment>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Process-wide flag, flipped from 0 to 1 with Interlocked so the version line is written
        /// once across every host instance.
        /// </summary>
        static int _versionLogged;

        readonly Border _container;
        readonly string _addinDir;
        readonly Func<Action<string>, ISolrivelBackend> _backendFactory;
        SolrivelPalette _palette;

        WebView2 _web;
        /// <summary>
        /// Compared by reference in Wire, so a core that is already wired never gets a second set
        /// of handlers.
        /// </summary>
        CoreWebView2 _wired;            // the core the handlers are attached to
        ISolrivelBackend _backend;
        readonly HashSet<string> _hostChangedLogged = new HashSet<string>(StringComparer.Ordinal);
        bool _starting;
        bool _disposed;

        /// <summary>Set when the browser process fails; cleared once a fresh core is ready.</summary>
        bool _coreDead;
        /// <summary>
        /// Cleared only by RetryAsync, so repeated dispatch faults log and switch the fallback once
        /// until the user retries.
        /// </summary>
        bool _controllerFailed; // log and show a controller fault once until a retry
        /// <summary>
        /// Replaceable so tests can simulate a missing runtime; a throw of
        /// WebView2RuntimeNotFoundException or an empty result both lead to the RuntimeMissing
        /// fallback.
        /// </summary>
        public Func<string> RuntimeProbe { get; set; } = () => CoreWebView2Environment.GetAvailableBrowserVersionString(null);

        /// <summary>Test hook: point at a disposable copy of the panel assets.</summary>
        public string WebDirOverride { get; set; }
        /// <summary>
        /// Sees every outbound message on the UI thread before it is posted; its exceptions are
        /// swallowed so a faulty tap never blocks delivery.
        /// </summary>
        public Action<string> OutboundTap { get; set; }
        public string UserDataFolder { get; private set; } = "";
        public string WebviewAssemblyVersion { get; private set; } = "";
        public string BrowserVersion { get; private set; } = "";
        public int BackendsCreated { get; private set; }
        /// <summary>
        /// A core that has reported ProcessFailed still exists on the control, so the dead flag is
        /// checked too.
        /// </summary>
        public bool CoreReady => _web?.CoreWebView2 != null && !_coreDead;

        public SolrivelWebHost(Border container, string addinDir, Func<Action<string>, ISolrivelBackend> backendFactory, SolrivelPalette palette)
        {
            _container = container;
            _addinDir = addinDir;
            _backendFactory = backendFactory;
            _palette = palette;
        }

        public async Task StartAsync()
        {
            // Re-entrancy guard: a second call while the first is awaiting returns at once instead
            // of building a second control.
            if (_starting || _disposed) return;
            _starting = true;
            try { await StartCoreAsync().ConfigureAwait(true); }
            catch (Exception ex)
            {
                SolrivelHostLog.Write("start_failed", ex.GetType().Name);
                SetFallback(SolrivelFallback.StartFailed);
            }
            finally { _starting = false; }
        }

        /// <summary>
        /// Re-activation path: start only if the pane has no live browser core and
        /// is not already showing a fallback.
        /// </summary>
        public void EnsureStarted()
        {
            // A visible fallback is left for the user's retry; re-activation never restarts over
            // it.
            if (_disposed || _starting || Fallback != SolrivelFallback.None) return;
            if (_web?.CoreWebView2 == null || _coreDead) StartAsyncFireAndForget();
        }

        /// <summary>
        /// Async void so the re-activation path can start without awaiting; every exception must be
        /// caught here or it would reach the dispatcher unhandled.
        /// </summary>
        async void StartAsyncFireAndForget()
        {
            try { await StartAsync().ConfigureAwait(true); }
            // StartAsync already handles its own failures; this is a defensive
            // diagnostic only.
            catch (Exception ex) { SolrivelHostLog.Write("start_failed", ex.GetType().Name); }
        }

        /// <summary>The setup retry calls into this.</summary>
        public async Task RetryAsync()
        {
            // Reset before starting so a fresh controller fault is logged and shown again.
            _controllerFailed = false;
            await StartAsync().ConfigureAwait(true);
        }

        async Task StartCoreAsync()
        {
            // Cleared first so a retry that succeeds leaves no stale fallback; each later failure
            // sets its own.
            SetFallback(SolrivelFallback.None);

            // The same root is mapped in Wire; both must resolve the override identically or the
            // checked files differ from the served ones.
            var files = SolrivelPanelFiles.Check(WebDirOverride ?? Path.Combine(_addinDir, "Solrivel", "Web"));
            if (!files.Ok)
            {
                SolrivelHostLog.Write("files_missing");
                SetFallback(SolrivelFallback.FilesMissing);
                return;
            }
            // A vendored/optional file missing is not host-blocking — log the
            // base-name list, never a local path.
            if (files.Warnings.Count > 0) SolrivelHostLog.Write("files_warning", files.Warnings.ToArray());

            // Runtime version, then the LOCAL data root.
            if (_web?.CoreWebView2 == null || _coreDead)
            {
                string version;
                try { version = RuntimeProbe(); }
                catch (WebView2RuntimeNotFoundException) { SolrivelHostLog.Write("runtime_missing"); SetFallback(SolrivelFallback.RuntimeMissing); return; }
                if (string.IsNullOrEmpty(version)) { SolrivelHostLog.Write("runtime_missing"); SetFallback(SolrivelFallback.RuntimeMissing); return; }
                BrowserVersion = version;

                // The browser profile lives under the local storage root, so every host in the
                // process shares one user-data folder and therefore one environment.
                var udf = Path.Combine(VitSchedules.Core.Ai.Frozen.StoragePaths.LocalRoot, "webview");
                Directory.CreateDirectory(udf);
                UserDataFolder = udf;
                var env = await GetEnvironmentAsync(udf).ConfigureAwait(true);

                // A fresh control per live Core — never rewire across lifetimes.
                RecreateControl();
                // Set before the core exists so the pane shows the theme colour rather than white
                // while the page loads.
                _web.DefaultBackgroundColor = _palette.PaperDrawing;
                try { await _web.EnsureCoreWebView2Async(env).ConfigureAwait(true); }
                catch (Exception ex) { SolrivelHostLog.Write("start_failed", ex.GetType().Name); SetFallback(SolrivelFallback.StartFailed); return; }
                // Cleared only after the new core is ready; a failed EnsureCoreWebView2Async
                // leaves the pane marked dead so EnsureStarted tries again.
                _coreDead = false;

                // Mapping → allowlist → surface minimization → message bridge.
                Wire(_web.CoreWebView2);
                LogVersionOnce();
            }

            // Backend after the browser is ready, then navigate.
            DisposeBackend();
            try
            {
                // The backend receives Post as its send channel; a factory throw leaves _backend
                // null and inbound messages are dropped.
                _backend = _backendFactory(Post);
                BackendsCreated++;
            }
            catch (Exception ex) { SolrivelHostLog.Write("controller_failed", ex.GetType().Name); SetFallback(SolrivelFallback.ControllerFailed); return; }

            var uri = new UriBuilder(Uri.UriSchemeHttps, SolrivelHostName) { Path = "/index.html" }.Uri;
            _web.CoreWebView2.Navigate(uri.AbsoluteUri);
        }

        static Task<CoreWebView2Environment> GetEnvironmentAsync(string udf)
        {
            lock (EnvGate)
            {
                // Concurrent callers share one task; a failed or cancelled one is
                // replaced on the next attempt.
                if (!Envs.TryGetValue(udf, out var existing) || existing.IsFaulted || existing.IsCanceled)
                {
                    // Keyed by folder with case-insensitive comparison, since paths on Windows
                    // differ only in case for the same folder.
                    existing = CoreWebView2Environment.CreateAsync(null, udf, null);
                    Envs[udf] = existing;
                }
                return existing;
            }
        }

        void RecreateControl()
        {
            var old = _web;
            // Forget the wired core so the new control's core gets a full set of handlers.
            _wired = null;
            if (old != null)
            {
                // Detach before disposing so the container never holds a disposed control; either
                // step failing must not stop the replacement.
                try { _container.Child = null; } catch (Exception) { }
                try { old.Dispose(); } catch (Exception) { }
            }
            // FlowDirection stays LTR for the WebView content area.
            _web = new WebView2 { FlowDirection = System.Windows.FlowDirection.LeftToRight };
            _container.Child = _web;
        }

        void Wire(CoreWebView2 core)
        {
            // Handlers added twice would dispatch every message twice and log every block twice.
            if (ReferenceEquals(_wired, core)) return;
            _wired = core;

            // Reduce the browser surface to what the panel needs.
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsWebMessageEnabled = true;
            // Wrapped separately because this setting can throw on runtimes that lack it; the
            // other settings must still apply.
            try { core.Settings.AreBrowserAcceleratorKeysEnabled = false; } catch (Exception) { }

            var webDir = WebDirOverride ?? Path.Combine(_addinDir, "Solrivel", "Web");
            // Deny stops pages from other origins loading these files; only the mapped host itself
            // can read them.
            core.SetVirtualHostNameToFolderMapping(SolrivelHostName, webDir,
                CoreWebView2HostResourceAccessKind.Deny);

            core.NavigationStarting += (sender, e) =>
            {
                // Checked for every navigation, including redirects and the first load, so any
                // other scheme or host is cancelled.
                if (AllowedAddress(e.Uri)) return;
                e.Cancel = true;
                SolrivelHostLog.Write("nav_blocked");
            };
            // Never hand off a new-window request to the host, the default browser,
            // or any subordinate surface — report it, cancel it, stay on the page.
            core.NewWindowRequested += (sender, e) => { e.Handled = true; SolrivelHostLog.Write("nav_blocked"); };
            core.WebMessageReceived += OnWebMessage;
            core.NavigationCompleted += (sender, e) =>
            {
                if (e.IsSuccess) return;
                // A superseded navigation is not a missing-files failure.
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                // A failed load of the local page is treated as the panel files being unreachable.
                SolrivelHostLog.Write("files_missing", e.WebErrorStatus.ToString());
                SetFallback(SolrivelFallback.FilesMissing);
            };
            core.ProcessFailed += (sender, e) =>
            {
                SolrivelHostLog.Write("process_failed", e.ProcessFailedKind.ToString());
                // Helper processes (GPU, utility and the like) are restarted by the runtime; only
                // the browser or the page's renderer failing leaves the pane unusable.
                if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited &&
                    e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited &&
                    e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) return;
                // Marks the core unusable while the control still holds it, so CoreReady turns
                // false and EnsureStarted rebuilds.
                _coreDead = true;
                DisposeBackend(); // a backend without a browser has nothing to post to; restart brings a fresh one
                SetFallback(SolrivelFallback.StartFailed);
            };
        }

        /// <summary>
        /// The renderer is only allowed to be this one virtual host. Returns true
        /// for nothing that is not exactly <c>https://solrivel.panel.local/…</c>.
        /// </summary>
        internal static bool AllowedAddress(string uri)
        {
            // Null, empty and relative strings are refused; file, http and other schemes fail the
            // scheme test below.
            if (string.IsNullOrEmpty(uri) || !Uri.TryCreate(uri, UriKind.Absolute, out var parsed)) return false;
            return parsed.Scheme == Uri.UriSchemeHttps &&
                   string.Equals(parsed.Host, SolrivelHostName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Logs, once per process, the WebView2 assembly file version, the browser
        /// version and the assembly's folder name, with spaces in the folder name
        /// replaced so it stays one token.
        /// </summary>
        void LogVersionOnce()
        {
            // Only the first caller across all hosts gets 0 back and writes the line.
            if (Interlocked.Exchange(ref _versionLogged, 1) != 0) return;
            try
            {
                var asm = typeof(CoreWebView2).Assembly;
                var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location).FileVersion ?? "unknown";
                var dir = Path.GetFileName(Path.GetDirectoryName(asm.Location) ?? "") ?? "";
                WebviewAssemblyVersion = fileVersion;
                SolrivelHostLog.Write("webview", fileVersion, BrowserVersion, dir.Replace(' ', '_'));
            }
            catch (Exception ex) { SolrivelHostLog.Write("start_failed", ex.GetType().Name); }
        }

        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string msg;
            // Throws ArgumentException when the page posted a non-string value such as a JSON
            // object; only strings reach the backend.
            try { msg = e.TryGetWebMessageAsString(); }
            catch (ArgumentException) { SolrivelHostLog.Write("msg_not_string"); return; }
            catch (Exception ex) { SolrivelPaneTrace.DispatchFailed(ex); return; }
            Dispatch(msg);
        }
        void Dispatch(string message)
        {
            SolrivelPaneTrace.Inbound(message);
            // Read once into a local because a process failure may null the field while this runs.
            var backend = _backend;
            if (backend == null) { SolrivelPaneTrace.Dropped("no_backend"); return; }
            try { backend.Handle(message); }
            catch (Exception ex)
            {
                // The backend already catches its own faults, so reaching here
                // means a host-side bug: show setup chrome instead of a dead pane.
                SolrivelPaneTrace.DispatchFailed(ex);
                // Later faults are still traced but do not re-log or re-raise the fallback event.
                if (_controllerFailed) return;
                _controllerFailed = true;
                SolrivelHostLog.Write("controller_failed", ex.GetType().Name);
                SetFallback(SolrivelFallback.ControllerFailed);
            }
        }

        /// <summary>
        /// The send seam handed to the backend: a JSON string, whole, over the
        /// reverse channel. Marshals onto the UI thread, where the outbound tap sees
        /// the message first; a refused marshal records an unqueued fact and sheds
        /// the message.
        /// </summary>
        void Post(string json)
        {
            SolrivelPaneTrace.Queued(json);
            // The post is queued on the UI thread because the backend may call from any thread and
            // WebView2 must be used on its own.
            if (!SolrivelUiThread.Post(() =>
            {
                try { OutboundTap?.Invoke(json); } catch (Exception) { }
                // Read at delivery time, not queue time, because the control may have been
                // recreated or disposed in between.
                var core = _web?.CoreWebView2;
                // A null action tells the tracer there was no core to deliver to; the disposed
                // flag is passed so late deliveries can be told apart.
                SolrivelPaneTrace.Deliver(json, _disposed, core == null ? null : (Action)(() => core.PostWebMessageAsString(json)));
            })) SolrivelPaneTrace.NotQueued(json);
        }

        public void HostChanged(int linkFindings = -1)
        {
            var backend = _backend;
            if (backend == null) return;
            // -1 is the default passed through when the caller has no link finding count.
            try { backend.HostChanged(linkFindings); }
            catch (Exception ex)
            {
                // A host-change cue must not crash Revit's event dispatcher, but a
                // throw here means a published change may never reach the renderer,
                // so every NEW exception type is a counted fact — never a path.
                if (_hostChangedLogged.Add(ex.GetType().Name))
                    SolrivelHostLog.Write("hostchanged_failed", ex.GetType().Name);
            }
        }

        /// <summary>Re-apply chrome colours on a theme change without a navigation.</summary>
        public void ApplyTheme(SolrivelPalette palette)
        {
            _palette = palette;
            // The new palette is stored even if applying it fails, so the next recreated control
            // picks it up.
            try { if (_web != null) _web.DefaultBackgroundColor = palette.PaperDrawing; }
            catch (Exception) { }
        }

        /// <summary>The fallback the pane should show; each change raises <see cref="FallbackChanged"/>.</summary>
        public SolrivelFallback Fallback { get; private set; } = SolrivelFallback.None;
        public event Action<SolrivelFallback> FallbackChanged;
        void SetFallback(SolrivelFallback value)
        {
            // Repeated calls with the same value raise no event, so listeners see only real
            // changes.
            if (Fallback == value) return;
            Fallback = value;
            FallbackChanged?.Invoke(value);
        }

        /// <summary>Detaches and disposes the current backend, ignoring its faults.</summary>
        void DisposeBackend()
        {
            var backend = _backend;
            // Cleared before Dispose so a re-entrant call or a message arriving meanwhile finds no
            // backend.
            _backend = null;
            if (backend == null) return;
            try { backend.Dispose(); } catch (Exception) { }
        }

        // ----------------------------------------------------------- teardown
        public void Dispose()
        {
            // Idempotent; the flag also lets queued posts that run afterwards know the host is
            // gone.
            if (_disposed) return;
            _disposed = true;
            DisposeBackend();
            try { _container.Child = null; } catch (Exception) { }
            try { _web?.Dispose(); } catch (Exception) { }
            _web = null;
        }
    }
}
