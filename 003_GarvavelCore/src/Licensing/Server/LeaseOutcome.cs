using System.Dynamic;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Licensing.Server
{
    public enum LeaseOutcome
    {
        /// <summary>
        /// Ok is the default value, so an unset outcome reads as a renewed lease.
        /// </summary>
        Ok,                  // lease renewed; tier verified
        NoDevice,            // no identity on disk → the lease doesn't apply
        SignInNeeded,        // tokens missing/refresh failed
        LeaseMoved,          // server says another device holds the lease — caller shows "continue here?"
        SeatReleased,        // server freed our seat — next command claims fresh
        /// <summary>
        /// In HeldElsewhere no token is stored, while in LeaseMoved the user is asked to continue
        /// here.
        /// </summary>
        HeldElsewhere,       // server refused sign-in/claim — another device holds the seat — no token stored
        Offline,             // server unreachable — proceed, working offline
        Revoked,             // server says key revoked
        SignInFailed,        // bad response from sign-in
        /// <summary>
        /// In Busy and Offline the command still proceeds, so lease trouble does not stop the
        /// user's work.
        /// </summary>
        Busy,                // another ensurer in flight — proceed, don't pile on
        /// <summary>
        /// DeviceLimit means the device count on the key is full.
        /// </summary>
        DeviceLimit,         // this machine is already counted on the key's maximum of devices
        LeaseLost            // renew refused (410) with no reason given — the lease is gone
    }
}
