using System.Dynamic;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Licensing.Server
{
    public enum AccountRefresh
    {
        /// <summary>Signed in, but the lease now sits on another device — the local key was passed on.</summary>
        KeyStands,

        /// <summary>Server returned an entitlement we verified and stored — local truth confirmed.</summary>
        Stored,

        /// <summary>The server has no lease for this device — the local paid key has simply ended.</summary>
        NoDevice,

        /// <summary>
        /// Could not refresh (offline / failed sign-in / bad response) — the local tier is
        /// told to the user, but it stands.
        /// </summary>
        Kept,

        /// <summary>The server's answer said no (expired / suspended / errored) — nothing to trust either way; try again later.</summary>
        SoftLanding
    }
}
