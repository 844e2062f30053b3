/*
 * Tests the licence gate's decision table and the trial-use counter kept in three places. The
 * constructor points TrialStore at three in-memory places, a test mutex name and a silent log, and
 * it redirects the user data root. Dispose puts each static back, and the collection attribute
 * keeps tests that share these statics from running in parallel. The counter tests check that
 * reservations stop at TrialLimit. They also check that a gate read restores damaged or
 * rolled-back places to the count still held elsewhere.
 */
using System.IO;
using Garvavel.Core.Licensing;
using Garvavel.Core.State;
using Xunit;

namespace Garvavel.Tests.Core
{
    [Collection("TrialStore")]
    public class LicenseGateTests : System.IDisposable
    {
        private readonly TrialMemoryPlace _a = new TrialMemoryPlace("appdata");
        private readonly TrialMemoryPlace _b = new TrialMemoryPlace("hkcu");
        private readonly TrialMemoryPlace _c = new TrialMemoryPlace("programdata");

        public LicenseGateTests()
        {
            UserDataRoot.Redirect = Path.Combine(Path.GetTempPath(), "garvavel-core-tests");
            TrialStore.PlacesOverride = new ITrialPlace[] { _a, _b, _c };
            TrialStore.MutexNameOverride = "GarvavelTrialTest";
            TrialStore.Log = (k, d) => { };
        }

        public void Dispose()
        {
            TrialStore.PlacesOverride = null;
            TrialStore.MutexNameOverride = null;
            TrialStore.Log = null;
            UserDataRoot.Redirect = null;
        }

        /// <summary>
        /// Traced order: activation allows regardless of the rest, and a run that does not count as
        /// a use is allowed. A subscription problem refuses even with 5 uses left. After that, 1
        /// remaining gives AllowConsumed or AllowDeferred, while 0 or -3 remaining gives
        /// TrialExhausted even when deferred.
        /// </summary>
        [Theory]
        // activated, countsAsUse, defer, subscriptionProblem, remaining -> outcome
        [InlineData(true, true, false, true, 0, GateOutcome.Allow)]
        [InlineData(false, false, false, true, 0, GateOutcome.Allow)]
        [InlineData(false, true, false, true, 5, GateOutcome.SubscriptionProblem)]
        [InlineData(false, true, false, false, 1, GateOutcome.AllowConsumed)]
        [InlineData(false, true, true, false, 1, GateOutcome.AllowDeferred)]
        [InlineData(false, true, true, false, 0, GateOutcome.TrialExhausted)]
        [InlineData(false, true, false, false, -3, GateOutcome.TrialExhausted)]
        public void Decide_follows_the_gate_order(bool activated, bool counts, bool defer, bool subProblem, int remaining, GateOutcome expected)
        {
            Assert.Equal(expected, LicenseGate.Decide(activated, counts, defer, subProblem, remaining));
            // MayRun is true for every outcome except TrialExhausted and SubscriptionProblem.
            Assert.Equal(expected != GateOutcome.TrialExhausted && expected != GateOutcome.SubscriptionProblem, SilentGate.MayRun(expected));
        }

        [Fact]
        public void Trial_runs_out_after_the_limit_and_the_gate_then_refuses()
        {
            for (int i = 0; i < LicenseManager.TrialLimit; i++)
                Assert.Equal(TrialStore.ReserveResult.Reserved, TrialStore.TryReserve(LicenseManager.TrialLimit));

            Assert.Equal(TrialStore.ReserveResult.Exhausted, TrialStore.TryReserve(LicenseManager.TrialLimit));
            // After TrialLimit reservations the stored count equals the limit, so remaining is 0.
            int remaining = LicenseManager.TrialLimit - TrialStore.LoadForGate().Value;
            Assert.Equal(GateOutcome.TrialExhausted, LicenseGate.Decide(false, true, false, false, remaining));
        }

        [Fact]
        public void Deleting_or_damaging_places_does_not_give_uses_back()
        {
            // Three increments bring every place to 3 before two of them are overwritten.
            TrialStore.Increment();
            TrialStore.Increment();
            TrialStore.Increment();
            _a.Set("{\"uses\":1,\"last_seen\":0}"); // AppData is put back to an old copy
            _b.Set("not a counter");                 // the registry value is damaged

            Assert.Equal(3, TrialStore.LoadForGate());   // ProgramData still holds 3; the gate read heals the rest
            Assert.Contains("\"uses\":3", _a.Read());
            Assert.Contains("\"uses\":3", _b.Read());
            Assert.Contains("\"uses\":3", _c.Read());
        }
    }
}
