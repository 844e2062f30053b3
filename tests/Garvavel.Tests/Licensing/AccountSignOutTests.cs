/*
 * With an empty sandbox nothing is signed in, so AccountSignOut reports NotSignedIn and the
 * scripted transport records no request.
 */
using Garvavel.Core.Licensing.Server;
using Xunit;

namespace Garvavel.Tests.Licensing
{
    [Collection("licensing")]
    public sealed class AccountSignOutTests
    {
        [Fact]
        public void Sign_out_with_nothing_signed_in_calls_no_server_and_says_so()
        {
            using (new LicensingSandbox())
            {
                var t = new ScriptedTransport();
                Assert.False(AccountSignOut.HasSomethingToSignOut());
                Assert.Equal(SignOutResult.NotSignedIn, AccountSignOut.Run(t));
                Assert.Empty(t.Sent);
            }
        }
    }
}
