/*
 * Starts and stops the add-in's host runtime for a Revit session and sends pane display requests
 * to it. OnStartup builds the runtime and then registers the pane and subscribes events as
 * separately guarded steps, so a failure in one step is logged and the later steps still run. The
 * static runtime field is the shared state: Show returns false until startup has stored a runtime
 * with a registered pane, and OnShutdown disposes and clears that runtime so a later OnStartup can
 * run again.
 */
using System;
using Autodesk.Revit.UI;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>Startup/shutdown glue. Never throws out: a failure here must not stop Revit from starting.</summary>
    public static class SolrivelHost
    {
        private static bool _started;
        private static SolrivelHostRuntime _runtime;

        public static void OnStartup(UIControlledApplication application)
        {
            if (_started) return; // one start per session
            // The flag is set before Create, so a Create that throws is not retried later in the
            // same session; only OnShutdown resets it.
            _started = true;
            SolrivelHostRuntime runtime;
            try { runtime = SolrivelHostRuntime.Create(application); }
            catch (Exception ex) { SolrivelHostLog.Write("start_failed", ex.GetType().Name); return; }
            // Stored before the pane and event steps, so Show and OnShutdown can still reach the
            // runtime if those steps throw.
            _runtime = runtime;
            try { runtime.RegisterPane(); }
            catch (Exception ex) { SolrivelHostLog.Write("register_failed", ex.GetType().Name); }
            try { runtime.SubscribeEvents(); }
            catch (Exception ex) { SolrivelHostLog.Write("start_failed", ex.GetType().Name); }
            SolrivelHostLog.Write("start", runtime.PaneRegistered ? "registered" : "not_registered");
        }

        public static void OnShutdown()
        {
            try { _runtime?.Dispose(); }
            catch (Exception ex) { SolrivelHostLog.Write("start_failed", ex.GetType().Name); }
            _runtime = null;
            _started = false;
        }

        /// <summary>Show the already-registered pane. False if the pane is not registered or could not be shown.</summary>
        public static bool Show(ExternalCommandData commandData)
        {
            var runtime = _runtime;
            if (runtime == null || !runtime.PaneRegistered) return false;
            try { runtime.ShowPane(commandData.Application); return true; }
            catch (Exception ex) { SolrivelHostLog.Write("show_failed", ex.GetType().Name); return false; }
        }
    }
}
