/*
 * Plain data carrier for the result of a browser sign-in: outcome, error code, message, URL and
 * attempt count.
 */
namespace Garvavel.Core.Licensing.SignIn
{
    public sealed class BrowserSignInResult
    {
        public BrowserSignInOutcome Outcome { get; set; }
        public string ErrorCode { get; set; }
        public string Message { get; set; } = "";
        public string Url { get; set; } = "";
        public int Attempts { get; set; }
    }
}
