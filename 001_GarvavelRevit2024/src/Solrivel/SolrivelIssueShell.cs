using System;
using System.Threading.Tasks;
using VitSchedules.Core.Contracts;
using VitSchedules.Core.Infra;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The Issue Report button's host edge: the open runs on the API thread through this
    /// bundle's API-thread queue. A fault is logged by its type name only; the pane sees
    /// one neutral "not available" string.
    /// </summary>
    internal sealed class SolrivelIssueShell : ISolrivelIssueShell
    {
        internal const string UnavailableKey = "solrivel.issue.unavailable";
        private readonly SolrivelApiQueue _queue;
        private readonly Action _openOnApiThread;

        public SolrivelIssueShell(SolrivelApiQueue queue, Action openOnApiThread)
        {
            _queue = queue ?? throw new ArgumentNullException(nameof(queue));
            _openOnApiThread = openOnApiThread ?? throw new ArgumentNullException(nameof(openOnApiThread));
        }

        public Result<Unit> OpenIssueReport()
        {
            try
            {
                var open = _openOnApiThread;
                // Returns success once the work is queued. A later fault is only logged and does
                // not reach the caller.
                var task = _queue.Run(() => { open(); return 0; }, System.Threading.CancellationToken.None);
                task.ContinueWith(
                    t => { SolrivelHostLog.Write("issue_failed", t.Exception?.GetBaseException().GetType().Name ?? "Unknown"); },
                    System.Threading.CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
                return Result.Success();
            }
            catch (Exception ex)
            {
                SolrivelHostLog.Write("issue_failed", ex.GetType().Name);
                return Result.Failure(UnavailableKey, L.T(UnavailableKey), ex.GetType().Name);
            }
        }
    }
}
