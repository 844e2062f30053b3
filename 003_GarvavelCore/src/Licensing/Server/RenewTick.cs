using System.Dynamic;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Licensing.Server
{
    public enum RenewTick
    {
        NotDue,      // not yet due — sleep
        /// <summary>
        /// Renewed means a heartbeat was attempted and last_seen moved on.
        /// </summary>
        Renewed,     // heartbeat attempted; last_seen advanced
        SoftLanding, // the server's answer said no — the user keeps working
        Offline,     // server unreachable — left alone for the next retry
        /// <summary>
        /// In Busy the tick retries the next minute; in Offline it waits for the next retry.
        /// </summary>
        Busy,        // another in-process ensurer held the lock — retry next minute
        NoDevice     // no identity on disk — local-only, nothing to do
    }
}
