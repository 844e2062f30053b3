/*
 * Checks a tool id against a fixed list, then queues the opener for that id on the API queue and
 * returns success without waiting. A failure in the queued work is only logged by exception type,
 * while an exception thrown during queueing becomes a failure result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using VitSchedules.Core.Contracts;

namespace Garvavel.Revit2024.Solrivel
{
    // Revit-side ISolrivelToolOpenShell: queues the requested tool to open on the
    // add-in API thread and replies before it appears.
    internal sealed class SolrivelToolOpenShell : ISolrivelToolOpenShell
    {
        internal const string UnavailableKey = "solrivel.toolopen.unavailable";

        internal static readonly string[] HostIds = { "dwg_editor", "office", "issue_report" };

        private readonly SolrivelApiQueue _queue;
        private readonly Action<string> _openOnApiThread;

        public SolrivelToolOpenShell(SolrivelApiQueue queue, Action<string> openOnApiThread)
        {
            _queue = queue ?? throw new ArgumentNullException(nameof(queue));
            _openOnApiThread = openOnApiThread ?? throw new ArgumentNullException(nameof(openOnApiThread));
        }

        public Result<Unit> OpenTool(string openId)
        {
            // Array.IndexOf uses ordinal, case-sensitive string equality, so a variant such as
            // "Office", or a null id, is rejected as unknown_id with an empty message before
            // anything is queued.
            if (Array.IndexOf(HostIds, openId) < 0) return Result.Failure(UnavailableKey, "", "unknown_id");
            try
            {
                var open = _openOnApiThread;
                // The id is copied into a local so the queued lambda captures that value.
                var id = openId;
                _queue.Run(() => { open(id); return 0; }, CancellationToken.None)
                      .ContinueWith(t => SolrivelHostLog.Write("toolopen_failed", t.Exception?.GetBaseException().GetType().Name ?? "Unknown"),
                          CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
                return Result.Success();
            }
            catch (Exception ex)
            {
                SolrivelHostLog.Write("toolopen_failed", ex.GetType().Name);
                return Result.Failure(UnavailableKey, "", ex.GetType().Name);
            }
        }
    }
}
