/*
 * Checks that licence activation and browser sign-in fail cleanly, leaving no files, when no
 * server is configured or when the server process started by RunStandIn refuses them. It also
 * checks that the loopback callback wait still times out while a connection sits idle. Each
 * licence test opens a LicensingSandbox first and starts the server inside it. The server is
 * therefore stopped before the sandbox resets the static paths and hooks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Garvavel.Core.Licensing;
using Garvavel.Core.Licensing.Server;
using Garvavel.Core.Licensing.SignIn;
using Xunit;

namespace Garvavel.Tests.Licensing
{
    /// <summary>
    /// Joins the serial "licensing" collection because LicensingSandbox sets static path overrides
    /// and hooks that any parallel test would also see.
    /// </summary>
    [Collection("licensing")]
    public sealed class StandInRefusalTests
    {
        [Fact]
        public void Activation_is_refused_by_the_stand_in_and_unconfigured_without_the_setting()
        {
            using (var box = new LicensingSandbox())
            {
                // The sandbox's config path names a file that has not been written yet, so the
                // test expects Activate to throw with reason Unconfigured.
                var unconfigured = Assert.Throws<LicenseActivationException>(() => LicenseManager.Activate("VIT-AB12-CD34-EF56", "Office", "Architect", "a@b.example"));
                Assert.Equal(ActivationFailure.Unconfigured, unconfigured.Reason);
                // Sign-in without a server says why it did not start.
                var signIn = new BrowserSignIn(() => throw new InvalidOperationException("no listener without a server"), url => { }, () => DateTime.UtcNow, (k, v) => { });
                // The listener factory throws, yet RunAsync is expected to return NotConfigured
                // with a non-empty message rather than fault; .Result blocks because this fact is
                // synchronous.
                var notStarted = signIn.RunAsync("pc", (code, verifier) => Task.CompletedTask, CancellationToken.None).Result;
                Assert.Equal(BrowserSignInOutcome.NotConfigured, notStarted.Outcome);
                Assert.False(string.IsNullOrWhiteSpace(notStarted.Message));

                // FreePort stops its listener before returning, so the port is only probably free;
                // the server is started on it straight away.
                int port = LicensingSandbox.FreePort();
                // RunStandIn returns only after the child prints its first line, so the server is
                // listening before Configure points the client at it.
                using (LicensingSandbox.RunStandIn(port))
                {
                    box.Configure("http://127.0.0.1:" + port);
                    // The test expects the server's "invalid_key" code as the message, reason
                    // UnknownKey, and no entitlement file written.
                    var refused = Assert.Throws<LicenseActivationException>(() => LicenseManager.Activate("VIT-AB12-CD34-EF56", "Office", "Architect", "a@b.example"));
                    Assert.Equal(ActivationFailure.UnknownKey, refused.Reason);
                    Assert.Equal("invalid_key", refused.Message);
                    Assert.False(EntitlementStore.FileExists);
                }
            }
        }

        [Fact]
        public async Task Sign_in_exchange_with_the_stand_in_fails_and_stores_nothing()
        {
            using (var box = new LicensingSandbox())
            {
                int port = LicensingSandbox.FreePort();
                using (LicensingSandbox.RunStandIn(port))
                {
                    box.Configure("http://127.0.0.1:" + port);
                    // Fixed install id and fingerprint keep the exchange off machine values; the
                    // sandbox's Dispose sets both hooks back to null.
                    AccountRefreshHooks.InstallId = () => "install-1";
                    AccountRefreshHooks.Fingerprint = () => "fp-1";
                    SignInResult? seen = null;
                    // SignInExchange returns a function taking the code; the test expects Failed
                    // both thrown and passed to the callback.
                    var ex = await Assert.ThrowsAsync<SignInNotCompletedException>(() => ServerLicenseSource.SignInExchange("verifier", r => seen = r)("code"));
                    Assert.Equal(SignInResult.Failed, ex.Result);
                    Assert.Equal(SignInResult.Failed, seen);
                    Assert.False(DeviceStore.FileExists);
                    Assert.False(EntitlementStore.FileExists);
                }
            }
        }

        [Fact]
        public void Sign_in_wait_still_times_out_while_a_browser_connection_sends_nothing()
        {
            using (var callback = new LoopbackCallback())
            using (var idle = new System.Net.Sockets.TcpClient())
            {
                // The client connects and never sends a byte, so the wait must end by its own 500
                // ms timeout; the 20 s bound stops a hang from stalling the run.
                idle.Connect(System.Net.IPAddress.Loopback, callback.Port);
                var wait = callback.WaitAsync("state", TimeSpan.FromMilliseconds(500));
                Assert.True(wait.Wait(TimeSpan.FromSeconds(20)));
                Assert.Equal(CallbackOutcome.Timeout, wait.Result.Outcome);
            }
        }
    }
}
