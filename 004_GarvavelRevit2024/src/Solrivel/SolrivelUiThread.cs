/*
 * Holds one dispatcher set by Init and queues work on it at normal priority. A later Init replaces
 * the earlier dispatcher.
 */
using System.Windows.Threading;
using Garvavel.Core.Solrivel;

namespace Garvavel.Revit2024.Solrivel;

// Posts work to the UI dispatcher captured at startup.
internal static class SolrivelUiThread
{
    private static Dispatcher? _dispatcher;

    public static void Init(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public static bool IsReady => _dispatcher != null;

    public static bool OnUiThread => _dispatcher != null && _dispatcher.CheckAccess();

    public static bool Post(Action work)
    {
        Dispatcher? d = _dispatcher;
        // Returns false before Init, for null work, or if queuing throws. True means the work was
        // queued, not that it ran. Exceptions from the work are logged on the UI thread as
        // start_failed with the type name.
        if (d == null || work == null) return false;
        try
        {
            d.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    SolrivelHostLog.Write("start_failed", ex.GetType().Name);
                }
            }));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
