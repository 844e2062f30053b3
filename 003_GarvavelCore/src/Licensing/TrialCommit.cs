using System;

namespace Garvavel.Core.Licensing
{
    /// <summary>
    /// Decides whether one run is charged against the trial, separated from
    /// whether the activity found work.
    /// </summary>
    public static class TrialCommit
    {
        /// <summary>
        /// Records one use against the trial when the machine is not activated, no
        /// host charge was taken and trial uses remain. Returns whether it was recorded.
        /// </summary>
        public static bool Commit(
            Func<bool> activated,
            Func<int> takeHostCharges,
            Func<int> remaining,
            Action record)
        {
            // The order matters. takeHostCharges may consume a charge, so it runs only for
            // unactivated machines, and remaining is not consulted if a host charge was taken.
            if (activated())       return false;
            if (takeHostCharges() > 0) return false;
            if (remaining() <= 0)  return false;
            record();
            return true;
        }
    }
}
