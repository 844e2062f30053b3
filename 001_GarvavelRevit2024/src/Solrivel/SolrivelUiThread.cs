using System;
using System.Windows.Threading;

namespace Garvavel.Revit2024.Solrivel
{
    // Holds the UI thread's dispatcher; work from other threads is posted onto it.
    internal static class SolrivelUiThread
    {
        private static Dispatcher _dispatcher;

        public static void Init(Dispatcher dispatcher)
        {
            // Later calls replace the stored dispatcher; Post uses whichever was set last.
            _dispatcher = dispatcher;
        }

        public static bool IsReady => _dispatcher != null;

        public static bool OnUiThread =>
            _dispatcher != null && _dispatcher.CheckAccess();

        /// <summary>
        /// Fire-and-forget hop onto the UI thread (Normal priority). Returns
        /// false — without running <paramref name="work"/> — when there is no
        /// dispatcher or the dispatcher refuses the work (e.g. already shut
        /// down); the caller decides the degradation.
        /// </summary>
        public static bool Post(Action work)
        {
            // Read once so a concurrent Init cannot swap the dispatcher between the null check and
            // the call.
            Dispatcher d = _dispatcher;
            if (d == null || work == null)
            {
                return false;
            }
            try
            {
                // Exceptions from the work are caught and logged on the UI thread, so a failing
                // task cannot bring down the dispatcher loop.
                d.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    try
                    {
                        work();
                    }
                    catch (Exception e)
                    {
                        SolrivelHostLog.Write("start_failed", e.GetType().Name);
                    }
                }));
                // True only means the work was queued; it does not mean the work has run or
                // succeeded.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
