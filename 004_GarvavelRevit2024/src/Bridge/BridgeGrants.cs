using System;
using System.Collections.Generic;

namespace Garvavel.Revit2024.Bridge
{
    /// <summary>
    /// The grant and memory state.
    /// <para>A declined id is spent. A spent id is never re-offered.</para>
    /// </summary>
    internal sealed class BridgeGrants
    {
        /// <summary>
        /// An approval is good for 120 seconds from the grant, e.g. granted at t=1000, it runs up
        /// to t=1120.
        /// </summary>
        public const int ValiditySeconds = 120;
        /// <summary>
        /// An unanswered request is swept and spent after 600 seconds of waiting.
        /// </summary>
        public const int PendingSeconds = 600;

        private readonly object _gate = new object();
        // Keyed by the <c>id</c> the assistant sends on every retry. Ordinal because
        // nothing here is human text.
        private readonly Dictionary<string, Pending> _pending =
            new Dictionary<string, Pending>(StringComparer.Ordinal);
        private readonly HashSet<string> _spent =
            new HashSet<string>(StringComparer.Ordinal);

        public void Open(string id, string hash, long now)
        {
            lock (_gate)
                _pending[id] = new Pending { Since = now, Hash = hash ?? "" };
        }

        public void Grant(string id, string hash, long now)
        {
            lock (_gate)
            {
                // A spent id can never be revived by a late grant.
                if (_spent.Contains(id)) return;
                Pending p;
                if (!_pending.TryGetValue(id, out p))
                    _pending[id] = p = new Pending { Since = now, Hash = hash ?? "" };
                // A grant for a different payload is ignored, so Approved is
                // never observable without this request's hash.
                if (!string.Equals(p.Hash, hash, StringComparison.Ordinal)) return;
                p.GrantedUntil = now + ValiditySeconds;
                p.Declined = false;
            }
        }

        public void Decline(string id)
        {
            lock (_gate)
            {
                Pending p;
                if (_pending.TryGetValue(id, out p)) p.Declined = true;
                else _pending[id] = new Pending { Declined = true };
            }
        }

        public bool IsSpent(string id)
        {
            lock (_gate) return _spent.Contains(id);
        }

        internal Verdict Judge(string id, string hash, long now)
        {
            lock (_gate)
            {
                // Sweeping first means an id that timed out is already spent when it is checked
                // below.
                Sweep(now);

                if (_spent.Contains(id)) return Verdict.Replayed;

                Pending p;
                if (!_pending.TryGetValue(id, out p)) return Verdict.New;

                if (p.Declined) { _pending.Remove(id); _spent.Add(id); return Verdict.Declined; }

                // The same id with a different args hash is treated as a replay, and the entry is
                // not spent.
                if (!string.Equals(p.Hash, hash, StringComparison.Ordinal)) return Verdict.Replayed;

                // Do not spend on mismatch; after approval/expiry the entry is spent.
                if (p.GrantedUntil == 0) return Verdict.Waiting;

                _pending.Remove(id); _spent.Add(id);
                // The entry is spent either way, so one approval runs at most once.
                return now <= p.GrantedUntil ? Verdict.Approved : Verdict.Expired;
            }
        }

        /// <summary>Forget a request nobody answered. Called under the lock.</summary>
        private void Sweep(long now)
        {
            List<string> gone = null;
            foreach (var kv in _pending)
                if (kv.Value.GrantedUntil == 0 && !kv.Value.Declined && now - kv.Value.Since > PendingSeconds)
                { if (gone == null) gone = new List<string>(); gone.Add(kv.Key); }
            if (gone != null)
                foreach (var id in gone) { _pending.Remove(id); _spent.Add(id); }
        }

        private sealed class Pending
        {
            public long Since;
            public long GrantedUntil;
            public bool Declined;
            public string Hash = "";
        }

        internal enum Verdict { New, Waiting, Approved, Expired, Declined, Replayed }
    }
}
