/*
 * Immutable result of one callback wait: its outcome, the auth code when one arrived, and an error
 * code for provider failures.
 */
namespace Garvavel.Core.Licensing.SignIn
{
    public sealed class CallbackResult
    {
        public CallbackResult(CallbackOutcome outcome, string code = null, string errorCode = null)
        {
            Outcome = outcome;
            Code = code;
            ErrorCode = errorCode;
        }

        public CallbackOutcome Outcome { get; }
        public string Code { get; }
        public string ErrorCode { get; }
    }
}
