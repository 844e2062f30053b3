/*
 * Drives browser sign-in from start to finish and returns a BrowserSignInResult on every path. It
 * checks the server is configured, then opens a loopback listener, trying up to three times. It
 * builds the portal URL from a fresh PKCE state and challenge and opens the browser. It then hands
 * the listener to SignInCallbackFlow, which waits for the callback and calls the exchange with the
 * code and verifier. The listener factory, browser opener, clock and log are supplied by the
 * caller.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Garvavel.Core.Licensing.Server;

namespace Garvavel.Core.Licensing.SignIn
{
    /// <summary>
    /// טעינת חשבון באמצעות הדפדפן. מין "כניסה עם Google/Microsoft".
    ///
    /// הזרימה, צעד אחר צעד
    ///   1. פותחים שרת מקומי (<see cref="LoopbackCallback"/>) על פורט מקרי. 127.0.0.1 בלבד.
    ///   2. מייצרים state אקראי ו-PKCE (קוד + אתגר S256).
    ///   3. פותחים את הדפדפן בכתובת של העמוד `/revit` בפורטל.
    ///   4. המשתמש נכנס (Microsoft / Google / מייל).
    ///   5. העמוד שולח אותו חזרה לכתובת המקומית עם `code` ו-`state`.
    ///   6. אנחנו מוודאים ש-`state` זהה למה ששלחנו, ומחליפים את הקוד בשרת.
    ///
    /// למה PKCE. הקוד חולף דרך הדפדפן. מי שקרא אותו לא יכול להשתמש בו, כי בהחלפה
    /// צריך להציג גם את ה-verifier שלא הגה מעולם.
    /// קוד גנוב לא שווה כלום בלי verifier.
    /// </summary>
    public sealed class BrowserSignIn
    {
        /// <summary>
        /// A throw or a null return from the listener factory each use up one attempt.
        /// </summary>
        public const int ListenAttempts = 3;

        private readonly Func<LoopbackCallback> _listen;
        private readonly Action<string> _openBrowser;
        private readonly Func<DateTime> _utcNow;
        private readonly Action<string, string> _log;

        public BrowserSignIn(Func<LoopbackCallback> listen, Action<string> openBrowser,
                             Func<DateTime> utcNow, Action<string, string> log)
        {
            _listen = listen;
            _openBrowser = openBrowser;
            _utcNow = utcNow;
            _log = log;
        }

        /// <summary>
        /// How long CompleteAsync waits for the browser callback before reporting Timeout.
        /// </summary>
        public static readonly TimeSpan WaitFor = TimeSpan.FromSeconds(300); // חמש דקות

        /// <summary>
        /// The state and challenge are URL-escaped, and so is the device name. Provider is appended
        /// only on an exact, case-sensitive match in Providers, so "Google" or null adds nothing.
        /// </summary>
        public static string BuildUrl(string portalBase, int port, Pkce pkce, string deviceName, string provider = null)
        {
            return portalBase + "/revit"
                 + "?port=" + port
                 + "&state=" + Uri.EscapeDataString(pkce.State)
                 + "&code_challenge=" + Uri.EscapeDataString(pkce.Challenge)
                 + "&method=S256"
                 + "&device=" + Uri.EscapeDataString(deviceName)
                 + (provider != null && Array.IndexOf(Providers, provider) >= 0
                    ? "&provider=" + provider : "");
        }

        /// <summary>
        /// The only provider values BuildUrl passes to the portal.
        /// </summary>
        public static readonly string[] Providers = new[] { "microsoft", "google", "email" };

        public async Task<BrowserSignInResult> RunAsync(string deviceName,
                                                        Func<string, string, Task> exchange,
                                                        CancellationToken ct,
                                                        string provider = null)
        {
            var result = new BrowserSignInResult();
            // An unconfigured server returns before any port is opened.
            if (!Garvavel.Core.Licensing.Server.LicenseServerConfig.IsConfigured)
            {
                result.Outcome = BrowserSignInOutcome.NotConfigured;
                result.Message = Garvavel.Core.I18n.L.T("license.signin.notConfigured");
                return result;
            }

            LoopbackCallback cb = null;
            // Attempts counts every factory call; for example, two throws followed by a listener
            // leave Attempts at 2.
            while (cb == null && result.Attempts < ListenAttempts)
            {
                result.Attempts++;
                try { cb = _listen(); }
                catch (Exception ex)
                {
                    Log("revit_signin_listen_failed", ex.GetType().Name);
                    LicDiag.Err("sign_in", "listen",
                        Garvavel.Core.Diagnostics.DiagReason.listen_failed, ex);
                }
            }
            if (cb == null)
            {
                Log("revit_signin_port_fail", result.Attempts.ToString());
                LicDiag.Err("sign_in", "listen",
                    Garvavel.Core.Diagnostics.DiagReason.port_fail, null);
                result.Outcome = BrowserSignInOutcome.PortFail;
                result.Message = Garvavel.Core.I18n.L.T("license.signin.portFail");
                return result;
            }

            // Disposing the listener closes the port on every return from here on.
            using (cb)
            {
                var pkce = Pkce.New();
                result.Url = BuildUrl(LicenseServerConfig.PortalUrl, cb.Port, pkce, deviceName, provider);

                // A browser that fails to open does not stop the flow; the wait still runs, and
                // result.Url keeps the address.
                try { _openBrowser(result.Url); }
                catch (Exception ex)
                {
                    Log("revit_signin_browser_failed", ex.GetType().Name);
                    LicDiag.Err("sign_in", "browser",
                        Garvavel.Core.Diagnostics.DiagReason.browser_open_failed, ex);
                }

                CallbackResult r;
                // The refused reason is captured from SignInNotCompletedException and the
                // exception is rethrown. CompleteAsync then reports exchange_failed, while this
                // variable still lets clock skew be told apart.
                SignInResult? refused = null;
                r = await SignInCallbackFlow.CompleteAsync(
                    cb, pkce.State, WaitFor,
                    async code =>
                    {
                        try { await exchange(code, pkce.Verifier).ConfigureAwait(false); }
                        catch (SignInNotCompletedException scx) { refused = scx.Result; throw; }
                    },
                    _log, ct, _utcNow).ConfigureAwait(false);

                // Code, Timeout and Canceled map directly, and Completed and Canceled leave
                // Message unset. StateMismatch and ProviderError fall to default, and a listener
                // failure inside CompleteAsync arrives here as Timeout.
                switch (r.Outcome)
                {
                    case CallbackOutcome.Code:
                        result.Outcome = BrowserSignInOutcome.Completed;
                        break;
                    case CallbackOutcome.Timeout:
                        result.Outcome = BrowserSignInOutcome.Timeout;
                        result.Message = Garvavel.Core.I18n.L.T("license.signin.timeout");
                        break;
                    case CallbackOutcome.Canceled:
                        result.Outcome = BrowserSignInOutcome.Canceled;
                        break;
                    default:
                        result.ErrorCode = r.ErrorCode;
                        if (refused == SignInResult.ClockSkew)
                        {
                            Log("revit_signin_clock_skew", "");
                            LicDiag.Err("sign_in", "outcome",
                                Garvavel.Core.Diagnostics.DiagReason.clock_skew, null);
                            result.Outcome = BrowserSignInOutcome.ClockSkew;
                            result.Message = Garvavel.Core.I18n.L.T("license.signin.clockSkew");
                        }
                        else
                        {
                            // Besides clock skew, only exchange_failed maps to ExchangeFailed;
                            // provider error codes, no_code and state mismatch (ErrorCode null)
                            // all become ProviderError.
                            result.Outcome = r.ErrorCode == "exchange_failed"
                                           ? BrowserSignInOutcome.ExchangeFailed
                                           : BrowserSignInOutcome.ProviderError;
                            result.Message = Garvavel.Core.I18n.L.T("license.signin.failed");
                        }
                        break;
                }
                return result;
            }
        }

        /// <summary>
        /// Exceptions from the log callback are swallowed so logging cannot break sign-in.
        /// </summary>
        private void Log(string ev, string detail)
        {
            try { _log(ev, detail); } catch { }
        }
    }
}
