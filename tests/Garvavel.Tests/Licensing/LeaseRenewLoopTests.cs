/*
 * Drives LeaseRenewLoop one tick at a time, using the local now as its clock, a ScriptedTransport
 * whose Answer returns canned HTTP results, and a fixed nonce. Each tick's RenewTick is checked
 * along with what DeviceStore holds afterwards. The first test covers no device, a due renewal
 * that swaps the lease, and offline retries; the second covers a 401 that holds the loop in soft
 * landing until Resume.
 */
using Garvavel.Core.Licensing.Server;
using Xunit;

namespace Garvavel.Tests.Licensing
{
    [Collection("licensing")]
    public sealed class LeaseRenewLoopTests
    {
        private static TransportResult Http(int status, string body) => new TransportResult { Reachable = true, Status = status, Body = body };

        [Fact]
        public void Ticks_renew_when_due_and_back_off_by_outcome()
        {
            using (new LicensingSandbox())
            {
                long now = 1_000_000;
                var t = new ScriptedTransport();
                // The clock lambda reads now on every tick, so advancing now moves the loop's
                // time.
                var loop = new LeaseRenewLoop(() => t, () => now, () => "nonce", 5000);

                Assert.Equal(RenewTick.NoDevice, loop.Tick());
                Assert.Empty(t.Sent);

                now += LeaseRenewLoop.RenewEverySec;
                DeviceStore.Write(new DeviceState { DeviceToken = "tok", LeaseId = "L1", Seq = 1 });
                t.Answer = p => Http(200, "{\"lease_id\":\"L2\",\"seq\":2}");
                Assert.Equal(RenewTick.Renewed, loop.Tick());
                // The request carries the stored lease L1, and the L2 from the answer replaces it.
                Assert.Contains("\"lease_id\":\"L1\"", t.Sent[0]);
                Assert.Equal("L2", DeviceStore.Load().LeaseId);
                Assert.Equal(RenewTick.NotDue, loop.Tick());

                now += LeaseRenewLoop.RenewEverySec;
                t.Answer = p => new TransportResult { Reachable = false };
                Assert.Equal(RenewTick.Offline, loop.Tick());
                // One second short of OfflineRetrySec after an offline tick is still NotDue, and
                // the full interval makes it due again; offline ticks leave the lease as it was.
                now += LeaseRenewLoop.OfflineRetrySec - 1;
                Assert.Equal(RenewTick.NotDue, loop.Tick());
                now += 1;
                Assert.Equal(RenewTick.Offline, loop.Tick());
                Assert.Equal("L2", DeviceStore.Load().LeaseId);
            }
        }

        [Fact]
        public void A_refusal_soft_lands_and_stops_renewing_until_resumed()
        {
            using (new LicensingSandbox())
            {
                long now = 1_000_000;
                var t = new ScriptedTransport { Answer = p => Http(401, "{\"error\":\"unauthorized\"}") };
                var loop = new LeaseRenewLoop(() => t, () => now, () => "nonce", 5000);
                DeviceStore.Write(new DeviceState { DeviceToken = "tok", LeaseId = "L1", Seq = 1 });

                Assert.Equal(RenewTick.SoftLanding, loop.Tick());
                Assert.Equal("sign_in_needed", LeaseSoftLanding.Reason);
                int sent = t.Sent.Count;
                // Ten renew intervals later the loop still reports SoftLanding and sends no new
                // request.
                now += 10 * LeaseRenewLoop.RenewEverySec;
                Assert.Equal(RenewTick.SoftLanding, loop.Tick());
                Assert.Equal(sent, t.Sent.Count);

                t.Answer = p => Http(200, "{\"lease_id\":\"L2\",\"seq\":2}");
                loop.Resume();
                Assert.Equal(RenewTick.Renewed, loop.Tick());
                // After Dispose, a tick reports NotDue instead of renewing.
                loop.Dispose();
                Assert.Equal(RenewTick.NotDue, loop.Tick());
            }
        }
    }
}
