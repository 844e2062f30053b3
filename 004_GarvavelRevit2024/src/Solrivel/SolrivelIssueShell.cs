/*
 * Queues the issue report opener on the API queue and returns success at once, without waiting for
 * the queued work to run. If the queued work fails, the fault is logged later by exception type
 * only. Only an exception thrown while queueing becomes a failure result, which carries a
 * localized message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using VitSchedules.Core.Contracts;

namespace Garvavel.Revit2024.Solrivel
{
    // Revit-side ISolrivelIssueShell: queues the opening of the issue report form on
    // the add-in API thread and replies before the form appears.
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
                // The continuation runs on the default scheduler only when the task faults. It
                // logs the type name of the base exception, or Unknown when there is none.
                _queue.Run(() => { open(); return 0; }, CancellationToken.None)
                      .ContinueWith(t => SolrivelHostLog.Write("issue_failed", t.Exception?.GetBaseException().GetType().Name ?? "Unknown"),
                          CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
                return Result.Success();
            }
            catch (Exception ex)
            {
                SolrivelHostLog.Write("issue_failed", ex.GetType().Name);
                return Result.Failure(UnavailableKey, VitSchedules.Core.Infra.L.T(UnavailableKey), ex.GetType().Name);
            }
        }
    }
}
