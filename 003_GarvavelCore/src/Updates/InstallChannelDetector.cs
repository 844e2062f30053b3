using System;
using Garvavel.Core.State;

namespace Garvavel.Core.Updates
{
    /// <summary>
    /// Where the currently-running Garvavel assemblies were loaded from: the Autodesk App Store install
    /// (<c>%APPDATA%\Autodesk\ApplicationPlugins\Garvavel_*.bundle\…</c>) or the one-click direct
    /// installer. Both installers carry the same assemblies, but a SELF-UPDATE must never overwrite the
    /// App Store copy: Autodesk owns that folder and replaces it itself, and a direct download there would
    /// fight the store's own update flow. Determined ONCE per AppDomain from the loaded assembly's path.
    /// </summary>
    public static class InstallChannelDetector
    {
        private const string AppStoreMarker = "ApplicationPlugins";

        /// <summary>
        /// Process-wide static with no locking. Concurrent first calls can each run Detect, but
        /// Detect is pure, so they agree on the result.
        /// </summary>
        private static InstallChannel? _cached;

        /// <summary>
        /// Pure path classification (testable): a location containing an <c>ApplicationPlugins</c>
        /// path segment is the App Store bundle; anything else — including an empty/unknown path — is
        /// the direct installer. Unknown fails to the permissive side: a developer running a local
        /// build gets the direct channel rather than a locked-out Store-only state.
        /// </summary>
        public static InstallChannel Detect(string assemblyLocation)
        {
            if (string.IsNullOrWhiteSpace(assemblyLocation)) return InstallChannel.Direct;
            // Forward slashes are normalised so both separator styles split the same way. The
            // marker must be a whole segment, so "MyApplicationPlugins" does not match.
            string[] segments = assemblyLocation.Replace('/', '\\').Split('\\');
            foreach (string s in segments)
                if (string.Equals(s, AppStoreMarker, StringComparison.OrdinalIgnoreCase))
                    return InstallChannel.AutodeskAppStore;
            return InstallChannel.Direct;
        }

        /// <summary>
        /// One structured line the very FIRST time this AppDomain resolves a channel, so the channel's
        /// origin is attributable from the log alone. assemblyLocation is a parameter (not recomputed):
        /// the App Store folder swap can invalidate the plugin's own location after JIT.
        /// Subsequent calls return the cache and log nothing.
        /// </summary>
        public static InstallChannel DetectAndCache(string assemblyLocation)
        {
            // Read before Resolve, because Resolve fills the cache. Checking after the call would
            // never log.
            bool wasCached = _cached.HasValue;
            InstallChannel channel = Resolve(assemblyLocation);
            if (!wasCached)
                GarvavelLog.Write("install.channel", channel == InstallChannel.AutodeskAppStore ? "autodesk-app-store" : "direct");
            return channel;
        }

        /// <summary>The memoized channel for this AppDomain: <see cref="Detect"/> on first use.</summary>
        public static InstallChannel Resolve(string assemblyLocation)
        {
            // Once cached, a different assemblyLocation is ignored for the rest of the AppDomain,
            // until ResetCacheForTests clears it.
            if (_cached.HasValue)
                return _cached.Value;
            InstallChannel channel = Detect(assemblyLocation);
            _cached = channel;
            return channel;
        }

        /// <summary>Test hook — clears the memo so a unit test can exercise both classifications.</summary>
        public static void ResetCacheForTests() => _cached = null;
    }
}
