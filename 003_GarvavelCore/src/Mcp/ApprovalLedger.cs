/*
 * Records one-shot approval answers keyed by source plus request hash. Grant stores a deadline
 * ValiditySeconds ahead, and TryConsume removes that grant and reports whether it was still in
 * time. Decline and WasDeclined do the same for refusals, without a clock. Grant and Decline each
 * clear the opposite answer for the key, so the latest answer wins, and every method takes one
 * lock that covers both collections.
 */
using System;
using System.Collections.Generic;

namespace Garvavel.Core.Mcp
{
    /// <summary>
    /// Holds a user's Allow or Deny answer for a short while, keyed by the source and the
    /// request hash. A grant is used once and expires after <see cref="ValiditySeconds"/>.
    /// </summary>
    public sealed class ApprovalLedger
    {
        public const int ValiditySeconds = 120;

        private readonly object _gate = new object();
        private readonly Dictionary<string, long> _granted = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly HashSet<string> _declined = new HashSet<string>(StringComparer.Ordinal);

        private static string Key(string source, string hash)
        {
            // An empty or null hash yields no key, so every public method turns it into a no-op or
            // false; a null source simply concatenates as empty.
            return string.IsNullOrEmpty(hash) ? null : source + "\n" + hash;
        }

        public void Grant(string source, string hash, long now)
        {
            var key = Key(source, hash);
            if (key == null)
            {
                return;
            }
            lock (_gate)
            {
                _granted[key] = now + ValiditySeconds;
                _declined.Remove(key);
            }
        }

        public bool TryConsume(string source, string hash, long now)
        {
            var key = Key(source, hash);
            if (key == null)
            {
                return false;
            }
            lock (_gate)
            {
                long deadline;
                if (!_granted.TryGetValue(key, out deadline))
                {
                    return false;
                }
                // The grant is removed before the deadline check, so an expired grant is also
                // discarded. A grant at now=1000 gives a deadline of 1120: consuming at 1120
                // succeeds, at 1121 it fails and the grant is gone.
                _granted.Remove(key);
                return now <= deadline;
            }
        }

        public void Decline(string source, string hash)
        {
            var key = Key(source, hash);
            if (key == null)
            {
                return;
            }
            lock (_gate)
            {
                _declined.Add(key);
                _granted.Remove(key);
            }
        }

        public bool WasDeclined(string source, string hash)
        {
            var key = Key(source, hash);
            if (key == null)
            {
                return false;
            }
            lock (_gate)
            {
                // HashSet.Remove both reports presence and clears it, so a decline is reported
                // only once.
                return _declined.Remove(key);
            }
        }
    }
}
