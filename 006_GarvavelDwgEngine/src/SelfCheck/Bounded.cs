using System;
using System.Diagnostics;
using System.Threading;

namespace Garvavel.DwgEngine.SelfCheck
{
    /// <summary>
    /// A read that must never block: run it on a thread of its own and return its
    /// result, an exception, or <see cref="BoundedStatus.TimedOut"/> at the limit.
    ///
    /// A runaway read cannot be stopped any other way — the worker is aborted at the
    /// limit, and only joined afterwards when that is quick, so the call always
    /// returns. The thread carries a 16 MB stack so a deep decode of a large file
    /// cannot overflow it.
    /// </summary>
    public sealed class BoundedResult<T>
    {
        public BoundedStatus Status;
        public T Value;
        public Exception Error;
        public TimeSpan Elapsed;
        /// <summary>True unless a timed-out worker could not be joined within the
        /// wait; then it is abandoned and, being a background thread, dies with
        /// the process.</summary>
        public bool WorkerStopped = true;
        public bool Ok { get { return Status == BoundedStatus.Completed; } }
    }

    public static class Bounded
    {
        /// <summary>The per-object limit — five seconds.</summary>
        public static readonly TimeSpan RecordDecodeLimit = TimeSpan.FromSeconds(5);

        public static BoundedResult<T> Run<T>(Func<T> work, TimeSpan limit)
        {
            var res = new BoundedResult<T>();
            var sw = Stopwatch.StartNew();
            object gate = new object();
            bool timedOut = false, done = false;
            var t = new Thread(() =>
            {
                T v = default(T);
                Exception err = null;
                try { v = work(); }
                catch (ThreadAbortException)
                {
                    // ResetAbort keeps the abort from spreading further; the result stays
                    // TimedOut, which the caller already set.
                    Thread.ResetAbort();
                    return;
                }
                catch (Exception ex) { err = ex; }
                lock (gate)
                {
                    // The caller marked the run timed out under the same lock, so a late result
                    // must not overwrite it.
                    if (timedOut) return;   // too late, the caller has given up
                    done = true;
                    if (err != null) { res.Error = err; res.Status = BoundedStatus.Faulted; }
                    else { res.Value = v; res.Status = BoundedStatus.Completed; }
                }
            }, 16 * 1024 * 1024);   // 16 MB stack for the recursive decode
            t.IsBackground = true;
            t.Name = "vde-bounded";
            t.Start();
            t.Join(limit);
            bool finished;
            lock (gate)
            {
                finished = done;
                // The status is decided under the lock, so a worker finishing right at the limit
                // is either counted done or ignored, never both.
                if (!finished) { timedOut = true; res.Status = BoundedStatus.TimedOut; }
            }
            if (!finished)
            {
                try { t.Abort(); } catch { }
                // The caller waits at most 2 seconds more for the abort, so a stuck worker delays
                // it by no more than limit plus 2 seconds.
                res.WorkerStopped = t.Join(TimeSpan.FromSeconds(2));
            }
            res.Elapsed = sw.Elapsed;
            return res;
        }
    }
}
