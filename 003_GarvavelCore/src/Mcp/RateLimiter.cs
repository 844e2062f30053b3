/*
 * Sliding-window limiter: each accepted call enqueues its timestamp and stale timestamps are
 * dropped from the front. A call is refused while MaxCards timestamps remain inside the window.
 */
using System.Collections.Generic;

namespace Garvavel.Core.Mcp
{
    /// <summary>Rate-limits approval cards: at most 3 in any 60 s window.</summary>
    public sealed class RateLimiter
    {
        public const int MaxCards = 3;
        public const int WindowSeconds = 60;

        private readonly object _gate = new object();
        private readonly Queue<long> _taken = new Queue<long>();

        public bool TryTake(long now)
        {
            lock (_gate)
            {
                // The front is the oldest entry because times are enqueued in call order. With
                // takes at 0, 10 and 20, a call at 59 is refused and not recorded; at 60 the first
                // entry leaves and the call is accepted.
                while (_taken.Count > 0 && now - _taken.Peek() >= WindowSeconds)
                {
                    _taken.Dequeue();
                }
                if (_taken.Count >= MaxCards)
                {
                    return false;
                }
                _taken.Enqueue(now);
                return true;
            }
        }

        public int Taken(long now)
        {
            lock (_gate)
            {
                var n = 0;
                // Counts without pruning the queue, using the same under-WindowSeconds rule as
                // TryTake.
                foreach (var t in _taken)
                {
                    if (now - t < WindowSeconds)
                    {
                        n++;
                    }
                }
                return n;
            }
        }
    }
}
