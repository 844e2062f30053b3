using System;
using System.Collections.Generic;
using System.IO;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.State;

namespace Garvavel.Core.Licensing
{
    /// <summary>
    /// The trial counter, kept in three places: user AppData, the registry, and a ProgramData file
    /// tagged with this machine's fingerprint.
    ///
    /// Reads merge by max, writes go everywhere, and a place that is missing, unreadable or behind
    /// is rewritten from the merged value. Every read-modify-write runs under an in-process lock
    /// and a machine-wide named mutex.
    /// </summary>
    public static class TrialStore
    {
        /// <summary>
        /// Test seam for the mutex name, so a test can keep its files apart from the machine-wide lock.
        /// Left null, the real name is used.
        /// </summary>
        public static string MutexNameOverride;
        /// <summary>
        /// Local\ scopes the mutex to the current session, so windows in one session share it.
        /// </summary>
        private const string MutexName = @"Local\GarvavelTrial";

        /// <summary>
        /// The three places. A place or path override replaces them for tests.
        /// </summary>
        private static ITrialPlace[] Places()
        {
            // A place override wins over a path override; both win over the real places.
            if (PlacesOverride != null) return PlacesOverride;
            if (PathOverride != null)
            {
                // Copied into a local so the lambda keeps this path even if the field changes
                // later.
                var p = PathOverride;
                return new ITrialPlace[] { new TrialFilePlace("appdata", () => p),
                    PathOverrideB, PathOverrideC };
            }
            // The array is built once and cached; a race may build it twice, which only repeats
            // the same construction.
            ITrialPlace[] real = _real;
            if (real == null)
            {
                real = new ITrialPlace[]
                {
                    new TrialFilePlace("appdata", () => Path.Combine(UserDataRoot.AppData(), "Garvavel", "trial.dat")),
                    new TrialRegistryPlace(),
                    new TrialFilePlace("programdata", () => Path.Combine(UserDataRoot.CommonAppData(), "Garvavel", "trial-" + Fp12() + ".dat")),
                };
                _real = real;
            }
            return real;
        }
        private static volatile string _fp12;
        private static ITrialPlace[] _real;
        /// <summary>
        /// The fingerprint label is cached after the first success; a failure returns "nofp"
        /// without caching, so a later call retries.
        /// </summary>
        private static string Fp12()
        {
            var f = _fp12;
            if (f != null) return f;
            try { return _fp12 = MachineFingerprint.ShortLabel(MachineFingerprint.Compute()); }
            catch { return "nofp"; }
        }

        /// <summary>Test seam: replaces the real three places.</summary>
        public static ITrialPlace[] PlacesOverride;
        /// <summary>Test seam for the event stream. Left null, events go to the program log.</summary>
        public static Action<string, string> Log;

        /// <summary>
        /// A pair credit lives at most 600 seconds after its grant.
        /// </summary>
        public const int PairCreditSeconds = 600;
        public static Func<long> NowOverride;
        /// <summary>Serialises every read-modify-write within this process; the named mutex does so across processes.</summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Wait bound for the machine-wide mutex, in milliseconds.
        /// </summary>
        public static int LockTimeoutMs = 3000;

        public static string PathOverride;

        /// <summary>The side-effect-free read of the highest count. <c>0</c> when nothing could be read.</summary>
        public static int Peek() => PeekOrNull() ?? 0;

        public static int? PeekOrNull()
        {
            try
            {
                // Outside the test seams, the ProgramData place is skipped until the fingerprint
                // has been computed, so this read never computes it.
                bool fast = PlacesOverride == null && PathOverride == null;
                var places = Places();
                int best = 0;
                bool any = false;
                for (int i = 0; i < places.Length; i++)
                {
                    // Index 2 is the ProgramData place, whose path needs the fingerprint.
                    if (fast && i == 2 && _fp12 == null) continue;
                    string text;
                    try
                    {
                        // A quiet read that returns false counts as nothing read, not as an empty
                        // place.
                        if (places[i] is ITrialQuietRead q) { if (!q.TryReadQuiet(out text)) continue; }
                        else text = places[i].Read();
                    }
                    catch { continue; }
                    // Any readable place, even one that fails to parse, makes the result 0 rather
                    // than null.
                    any = true;
                    var r = Parse(text);
                    if (r.Valid && r.Uses > best) best = r.Uses;
                }
                return any ? (int?)best : null;
            }
            catch { return null; }
        }
        private static void Event(string kind, string detail)
        {
            try
            {
                if (Log != null) Log(kind, detail);
                else GarvavelLog.Write("license.trial." + kind, detail);
            }
            catch { }
        }
        /// <summary>
        /// Returns fallback when body throws, or when the wait times out on a write; a read that
        /// times out still runs body without the mutex.
        /// </summary>
        private static T Locked<T>(Func<T> body, T fallback, bool write = false, Action onTimeout = null)
        {
            lock (Gate)
            {
                System.Threading.Mutex mutex = null;
                bool held = false, gaveUp = false;
                try
                {
                    try
                    {
                        mutex = new System.Threading.Mutex(false, MutexNameOverride ?? MutexName);
                        held = mutex.WaitOne(LockTimeoutMs);
                        gaveUp = !held;
                    }
                    catch (System.Threading.AbandonedMutexException) { held = true; }
                    catch { }
                    if (gaveUp && write)
                    {
                        Event("lock_timeout", "another window held the counter lock for " + LockTimeoutMs + " ms; nothing written");
                        LicDiag.Err("trial",
                            "lock",
                            DiagReason.lock_timeout,
                            null);
                        if (onTimeout != null) onTimeout();
                        return fallback;
                    }
                    // Also reached when the mutex could not be created; body then runs under the
                    // in-process lock only.
                    return body();
                }
                catch (Exception ex)
                {
                    LicDiag.Err("trial",
                        "lock",
                        DiagReason.trial_locked_fallback,
                        ex);
                    return fallback;
                }
                finally
                {
                    // Release only a mutex this thread holds: ReleaseMutex on an unowned mutex throws.
                    try { if (held) mutex?.ReleaseMutex(); } catch { }
                    try { mutex?.Dispose(); } catch { }
                }
            }
        }
        private struct Reading
        {
            public bool Present, Valid;
            public int Uses;
            public long LastSeen;
            public string CreditSha;
            public long CreditExp;
            public int CreditUses;
        }

        // The clock anchor (last_seen) rides the same places and the same max-merge as the counter.
        // 0 means the clock has never been seen.
        private static Reading Parse(string text)
        {
            // Null text (a failed or empty read) is not Present, so the place counts as missing.
            if (text == null) return default;
            var r = new Reading { Present = true };
            long u = Number(text, "uses");
            long ls = Number(text, "last_seen");
            // Present but with neither key is unreadable; it counts as damaged and gets rewritten.
            if (u < 0 && ls < 0) return r;
            r.Valid = true;
            // Clamped to 0..int.MaxValue; an absent uses (-1) with a valid last_seen reads as 0.
            r.Uses = (int)Math.Max(0, Math.Min(int.MaxValue, u));
            r.LastSeen = Math.Max(0, ls);
            string cs = Str(text, "pair_sha");
            long pe = Number(text, "pair_exp");
            long pu = Number(text, "pair_uses");
            // A credit needs a 64-character lowercase hex sha and both numbers present, else it is
            // dropped whole.
            if (cs != null && cs.Length == 64 && pe >= 0 && pu >= 0)
            { r.CreditSha = cs; r.CreditExp = pe; r.CreditUses = (int)Math.Min(int.MaxValue, pu); }
            return r;
        }

        // Reads a quoted lowercase hex value (a sha256); anything else reads as absent.
        private static string Str(string txt, string name)
        {
            int k = txt.IndexOf("\"" + name + "\"", StringComparison.Ordinal);
            if (k < 0) return null;
            k = txt.IndexOf(':', k);
            if (k < 0) return null;
            int a = txt.IndexOf('"', k + 1); if (a < 0) return null;
            int b = txt.IndexOf('"', a + 1); if (b < 0) return null;
            string v = txt.Substring(a + 1, b - a - 1);
            // Uppercase hex is rejected, so such a sha reads as absent.
            foreach (char c in v) if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f')) return null;
            return v;
        }

        // sha match && expiry within the window && not before last_seen && uses unchanged since the grant.
        private static bool CreditLive(Reading c, string sha, long now)
            => c.CreditSha != null && c.CreditSha == sha
               && c.CreditExp >= now && c.CreditExp <= now + PairCreditSeconds
               && c.CreditExp >= c.LastSeen
               && c.CreditUses == c.Uses;

        /// <summary>Reads a non-negative integer value for the key; <c>-1</c> when absent or malformed.</summary>
        private static long Number(string txt, string name)
        {
            int k = txt.IndexOf("\"" + name + "\"", StringComparison.Ordinal);
            if (k < 0) return -1;
            k = txt.IndexOf(':', k);
            if (k < 0) return -1;
            int s = k + 1;
            while (s < txt.Length && (txt[s] == ' ' || txt[s] == '\t')) s++;
            int e = s;
            while (e < txt.Length && char.IsDigit(txt[e])) e++;
            // Digits only, so a minus sign reads as absent; an overflowing run of digits also
            // gives -1.
            if (e <= s || !long.TryParse(txt.Substring(s, e - s), out long v)) return -1;
            return v;
        }

        private static string Doc(int uses, long lastSeen)
            => "{\"uses\":" + uses + ",\"last_seen\":" + lastSeen + "}";

        private static string Doc(int uses, long lastSeen, string creditSha, long creditExp, int creditUses)
        {
            if (creditSha == null) return Doc(uses, lastSeen);
            return "{\"uses\":" + uses + ",\"last_seen\":" + lastSeen
                 + ",\"pair_sha\":\"" + creditSha + "\",\"pair_exp\":" + creditExp
                 + ",\"pair_uses\":" + creditUses + "}";
        }

        private static string Keep(Reading cur, int uses, long lastSeen)
            => Doc(uses, lastSeen, cur.CreditSha, cur.CreditExp, cur.CreditUses);

        private static Reading ReadAndHeal(ITrialPlace[] places, bool report = true)
        {
            var read = new Reading[places.Length];
            var best = default(Reading);
            int bestI = -1;
            for (int i = 0; i < places.Length; i++)
            {
                read[i] = Parse(SafeRead(places[i]));
                if (read[i].Valid)
                {
                    // The first valid place wins ties, so bestI points at the lowest-index place
                    // holding the highest count.
                    if (bestI < 0 || read[i].Uses > best.Uses) { best.Uses = read[i].Uses; bestI = i; }
                }
                // The anchor merges by max across all places, valid or not, independently of the
                // count.
                if (read[i].LastSeen > best.LastSeen) best.LastSeen = read[i].LastSeen;
            }
            best.Present = true;

            // A pair credit counts only when every place holds the same one at the same count;
            // a partial credit is ignored.
            bool anyCreditAnywhere = false;
            // With no places there is no complete credit.
            bool credPairComplete = places.Length > 0;
            for (int k = 0; k < places.Length; k++)
            {
                if (read[k].CreditSha != null) anyCreditAnywhere = true;
                // Every place is compared against place 0, so one missing or differing copy voids
                // the credit.
                if (!read[k].Valid || read[k].CreditSha == null || read[k].Uses != read[0].Uses
                    || read[k].CreditSha != read[0].CreditSha || read[k].CreditExp != read[0].CreditExp
                    || read[k].CreditUses != read[0].CreditUses) credPairComplete = false;
            }
            if (credPairComplete)
            {
                best.CreditSha = read[0].CreditSha; best.CreditExp = read[0].CreditExp; best.CreditUses = read[0].CreditUses;
            }
            else if (anyCreditAnywhere) Event("pair_mismatch", "a pair credit is not in all places: ignored");

            // A place that is present but unreadable or behind the merged value counts as damaged.
            bool present = false, missing = false, damaged = false;
            foreach (Reading r in read)
            {
                if (r.Present) present = true; else missing = true;
                if (r.Present)
                {
                    if (!r.Valid || r.Uses < best.Uses || r.LastSeen < best.LastSeen) damaged = true;
                }
            }

            if (!report) return best;
            if (!present) { Event("all_missing", ""); return best; }
            // With no valid place, the source named is the first present one.
            if (missing) Event("restored", "source=" + places[bestI >= 0 ? bestI : FirstPresent(read)].Name);
            if (damaged) Event("mismatch", "");
            if (missing || damaged)
            {
                // Rewrite every place that is missing, unreadable or behind the merged value.
                string doc = Doc(best.Uses, best.LastSeen);
                for (int i = 0; i < places.Length; i++)
                    if (!read[i].Present || !read[i].Valid || read[i].Uses < best.Uses || read[i].LastSeen < best.LastSeen)
                        SafeWrite(places[i], doc);
            }
            return best;
        }
        private static int FirstPresent(Reading[] read)
        {
            for (int i = 0; i < read.Length; i++) if (read[i].Present) return i;
            return 0;
        }
        private static string SafeRead(ITrialPlace p)
        {
            try { return p.Read(); }
            catch (Exception ex)
            {
                LicDiag.Err("trial",
                    "store_read",
                    DiagReason.store_fail,
                    ex);
                return null;
            }
        }
        public static void ResetReportedFailuresForTests()
        {
            lock (ReportedFailures) ReportedFailures.Clear();
        }
        /// <summary>
        /// Returns whether the write landed. A place that cannot take the write is never fatal: it is
        /// left behind, heals from the others on a later read, and is reported once per place.
        /// </summary>
        private static bool SafeWrite(ITrialPlace p, string text)
        {
            try { p.Write(text); return true; }
            catch (Exception ex)
            {
                bool first;
                // Once per place name per process, so a persistently failing place does not flood
                // the log.
                lock (ReportedFailures) { first = ReportedFailures.Add(p.Name); }
                if (first)
                {
                    Event("store_fail", "place=" + p.Name);
                    LicDiag.Err("trial",
                        "store_write",
                        DiagReason.store_fail,
                        ex);
                }
                return false;
            }
        }
        /// <summary>
        /// The gate's read, which heals places that are missing or behind.
        ///
        /// Returns <c>null</c> when the lock could not be taken within its wait bound, so the caller
        /// can treat the count as undecided rather than used up.
        /// </summary>
        public static int? LoadForGate()
        {
            bool busy = false;
            // A wait past the bound must read as undecided, which is why this is nullable where
            // Load() is not.
            int r = Locked(() => ReadAndHeal(Places()).Uses, fallback: -1, write: true, onTimeout: () => { busy = true; });
            // -1 is only the fallback for an exception inside the lock; a timeout is reported as
            // null.
            return busy ? (int?)null : r;
        }

        /// <summary>The count read under the lock, healing places that disagree.</summary>
        public static int Load() => Locked(() => ReadAndHeal(Places()).Uses, fallback: 0, write: false);

        public static int Increment() => Locked(() =>
        {
            var places = Places();
            // No reporting: the write below goes to every place anyway, healing them all.
            var cur = ReadAndHeal(places, report: false);
            int next = cur.Uses + 1;
            // Any pair credit is dropped, since the count it was bound to changes.
            string doc = Doc(next, cur.LastSeen);
            bool any = false;
            foreach (var p in places) { if (SafeWrite(p, doc)) any = true; }
            if (!any) Event("not_written", "no place took the write");
            // The new count is returned even if no place took it.
            return next;
        }, fallback: 1, write: true);

        private static long NowUtc()
            => (NowOverride != null) ? NowOverride() : DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Drops any pair credit, keeping the count and the anchor.
        public static void ClearCredits() => Locked(() =>
        {
            var places = Places();
            var cur = ReadAndHeal(places, report: false);
            if (cur.CreditSha == null) return 0;
            string doc = Doc(cur.Uses, cur.LastSeen);
            foreach (var p in places) SafeWrite(p, doc);
            return 0;
        }, fallback: 0, write: true);

        public struct Reservation
        {
            public ReserveResult Result;
            public bool UsedCredit;
            public bool GrantedCredit;
            public string Sha;
            public long CreditExp;
            public int CreditUses;
        }
        public enum ReserveResult { Reserved, Exhausted, Busy }

        public static Reservation TryReserve(int limit, string sha = null, bool apply = false)
        {
            var r = new Reservation { Result = ReserveResult.Busy, Sha = sha };
            Locked(() =>
            {
                long now = NowUtc();
                var places = Places();
                var cur = ReadAndHeal(places, report: false);
                // Applying a live credit launches without spending a count, and the credit is
                // consumed by rewriting without it.
                if (apply && sha != null && CreditLive(cur, sha, now))
                {
                    string doc = Doc(cur.Uses, cur.LastSeen);
                    bool any = false;
                    foreach (var p in places) { if (SafeWrite(p, doc)) any = true; }
                    // If no place took the write, the credit is still on disk and Result stays
                    // Busy.
                    if (!any) return 0;
                    r.CreditExp = cur.CreditExp; r.CreditUses = cur.CreditUses;
                    r.UsedCredit = true; r.Result = ReserveResult.Reserved;
                    return 0;
                }
                // Checked after the credit path, so a live credit launches even at the limit.
                if (cur.Uses >= limit) { r.Result = ReserveResult.Exhausted; return 0; }
                // A reservation with a credential that is not applying one grants a short pair credit.
                bool grant = !apply && sha != null;
                int next = cur.Uses + 1;
                string d = grant
                    ? Doc(next, cur.LastSeen, sha, now + PairCreditSeconds, next)
                    : Doc(next, cur.LastSeen);
                bool wrote = false;
                foreach (var p in places) { if (SafeWrite(p, d)) wrote = true; }
                // Result stays Busy when no place took the write, as it does on a lock timeout.
                if (!wrote) return 0;
                r.Result = ReserveResult.Reserved;
                if (grant) { r.GrantedCredit = true; r.CreditExp = now + PairCreditSeconds; r.CreditUses = next; }
                return 0;
            }, fallback: 0, write: true);
            return r;
        }

        /// <summary>
        /// int.MinValue makes any non-credit fall-through read as Exhausted, so this never spends a
        /// launch.
        /// </summary>
        public static Reservation TryConsumeCredit(string sha) => TryReserve(int.MinValue, sha, apply: true);

        /// <summary>Legacy compatibility for callers without a credential.</summary>
        public static ReserveResult TryReserve(int limit)
            => TryReserve(limit, null, false).Result;
        /// <summary>Undoes one spent launch and says whether it did. Returns
        /// <c>false</c> when nothing was refunded or the lock could not be taken.</summary>
        public static bool Refund(Reservation r) => Locked(() =>
        {
            long now = NowUtc();
            var places = Places();
            var cur = ReadAndHeal(places, report: false);
            if (r.UsedCredit)
            {
                // Restore the spent credit only while it is still in its window and the count is unchanged.
                if (r.Sha != null && r.CreditExp >= now && r.CreditExp <= now + PairCreditSeconds
                    && cur.Uses == r.CreditUses && cur.CreditSha == null)
                {
                    string d2 = Doc(cur.Uses, cur.LastSeen, r.Sha, r.CreditExp, r.CreditUses);
                    foreach (var p in places) SafeWrite(p, d2);
                }
                // A credit refund reports true even when the credit was not restored.
                return 1;
            }
            // A count of 0 is never taken below zero; nothing is refunded.
            if (cur.Uses <= 0) return 0;
            string doc = Doc(cur.Uses - 1, cur.LastSeen);
            foreach (var p in places) SafeWrite(p, doc);
            return 1;
        }, fallback: 0, write: true) != 0;

        // A reservation without a credential simply gives one launch back.
        public static bool Refund() => Refund(new Reservation { Result = ReserveResult.Reserved });

        /// <summary>The anchor, from whichever place has seen the highest clock. 0 = never seen the clock.</summary>
        public static long LoadLastSeen() => Locked(() =>
        {
            long best = 0;
            // Unlike the other reads this does not heal places.
            foreach (var p in Places()) { var c = Parse(SafeRead(p)); if (c.LastSeen > best) best = c.LastSeen; }
            return best;
        }, fallback: 0, write: false);

        /// <summary>
        /// Raises the anchor, never lowers it; the count and any pair credit are kept.
        /// </summary>
        public static void RaiseLastSeen(long utcSeconds) => Locked(() =>
        {
            var places = Places();
            var cur = ReadAndHeal(places, report: false);
            // An equal or lower time is a no-op, so the anchor only moves forward.
            if (utcSeconds <= cur.LastSeen) return 0;
            string doc = Keep(cur, cur.Uses, utcSeconds);
            foreach (var p in places) SafeWrite(p, doc);
            return 0;
        }, fallback: 0, write: true);

        /// <summary>
        /// Sets the anchor (never below 0), keeping the count and any pair credit.
        /// </summary>
        public static void SetLastSeen(long utcSeconds) => Locked(() =>
        {
            var places = Places();
            var cur = ReadAndHeal(places, report: false);
            string doc = Keep(cur, cur.Uses, Math.Max(0, utcSeconds));
            foreach (var p in places) SafeWrite(p, doc);
            return 0;
        }, fallback: 0, write: true);

        /// <summary>
        /// Deletes every place, including the in-memory test places.
        /// </summary>
        public static void Reset() => Locked(() =>
        {
            foreach (var p in Places())
            {
                try { p.Delete(); } catch (Exception ex) { LicDiag.Err("trial", "store_delete", DiagReason.store_delete_failed, ex); }
            }
            PathOverrideB.Delete();
            PathOverrideC.Delete();
            return 0;
        }, fallback: 0, write: true);

        // In-memory stand-ins for the registry and ProgramData places when a path override is set.
        private static readonly TrialMemoryPlace PathOverrideB = new TrialMemoryPlace("hkcu");
        private static readonly TrialMemoryPlace PathOverrideC = new TrialMemoryPlace("programdata");
        // Write failures already reported, once per place per process.
        private static readonly HashSet<string> ReportedFailures = new HashSet<string>();
    }
}
