using System;
using System.Threading;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Licensing.Server
{
    /// <summary>
    /// Keeps this device's lease alive in the background: wakes every few seconds and, when a
    /// renewal is due, renews the lease once (<see cref="Tick"/>). Renewed: next in ten minutes;
    /// Offline: retried in two; Busy: retried in one; NoDevice: looked at again in ten. When the
    /// server says no, the reason becomes the soft landing and the loop stops renewing until
    /// <see cref="Resume"/> (a sign-in or a lease move).
    /// </summary>
    public sealed class LeaseRenewLoop : IDisposable
    {
        public const long RenewEverySec = 600;
        public const long OfflineRetrySec = 120;
        public const long BusyRetrySec = 60;

        private readonly Func<ILeaseTransport> _transport;
        private readonly Func<long> _now;
        private readonly Func<string> _nonce;
        private readonly int _tickMs;
        private readonly object _gate = new object();
        private readonly object _tickLock = new object();   // held for a whole tick; Dispose waits on it.
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private Thread _thread;
        private bool _disposed, _parked;
        private long _dueAt;   // 0: due at the first tick.

        public LeaseRenewLoop(Func<ILeaseTransport> transport, Func<long> nowSec, Func<string> nonce, int ms)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _now = nowSec ?? throw new ArgumentNullException(nameof(nowSec));
            _nonce = nonce;
            _tickMs = ms;
        }

        public void Start()
        {
            lock (_gate)
            {
                if (_thread != null || _disposed) return;
                _thread = new Thread(Run) { IsBackground = true, Name = "Garvavel.License.Renew" };
                _thread.Start();
            }
        }

        /// <summary>Lifts a soft-landed stop and makes a renewal due at the next tick.</summary>
        public void Resume()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _parked = false;
                _dueAt = 0;
            }
            _wake.Set();
        }

        /// <summary>One tick: renews when due and not stopped, and says what happened.</summary>
        public RenewTick Tick()
        {
            lock (_tickLock) return TickLocked();
        }

        private RenewTick TickLocked()
        {
            long now = _now();
            lock (_gate)
            {
                if (_disposed) return RenewTick.NotDue;
                if (_parked) return RenewTick.SoftLanding;
                if (now < _dueAt) return RenewTick.NotDue;
            }
            RenewTick tick;
            long next = now + RenewEverySec;
            try
            {
                var session = new DeviceSession(_transport(), _nonce);
                LeaseOutcome outcome = session.Renew();
                switch (outcome)
                {
                    case LeaseOutcome.Ok: tick = RenewTick.Renewed; break;
                    case LeaseOutcome.NoDevice: tick = RenewTick.NoDevice; break;
                    case LeaseOutcome.Offline: tick = RenewTick.Offline; next = now + OfflineRetrySec; break;
                    case LeaseOutcome.Busy: tick = RenewTick.Busy; next = now + BusyRetrySec; break;
                    default:
                        LeaseSoftLanding.Set(SoftLandingReason(outcome),
                            outcome == LeaseOutcome.HeldElsewhere ? session.ActiveDeviceName : null);
                        LicenseManager.InvalidateCache();
                        tick = RenewTick.SoftLanding;
                        break;
                }
            }
            catch (Exception ex)
            {
                LicDiag.Err("lease", "renew", DiagReason.renew_exception, ex);
                tick = RenewTick.Offline;
                next = now + OfflineRetrySec;
            }
            lock (_gate)
            {
                _dueAt = next;
                if (tick == RenewTick.SoftLanding) _parked = true;
            }
            return tick;
        }

        // The reason tokens the licence check and its messages know.
        private static string SoftLandingReason(LeaseOutcome outcome)
        {
            switch (outcome)
            {
                case LeaseOutcome.SignInNeeded: return "sign_in_needed";
                case LeaseOutcome.LeaseMoved: return "lease_moved";
                case LeaseOutcome.HeldElsewhere: return "held_elsewhere";
                case LeaseOutcome.Revoked: return "revoked";
                default: return "seat_released";   // SeatReleased, LeaseLost: the seat is no longer ours.
            }
        }

        private void Run()
        {
            while (true)
            {
                lock (_gate) { if (_disposed) return; }
                Tick();
                _wake.WaitOne(_tickMs);
            }
        }

        /// <summary>
        /// Stops the loop and waits for a renewal in flight, so none writes a lease after this
        /// returns (sign-out clears the device state next).
        /// </summary>
        public void Dispose()
        {
            lock (_gate) _disposed = true;
            _wake.Set();
            lock (_tickLock) { }
        }
    }
}
