using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The one road from an MCP caller's thread onto Revit's API thread.
    ///
    /// <list type="bullet">
    /// <item>Work is queued and the API thread is asked to drain it by raising an event.</item>
    /// <item>A raise that fails or returns false would leave queued items unresolved forever,
    ///       so every item still queued at that point is failed with
    ///       <see cref="SolrivelRevitBusyException"/>, which the caller may retry.</item>
    /// </list>
    /// </summary>
    internal sealed class SolrivelApiQueue
    {
        private readonly object _gate = new object();
        private readonly Queue<IItem> _items = new Queue<IItem>();
        private ISolrivelApiThread _thread;

        public SolrivelApiQueue(ISolrivelApiThread thread = null)
        {
            _thread = thread;
        }

        /// <summary>Late binding, because the external event is created after the queue.</summary>
        public void Attach(ISolrivelApiThread thread)
        {
            lock (_gate) { _thread = thread; }
        }

        public int Pending
        {
            get { lock (_gate) { return _items.Count; } }
        }

        public Task<T> Run<T>(Func<T> work, CancellationToken ct)
        {
            if (work == null) throw new ArgumentNullException(nameof(work));
            var item = new Item<T>(work, ct);
            lock (_gate) { _items.Enqueue(item); }
            RaiseOrFail();
            return item.Source.Task;
        }

        /// <summary>Called on Revit's API thread by the external event handler.</summary>
        public void Drain()
        {
            List<IItem> batch;
            lock (_gate)
            {
                // Swapped out under the lock and run outside it, so work may enqueue more without
                // deadlocking.
                batch = new List<IItem>(_items);
                _items.Clear();
            }

            foreach (IItem item in batch) item.Execute();

            bool more;
            lock (_gate) { more = _items.Count > 0; }
            // Items added while the batch ran get one more raise instead of waiting for the next
            // Run.
            if (more) RaiseOrFail();
        }

        private void RaiseOrFail()
        {
            ISolrivelApiThread thread;
            lock (_gate) { thread = _thread; }

            bool raised = false;
            if (thread != null)
            {
                try { raised = thread.Raise(); }
                catch (Exception) { raised = false; }
            }

            // Otherwise the queue is flushed, failing items from other callers too, since none of
            // them would be drained.
            if (raised) return;

            List<IItem> stranded;
            lock (_gate)
            {
                stranded = new List<IItem>(_items);
                _items.Clear();
            }
            foreach (IItem item in stranded) item.Fail(new SolrivelRevitBusyException());
        }

        private interface IItem
        {
            void Execute();
            void Fail(Exception error);
        }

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
                // Cancelling completes the task at once, even while the item still sits in the
                // queue; Execute later sees the token and skips the work.
                if (ct.CanBeCanceled) _reg = ct.Register(() => Source.TrySetCanceled(ct));
            }

            public void Execute()
            {
                try
                {
                    // Checked on the API thread, so cancelled work never touches the model.
                    if (_ct.IsCancellationRequested) { Source.TrySetCanceled(_ct); return; }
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
