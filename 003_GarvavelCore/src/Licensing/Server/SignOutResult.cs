using System.Dynamic;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Licensing.Server
{
    public enum SignOutResult
    {
        /// <summary>No sign-in.json existed.</summary>
        NotSignedIn,

        /// <summary>Server released + local deleted.</summary>
        Released,

        /// <summary>Local deleted; server unreachable left the seat idle.</summary>
        LocalOnly
    }
}
