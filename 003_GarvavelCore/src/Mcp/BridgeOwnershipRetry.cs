using System;

namespace Garvavel.Core.Mcp
{
    /// <summary>
    /// Retrying to take the queue over while another Revit owns it. Armed after a failed start;
    /// each <see cref="Tick"/> that is due tries once, until a start succeeds, the bridge is
    /// switched off or the retry is cancelled.
    /// </summary>
    public sealed class BridgeOwnershipRetry
    {
        /// <summary>Just under the bridge's 5 s timer, so each timer tick retries and an extra tick
        /// in between does not.</summary>
        private static readonly TimeSpan Backoff = TimeSpan.FromSeconds(4);

        private readonly Func<DateTime> _nowUtc;
        private readonly Func<bool> _stillEnabled;
        private readonly Func<bool> _tryStart;
        private DateTime _due;

        public BridgeOwnershipRetry(Func<DateTime> nowUtc, Func<bool> stillEnabled, Func<bool> tryStart)
        {
            _nowUtc = nowUtc;
            _stillEnabled = stillEnabled;
            _tryStart = tryStart;
        }

        public bool Armed { get; private set; }

        /// <summary>Arms the retry, due at the next tick. Arming an armed retry changes nothing.</summary>
        public void Arm()
        {
            if (Armed) return;
            Armed = true;
            _due = _nowUtc();
        }

        public void Cancel() => Armed = false;

        public RetryOutcome Tick()
        {
            if (!Armed) return RetryOutcome.Idle;
            bool enabled;
            try { enabled = _stillEnabled(); } catch (Exception) { enabled = false; }
            if (!enabled) { Armed = false; return RetryOutcome.Disabled; }
            DateTime now = _nowUtc();
            if (now < _due) return RetryOutcome.NotDue;
            bool started;
            try { started = _tryStart(); } catch (Exception) { started = false; }
            if (started) { Armed = false; return RetryOutcome.Acquired; }
            _due = now + Backoff;
            return RetryOutcome.Tried;
        }
    }
}
