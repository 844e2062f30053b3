/*
 * Eight browser sign-in outcomes: Completed, value 0 and the default, then seven other cases.
 */
using System.Security.Cryptography;
using System.Threading;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Licensing.SignIn
{
    public enum BrowserSignInOutcome
    {
        Completed,
        Timeout,
        Canceled,
        PortFail,
        ProviderError,
        ExchangeFailed,
        ClockSkew,
        NotConfigured
    }
}
