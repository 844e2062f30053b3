using System;

namespace Garvavel.Core.Mcp {
    /// <summary>
    /// Bridge start sequence: ensure the event, take ownership, start the watcher.
    /// A failed watcher start gives ownership back.
    /// </summary>
    public static class BridgeStartMachine
    {
        /// <summary>
        /// Each step runs only if the one before succeeded, and an exception counts as failure.
        /// Release is called only when the watcher start fails after ownership was taken.
        /// </summary>
        public static BridgeStartResult Run(Func<bool> ensureEvent, Func<bool> acquire, Action release, Action startWatcher)
        {
            bool haveEvent;
            try { haveEvent = ensureEvent(); }
            catch (Exception) { haveEvent = false; }
            if (!haveEvent) return BridgeStartResult.NoEvent;

            bool owner;
            try { owner = acquire(); }
            catch (Exception) { owner = false; }
            if (!owner) return BridgeStartResult.NotOwner;

            try { startWatcher(); }
            catch (Exception)
            {
                try { release(); } catch (Exception) { }
                return BridgeStartResult.StartFailed;
            }
            return BridgeStartResult.Started;
        }
    }
}
