using System.Security.Cryptography;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Updates
{
    /// <summary>
    /// How this build is distributed.
    /// <para>
    /// Direct: our own bundle - the in-process updater may
    /// download and run it, under every guard.
    /// </para>
    /// <para>
    /// AutodeskAppStore: the store bundle. The store owns updates, so the
    /// updater only notifies.
    /// </para>
    /// </summary>
    public enum InstallChannel
    {
        /// <summary>
        /// Direct is the default value, so an unset channel lets the updater download and run
        /// updates.
        /// </summary>
        Direct,
        /// <summary>
        /// In this channel the updater only notifies, because the store owns updates.
        /// </summary>
        AutodeskAppStore
    }
}
