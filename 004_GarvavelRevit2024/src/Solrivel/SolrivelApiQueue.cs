using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// Wraps a single Revit external-event handler with isolated queue state.
    /// <para>All work is buffered, the event is raised on every <c>Run</c>, and every
    /// queued item is drained inside a single handler execution. Callers use standard
    /// TPL <c>async/await</c> while the actual execution is marshalled onto the Revit
    /// API thread.</para>
    /// </summary>
    internal sealed class SolrivelApiQueue
    {
        // Mutable: the owner re-Attaches a fresh thread when the handler must be rebuilt.
        // Outside that window it is written once and read thereafter.
        private ISolrivelApiThread _thread;
        private readonly object _gate = new object();
        private readonly Queue<IItem> _items = new Queue<IItem>();

        public SolrivelApiQueue(ISolrivelApiThread thread = null) { _thread = thread; }

        /// <summary>Points the queue at a new handler. Only legal with no request in
        /// flight — rebinding under a parked dispatch would strand its thread.</summary>
        public void Attach(ISolrivelApiThread thread)
        {
            // The lock only makes the swap visible. It does not wait for in-flight work.
            lock (_gate) _thread = thread;
        }

        /// <summary>Number of work items waiting to run.</summary>
        public int Pending { get { lock (_gate) return _items.Count; } }

        /// <summary>
        /// Enqueues a function to run on the Revit API thread and returns a Task for its result.
        /// <para>The task completes only after the handler has executed the work during a Revit idle cycle.
        /// Cancellation prevents the work from starting but cannot abort it once it has reached the Revit API thread.</para>
        /// </summary>
        public Task<T> Run<T>(Func<T> work, CancellationToken ct)
        {
            if (work == null) throw new ArgumentNullException("work");
            var item = new Item<T>(work, ct);
            // The item is queued before raising, so if the raise fails, RaiseOrFail fails this
            // item too.
            lock (_gate) _items.Enqueue(item);
            RaiseOrFail();
            return item.Source.Task;
        }

        /// <summary>
        /// Executes every queued item as a single batch. Called exactly once per
        /// handler invocation. Items added while the batch ran raise the event again.
        /// </summary>
        public void Drain()
        {
            List<IItem> batch;
            // The queue is snapshotted and the lock released before running, so work can call Run
            // again without deadlocking.
            lock (_gate) { batch = new List<IItem>(_items); _items.Clear(); }
            // Each Execute catches its own errors, so one failing item does not stop the rest of
            // the batch.
            foreach (var item in batch) item.Execute();

            // Items may have been added between the snapshot and now.
            bool more;
            lock (_gate) more = _items.Count > 0;
            // Anything queued during the batch gets its own raise, so it is not left waiting for
            // an unrelated event.
            if (more) RaiseOrFail();
        }

        /// <summary>
        /// Raises the external event. If there is no handler, or raising fails,
        /// every queued item is failed with <see cref="SolrivelRevitBusyException"/>.
        /// </summary>
        private void RaiseOrFail()
        {
            ISolrivelApiThread thread;
            // The handler is read under the lock, but Raise is called outside it, because Raise
            // may enter host code.
            lock (_gate) thread = _thread;

            var raised = false;
            if (thread != null)
                try { raised = thread.Raise(); }
                catch (Exception) { raised = false; }

            if (raised) return;

            List<IItem> stranded;
            // A failed raise fails every queued item, including other callers' items, since
            // nothing will drain them.
            lock (_gate) { stranded = new List<IItem>(_items); _items.Clear(); }
            foreach (var item in stranded) item.Fail(new SolrivelRevitBusyException());
        }

        /// <summary>A unit of work. Type-erased so the queue holds one heterogeneous type.</summary>
        private interface IItem
        {
            void Execute();
            void Fail(Exception error);
        }

        /// <summary>Bridges Func&lt;T&gt; to a Task&lt;T&gt;, executing it on the Revit API thread.</summary>
        private sealed class Item<T> : IItem
        {
            private readonly Func<T> _work;
            private readonly CancellationToken _ct;
            private readonly CancellationTokenRegistration _reg;
            public readonly TaskCompletionSource<T> Source =
                new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

            public Item(Func<T> work, CancellationToken ct)
            {
                _work = work;
                _ct = ct;
                if (ct.CanBeCanceled)
                    _reg = ct.Register(() => Source.TrySetCanceled(ct));
            }

            public void Execute()
            {
                try
                {
                    if (_ct.IsCancellationRequested) { Source.TrySetCanceled(_ct); return; }
                    // TrySet is used because cancellation may already have completed the task.
                    Source.TrySetResult(_work());
                }
                catch (OperationCanceledException) { Source.TrySetCanceled(); }
                catch (Exception e) { Source.TrySetException(e); }
                finally { _reg.Dispose(); }
            }

            public void Fail(Exception error)
            {
                Source.TrySetException(error);
                _reg.Dispose();
            }
        }
    }
}
