using System;

namespace Garvavel.Core.Licensing.Server
{
    /// <summary>Faults the sign-in exchange task when the sign-in did not end stored; Result says how.</summary>
    public sealed class SignInNotCompletedException : Exception
    {
        public SignInNotCompletedException(SignInResult result) : base("sign-in not completed: " + result) { Result = result; }

        public SignInResult Result { get; }
    }
}
