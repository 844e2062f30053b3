using System.Collections.Generic;

namespace Garvavel.Core.Dwg
{
    /// <summary>
    /// The pre-approval seam: a provider that decides, for undecided
    /// candidates, whether a reverse should go ahead before the user is
    /// prompted. Without a provider, undecided candidates reverse as before.
    /// </summary>
    public interface IReverseDecisionProvider
    {
        /// <summary>
        /// Decisions per candidate: an entry replaces the undecided state,
        /// an absent entry stays undecided.
        /// </summary>
        IReadOnlyDictionary<int, bool> Decide(
            IReadOnlyList<ReverseCandidate> candidates);
    }
}
