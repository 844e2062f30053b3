/*
 * Installs process-wide exception handlers and a Revit failures hook, and sends what they catch,
 * along with periodic health samples and a one-time environment snapshot, through
 * TelemetryService's current instance. Install has to run first: it stores the load stopwatch and
 * the Revit build and language tokens that SendSnapshot and SafeSample read later. _loadMs is
 * shared between them. SendSnapshot measures it once, and the next health sample reports it and
 * marks it as sent. Reported Revit failures are capped per session, and Shutdown stops the
 * sampling timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Licensing;
using Garvavel.Core.State;
using Garvavel.Core.Updates;

namespace Garvavel.Revit2024.Telemetry
{
    /// <summary>Hooks crash, error and health reporting onto the telemetry pipeline. Everything is sent
    /// through TelemetryService, so it follows the same consent gate.</summary>
    public static class DiagnosticsHost
    {
        private static string _revitBuild = "unknown";
        private static string _revitLang = "unknown";
        /// <summary>
        /// A value of -1 means not yet measured, and a value of 0 or more means measured but not
        /// yet reported. Health samples carry load_ms only if SendSnapshot has run.
        /// </summary>
        private static long _loadMs = -1;          // -2 = already sent
        private static Stopwatch? _load;
        private static Timer? _timer;
        private static int _failureEvents;
        /// <summary>
        /// This is an int rather than a bool so that Interlocked.Exchange can claim it. 0 means
        /// unsent and 1 means claimed.
        /// </summary>
        private static int _snapshotSent;
        private const int MaxFailureEventsPerSession = 20;
        /// <summary>
        /// 15 × 60 × 1000 = 900,000 ms. The timer uses this as its first delay too, so the first
        /// sample comes 15 minutes after Install, not at install time.
        /// </summary>
        private const int HealthSampleMs = 15 * 60 * 1000;

        public static void Install(UIControlledApplication app, Stopwatch loadClock)
        {
            try
            {
                _load = loadClock;
                // Each probe has its own try, so a failed lookup leaves "unknown" and does not
                // abort the rest of Install.
                try { _revitBuild = EnvSnapshot.Tok(app.ControlledApplication.VersionBuild); } catch { }
                try { _revitLang = EnvSnapshot.Tok(app.ControlledApplication.Language.ToString()); } catch { }

                // Route every Diag.* call through the current telemetry sink.
                Diag.Configure(() => TelemetryService.Instance);

                // Exception objects that are not System.Exception are ignored.
                AppDomain.CurrentDomain.UnhandledException +=
                    (s, ev) => { if (ev.ExceptionObject is Exception ex) Diag.Unhandled("appdomain", ex); };

                TaskScheduler.UnobservedTaskException += (s, ev) =>
                {
                    Exception ex = ev.Exception;
                    // Only the first inner exception of an aggregate is reported, so a task that
                    // fails several ways produces one event.
                    if (ex is AggregateException ae && ae.InnerExceptions.Count > 0) ex = ae.InnerExceptions[0];
                    Diag.Unhandled("task", ex);
                };

                try
                {
                    // Dispatcher.CurrentDispatcher belongs to the thread that calls Install, so
                    // only exceptions on that thread's dispatcher are caught here.
                    Dispatcher.CurrentDispatcher.UnhandledException +=
                        (s, ev) => Diag.Unhandled("dispatcher", ev.Exception);
                }
                catch (Exception dx) { GarvavelLog.Exception("diag.dispatcher", dx); }

                try { app.ControlledApplication.FailuresProcessing += OnFailuresProcessing; }
                catch (Exception fx) { GarvavelLog.Exception("diag.failures", fx); }

                // Timer callbacks run on pool threads. SafeSample swallows everything because an
                // exception escaping a Timer callback would end the process.
                _timer = new Timer(_ => SafeSample(), null, HealthSampleMs, HealthSampleMs);
            }
            catch (Exception e) { GarvavelLog.Exception("diag.install", e); }
        }

        /// <summary>
        /// After the first call _timer is null, so a repeated call does nothing.
        /// </summary>
        public static void Shutdown() { try { _timer?.Dispose(); _timer = null; } catch { } }

        /// <summary>Sends the environment snapshot once per session, on a worker thread.</summary>
        public static void SendSnapshot()
        {
            // Exchange returns the previous value, so only the first caller gets past this line,
            // even when calls race.
            if (Interlocked.Exchange(ref _snapshotSent, 1) == 1) return;
            // The elapsed time is read on the calling thread before the work is queued, so it
            // reflects the moment SendSnapshot is called, not when the worker runs.
            try { if (_load != null && _loadMs < 0) _loadMs = _load.ElapsedMilliseconds; } catch { }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    string license = "unknown";
                    try { license = LicenseManager.Check().Reason; } catch { }
                    string channel = "direct";
                    try { channel = InstallChannelDetector.Detect(typeof(DiagnosticsHost).Assembly.Location).ToString().ToLowerInvariant(); } catch { }
                    var cfg = GarvavelConfig.Load();
                    var inputs = EnvSnapshot.Probe("0.6.1", _revitBuild, _revitLang, license,
                        cfg.TelemetryNoticeShown ? "on_notice_shown" : "on", channel, cfg.AccoreConsolePathOverride);
                    TelemetryService.Instance.Track("env_snapshot", EnvSnapshot.Build(inputs));
                }
                catch (Exception x) { GarvavelLog.Exception("diag.snapshot", x); }
            });
        }

        private static void SafeSample()
        {
            try
            {
                var p = new Dictionary<string, object?>
                {
                    ["session_id"] = DiagSession.Id,
                    ["session_min"] = DiagSession.MinutesAlive,
                    ["mem_tier"] = DiagTiers.Memory(Process.GetCurrentProcess().PrivateMemorySize64),
                    ["slow_ui_count"] = Diag.TakeSlowUiCount(),
                };
                // The load time rides on only the first sample after it is measured. Setting it to
                // -2 stops later samples from repeating it.
                if (_loadMs >= 0) { p["load_ms"] = _loadMs; _loadMs = -2; }
                TelemetryService.Instance.Track("health_sample", p);
            }
            catch { }
        }

        private static void OnFailuresProcessing(object sender, FailuresProcessingEventArgs e)
        {
            try
            {
                // The count increases only for events actually reported, so the cap applies to
                // Garvavel transactions that had messages.
                if (_failureEvents >= MaxFailureEventsPerSession) return;
                FailuresAccessor fa = e.GetFailuresAccessor();
                string txn = fa.GetTransactionName() ?? "";
                // Only failures in transactions whose names start with "Garvavel" are reported;
                // the host's own transactions are ignored.
                if (!txn.StartsWith("Garvavel", StringComparison.Ordinal)) return;

                int warnings = 0, errors = 0;
                string? topGuid = null;
                foreach (FailureMessageAccessor fm in fa.GetFailureMessages())
                {
                    // Any severity other than Warning is counted as an error.
                    if (fm.GetSeverity() == FailureSeverity.Warning) warnings++; else errors++;
                    // The reported id is that of the first message in enumeration order, whatever
                    // its severity.
                    if (topGuid == null) topGuid = fm.GetFailureDefinitionId().Guid.ToString("D");
                }
                // Transactions without messages return here, before the counter, so they do not
                // use up the cap.
                if (warnings + errors == 0) return;
                _failureEvents++;

                var props = new Dictionary<string, object?>
                {
                    ["session_id"] = DiagSession.Id,
                    ["warnings"] = warnings,
                    ["errors"] = errors,
                };
                if (topGuid != null) props["failure_guid"] = topGuid;   // opaque id — never the text
                TelemetryService.Instance.Track("revit_failure", props);
            }
            catch { }
        }
    }
}
