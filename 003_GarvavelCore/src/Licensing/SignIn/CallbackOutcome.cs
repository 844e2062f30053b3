using System.Security.Cryptography;
using System.Threading;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Licensing.SignIn
{
    public enum CallbackOutcome
    {
        /// <summary>State matched; the code is exchanged at the endpoint.</summary>
        Code,

        /// <summary>The callback lacked the expected state token — restart the sign-in.</summary>
        StateMismatch,

        /// <summary>The identity provider sent an error.</summary>
        ProviderError,

        /// <summary>Nothing arrived within the window.</summary>
        Timeout,

        /// <summary>The user cancelled — nothing consumed.</summary>
        Canceled
    }
}
