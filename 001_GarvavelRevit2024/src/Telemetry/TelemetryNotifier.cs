using System;
using System.Diagnostics;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Garvavel.Core.I18n;
using Garvavel.Core.State;
using Garvavel.Core.Telemetry;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Telemetry
{
    /// <summary>First-run telemetry notice. Shown at most once, on the first Revit Idling; the startup
    /// telemetry held back until then is flushed after it resolves, whatever the outcome.</summary>
    public sealed class TelemetryNotifier
    {
        private UIControlledApplication? _app;
        private bool _subscribed;
        private bool _done;

        public void Start(UIControlledApplication application)
        {
            try
            {
                // Once the notice has been shown, nothing is subscribed; startup telemetry is then
                // flushed by other code, not here.
                if (GarvavelConfig.Load().TelemetryNoticeShown) return;
                _app = application;
                application.Idling += OnIdling;     // once-only: unsubscribes itself on first fire
                _subscribed = true;
            }
            catch (Exception e) { GarvavelLog.Exception("telemetry.notice.subscribe", e); }
        }

        /// <summary>Called from OnShutdown — never leave the application subscribed past Revit's life.</summary>
        public void Stop() => Unsubscribe();

        private void Unsubscribe()
        {
            if (_subscribed && _app != null)
            {
                try { _app.Idling -= OnIdling; } catch { }
                _subscribed = false;
            }
        }

        private void OnIdling(object? sender, IdlingEventArgs e)
        {
            // Guards against an Idling event that arrives before the unsubscribe has taken effect.
            if (_done) { Unsubscribe(); return; }
            _done = true;
            try
            {
                try { Show(); }
                catch (Exception ex) { GarvavelLog.Exception("telemetry.notice.show", ex); }
            }
            finally
            {
                // Shown or failed, the notice is not retried this session.
                Unsubscribe();
            }
        }

        private static void Show()
        {
            var cfg = GarvavelConfig.Load();
            // The policy decides from the saved flags whether a notice is needed; when it returns
            // None no dialog appears, and the deferred events are still flushed below.
            var kind = TelemetryNoticePolicy.Kind(cfg.TelemetryNoticeShown, cfg.TelemetryEnabled);
            if (kind != TelemetryNoticeKind.None)
            {
                // Saved before showing, so a crash or forced close during the dialog does not
                // bring the notice back.
                cfg.TelemetryNoticeShown = true;       // one-shot moment, whatever the answer
                cfg.Save();
                GarvavelLog.Write("telemetry.notice", "shown kind=" + kind);

                bool preseeded = kind == TelemetryNoticeKind.On;
                var hwnd = Process.GetCurrentProcess().MainWindowHandle;
                var dlg = new VitDialog(L.T("telemetry.notice.title"))
                    .Head(L.T(preseeded ? "telemetry.notice.head.on" : "telemetry.notice.head.off"))
                    .Text(L.T(preseeded ? "telemetry.notice.body.on" : "telemetry.notice.body.off"))
                    .Link(L.T("telemetry.notice.privacy"))
                    .Primary(L.T(preseeded ? "telemetry.notice.ok" : "telemetry.notice.turnOn"))
                    .Secondary(L.T(preseeded ? "telemetry.notice.turnOff" : "telemetry.notice.keepOff"))
                    .DefaultSecondary(!preseeded);
                VitResult choice = dlg.Show(hwnd);

                // Opening the privacy link leaves the consent setting unchanged.
                if (choice == VitResult.Link1)
                {
                    try
                    {
                        string url = L.IsRtl ? "https://vendor.example/privacy"
                            : "https://vendor.example/en/privacy";
                        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    }
                    catch { /* no browser available */ }
                }
                else if ((preseeded && choice == VitResult.Secondary) ||
                         (!preseeded && choice == VitResult.Primary))
                {
                    var fresh = GarvavelConfig.Load();    // reload so other settings are not overwritten
                    fresh.TelemetryEnabled = !preseeded;
                    fresh.Save();
                    GarvavelLog.Write("telemetry.notice", "user chose " + (fresh.TelemetryEnabled ? "ON" : "OFF"));
                    // Declined: discard anything already queued.
                    if (!fresh.TelemetryEnabled) TelemetryService.DropQueued();
                }
            }
            // Every path ends here: the deferred startup events go out under the current consent.
            TelemetryService.FlushDeferredStartup();
        }
    }
}
