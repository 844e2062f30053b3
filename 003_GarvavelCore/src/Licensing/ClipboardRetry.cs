using System;

namespace Garvavel.Core.Licensing {
    /// <summary>
    /// Tries each clipboard writer in turn, retrying with a wait between attempts.
    /// Injected writers/sleeps keep the loop unit-testable without a live desktop.
    /// </summary>
    public static class ClipboardRetry
    {
        /// <summary>
        /// Each writer gets up to attempts tries; onFailure sees every exception. No wait after a
        /// writer's last try; true on the first success.
        /// </summary>
        public static bool TrySet(string text, Action<string>[] writers, Action<int> wait, Action<Exception> onFailure,
            int attempts = 5, int waitMs = 80)
        {
            foreach (Action<string> writer in writers)
            {
                for (int i = 0; i < attempts; i++)
                {
                    try { writer(text); return true; }
                    catch (Exception ex)
                    {
                        onFailure(ex);
                        if (i < attempts - 1) wait(waitMs);
                    }
                }
            }
            return false;
        }
    }
}
