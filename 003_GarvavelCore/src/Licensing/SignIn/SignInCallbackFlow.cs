/*
 * Waits for the loopback callback and runs the exchange only when the callback brings a code. If
 * the exchange succeeds, the callback's own result is returned. A listener exception is reported
 * as Timeout, and an exchange exception as ProviderError with error code "exchange_failed". All
 * other results pass through unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Licensing.SignIn
{
    public static class SignInCallbackFlow
    {
        public static async Task<CallbackResult> CompleteAsync(LoopbackCallback cb,
                                                               string expectedState,
                                                               TimeSpan timeout,
                                                               Func<string, Task> exchange,
                                                               Action<string, string> log = null,
                                                               CancellationToken ct = default,
                                                               Func<DateTime> utcNow = null)
        {
            CallbackResult r;
            // Any exception from WaitAsync, such as a faulted accept, is logged as listener_failed
            // and turned into Timeout, so callers never see it thrown.
            try { r = await cb.WaitAsync(expectedState, timeout, log, ct, utcNow).ConfigureAwait(false); }
            catch (Exception ex)
            {
                try { log?.Invoke("revit_signin_listener_failed", ex.GetType().Name); } catch { }
                LicDiag.Err("sign_in", "listener", Garvavel.Core.Diagnostics.DiagReason.listener_failed, ex);
                return new CallbackResult(CallbackOutcome.Timeout);
            }

            if (r.Outcome != CallbackOutcome.Code)
                return r; // timeout, canceled, state mismatch, provider error.

            // Exceptions rethrown by BrowserSignIn's exchange wrapper end here as exchange_failed.
            try { await exchange(r.Code).ConfigureAwait(false); }
            catch (Exception ex)
            {
                try { log?.Invoke("revit_signin_exchange_failed", ex.GetType().Name); } catch { }
                LicDiag.Err("sign_in", "exchange", Garvavel.Core.Diagnostics.DiagReason.exchange_failed, ex);
                return new CallbackResult(CallbackOutcome.ProviderError, null, "exchange_failed");
            }
            return r;
        }
    }
}
