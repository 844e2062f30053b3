using System;
using System.Threading.Tasks;
using VitSchedules.Core.Contracts;
using VitSchedules.Core.Infra;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The tool-open host edge for the status-bar icons: the open runs on the API thread
    /// through this bundle's API-thread queue. A faulted task logs the thrown type name
    /// (the inner exception when present).
    /// </summary>
    internal sealed class SolrivelToolOpenShell : ISolrivelToolOpenShell
    {
        internal const string UnavailableKey = "solrivel.toolopen.unavailable";
        /// <summary>The ids this host wires.</summary>
        internal static readonly string[] HostIds = new[] { "dwg_editor", "office", "issue_report" };

        private readonly SolrivelApiQueue _queue;
        private readonly Action<string> _openOnApiThread;

        public SolrivelToolOpenShell(SolrivelApiQueue queue, Action<string> openOnApiThread)
        {
            _queue = queue ?? throw new ArgumentNullException(nameof(queue));
            _openOnApiThread = openOnApiThread ?? throw new ArgumentNullException(nameof(openOnApiThread));
        }

        public Result<Unit> OpenTool(string openId)
        {
            // Ids are matched exactly, case included, against the three wired ids.
            if (Array.IndexOf(HostIds, openId) < 0)
                return Result.Failure(UnavailableKey, "", "unknown_id");
            try
            {
                var open = _openOnApiThread;
                var id = openId;
                var task = _queue.Run(() => { open(id); return 0; }, System.Threading.CancellationToken.None);
                // This and the catch below write "toolopen_failed". Write returns without writing
                // any code outside the closed set.
                task.ContinueWith(
                    t => { SolrivelHostLog.Write("toolopen_failed", t.Exception?.GetBaseException().GetType().Name ?? "Unknown"); },
                    System.Threading.CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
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
