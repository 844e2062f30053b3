using System.Collections.Generic;

namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// Bounded in-memory outbox for telemetry events: drops the oldest at the cap and
    /// never blocks.
    /// </summary>
    public sealed class SendQueue
    {
        private readonly object _gate = new object();
        private readonly Queue<string> _q = new Queue<string>();
        private readonly int _max;
        private int _epoch;

        public SendQueue(int maxDepth)
        {
            // A depth below 1 is raised to 1, so Enqueue always keeps at least the newest item.
            _max = maxDepth < 1 ? 1 : maxDepth;
        }

        public int Count { get { lock (_gate) return _q.Count; } }

        /// <summary>
        /// Monotonic change counter, bumped by every Drop(). Together with
        /// <see cref="IsCurrent"/> it lets a consumer detect that the queue was cleared
        /// while a network call was in flight.
        /// </summary>
        public int Epoch { get { lock (_gate) return _epoch; } }

        public void Enqueue(string item)
        {
            lock (_gate)
            {
                // At the cap the oldest event is discarded before adding, so a full queue never
                // grows or waits.
                if (_q.Count >= _max) _q.Dequeue();   // drop oldest, never block
                _q.Enqueue(item);
            }
        }

        public string Peek(out int epoch)
        {
            lock (_gate)
            {
                // The epoch is read under the same lock as the head, so a consumer can later tell
                // whether a Drop happened since this peek.
                epoch = _epoch;
                return _q.Count == 0 ? null : _q.Peek();
            }
        }

        public bool IsCurrent(int epoch)
        {
            lock (_gate) return epoch == _epoch;
        }

        /// <summary>
        /// Dequeue only if <paramref name="sent"/> is still the head AND reference-equal,
        /// so a consumer never removes an event it did not actually send.
        /// </summary>
        public bool TryDequeueIf(string sent)
        {
            lock (_gate)
            {
                // Reference equality, not string equality, so an identical event body enqueued
                // later is never removed in place of the one sent.
                if (_q.Count == 0 || !ReferenceEquals(_q.Peek(), sent)) return false;
                _q.Dequeue();
                return true;
            }
        }

        public List<string> Snapshot()
        {
            // A copy is returned so callers can iterate or persist it without holding the lock.
            lock (_gate) return new List<string>(_q);
        }

        /// <summary>Drop everything without sending.</summary>
        public void Drop()
        {
            lock (_gate)
            {
                _q.Clear();
                // Bumping the epoch lets an in-flight sender see its peeked item belongs to a
                // cleared queue and must not be acted on.
                _epoch++;
            }
        }
    }
}
