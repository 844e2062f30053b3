using System.Security.Cryptography;

namespace Garvavel.Core.Licensing
{
    public enum GateOutcome
    {
        /// <summary>
        /// No seat action was needed: a valid subscription, offline entitlement,
        /// Keep, or already in free-work. The command proceeds.
        /// </summary>
        Allow,

        /// <summary>
        /// The command held a trial seat for this document and has now finished
        /// (or was aborted by error). The seat is spent; the command body ran.
        /// </summary>
        AllowConsumed,

        /// <summary>
        /// The user declined the dialog (OK was not chosen). The command
        /// body did not run and the seat was not touched.
        /// </summary>
        AllowDeferred,

        /// <summary>
        /// The subscription is valid but the machine is not the attached seat
        /// (lease moved to another machine). The file is NOT marked, the
        /// rejection dialog tells the user the subscription is attached to
        /// another device, the seat is untouched, and licensed use is never
        /// blocked.
        /// </summary>
        SubscriptionProblem,

        /// <summary>
        /// No valid subscription and no trial remaining. The file is NOT
        /// marked, the dialog is the host's rejection notice, and the seat
        /// is never consumed.
        /// </summary>
        TrialExhausted,
        /// <summary>
        /// The check itself failed: this one request is denied without claiming the trial is
        /// exhausted or the subscription blocked.
        /// </summary>
        TransientlyUnknown,
    }
}
