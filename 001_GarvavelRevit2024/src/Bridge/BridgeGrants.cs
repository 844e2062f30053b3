using System;
using System.Collections.Generic;

namespace Garvavel.Revit2024.Bridge
{
    /// <summary>
    /// The approval dance for one gated request id.
    ///
    /// The bridge is stateless line-by-line, so a held request spans two of them:
    /// <list type="number">
    /// <item>A gated request arrives without a grant. The dance is <see cref="Open"/>ed.</item>
    /// <item>The panel paints its card.</item>
    /// <item>The host grants, declines, or times out. Each re-sends the same line.</item>
    /// <item>A grant arriving with no dance open still records a grant for that id and hash.</item>
    /// </list>
    ///
    /// The dance is keyed by id but bound to the hash, so a grant for one request cannot be
    /// replayed against a different one that reused the id.
    /// </summary>
    internal sealed class BridgeGrants
    {
        private sealed class Pending
        {
            public string Hash      = "";
            public long   Since;
            public long   GrantedUntil;   // 0 = not granted yet
            public bool   Declined;
        }

        private readonly object _gate = new object();
        private readonly Dictionary<string, Pending> _pending =
            new Dictionary<string, Pending>(StringComparer.Ordinal);
        private readonly HashSet<string> _spent = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>How long a GRANT stays spendable once the user clicks it.</summary>
        public const int ValiditySeconds = 120;

        /// <summary>
        /// How long a dance may sit unanswered before it is abandoned.
        ///
        /// This is a backstop; the panel owns the user-facing decline timeout. Generous because
        /// this counts from when the line arrived, not from when the card was painted.
        /// </summary>
        public const int PendingSeconds = 600;

        /// <summary>Open a dance for a request about to be held. Idempotent.</summary>
        public void Open(string id, string hash, long now)
        {
            lock (_gate)
            {
                // Replaces any earlier entry for the id, resetting its grant, decline and start
                // time.
                _pending[id] = new Pending { Hash = hash ?? "", Since = now };
            }
        }

        /// <summary>Record a grant from the panel. Returns immediately.</summary>
        public void Grant(string id, string hash, long now)
        {
            lock (_gate)
            {
                // A spent id is never revived, so a grant that arrives after its run cannot
                // authorise the line a second time.
                if (_spent.Contains(id)) return;   // already used — a replay is not a grant
                if (!_pending.TryGetValue(id, out Pending p))
                {
                    // Nothing pending: the request finished, or never arrived in this shape.
                    p = new Pending { Hash = hash ?? "", Since = now };
                    // A grant that arrives before the held line is kept, so the next Judge with
                    // the matching hash approves.
                    _pending[id] = p;
                }
                // Only the hash recorded first for the id can be granted; a different hash leaves
                // the entry untouched.
                if (!string.Equals(p.Hash, hash, StringComparison.Ordinal)) return; // a grant for a different request
                p.GrantedUntil = now + ValiditySeconds;
                // A grant made after a decline cancels it, as long as Judge has not yet consumed
                // that decline.
                p.Declined = false;
            }
        }

        /// <summary>Record a decline. Omitting this is the safe default — silence never runs anything.</summary>
        public void Decline(string id)
        {
            lock (_gate)
            {
                // A decline stored with no pending entry has an empty hash, but Judge checks
                // Declined before it compares hashes, so it still refuses.
                if (_pending.TryGetValue(id, out Pending p)) p.Declined = true;
                else _pending[id] = new Pending { Declined = true };
            }
        }

        /// <summary>Has this id already been spent? Used to refuse a replay before re-prompting.</summary>
        public bool IsSpent(string id)
        {
            lock (_gate) { return _spent.Contains(id); }
        }

        /// <summary>The verdict the host needs, without side effects for the wait cases.</summary>
        internal Verdict Judge(string id, string hash, long now)
        {
            lock (_gate)
            {
                // Stale unanswered entries are moved to spent first, so an abandoned id reads as
                // Replayed rather than New.
                Sweep(now);
                if (_spent.Contains(id)) return Verdict.Replayed;
                if (!_pending.TryGetValue(id, out Pending p)) return Verdict.New;
                if (p.Declined)
                {
                    _pending.Remove(id);
                    _spent.Add(id);
                    return Verdict.Declined;
                }
                // Same id with different arguments is refused and leaves the pending entry in
                // place for the real request.
                if (!string.Equals(p.Hash, hash, StringComparison.Ordinal)) return Verdict.Replayed;
                if (p.GrantedUntil == 0) return Verdict.Waiting;
                _pending.Remove(id);
                _spent.Add(id);
                // Expired still spends the id, so a late retry gets Replayed and has to start with
                // a new id.
                return now <= p.GrantedUntil ? Verdict.Approved : Verdict.Expired;
            }
        }

        private void Sweep(long now)
        {
            List<string> stale = null;
            foreach (var kv in _pending)
            {
                // Granted or declined entries are never swept; Judge alone consumes them.
                if (kv.Value.GrantedUntil == 0 && !kv.Value.Declined && now - kv.Value.Since > PendingSeconds)
                    (stale ?? (stale = new List<string>())).Add(kv.Key);
            }
            // Swept ids are marked spent, so a stale request cannot open a second dance under the
            // same id.
            if (stale != null) foreach (var k in stale) { _pending.Remove(k); _spent.Add(k); }
        }

        internal enum Verdict { New, Waiting, Approved, Expired, Declined, Replayed }
    }
}
