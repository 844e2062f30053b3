using System.IO;
using System.Text;
using Garvavel.Core.State;

namespace Garvavel.Core.Licensing.Server
{
    /// <summary>
    /// Where the licence server and the sign-in portal are: the settings file
    /// %AppData%\Garvavel\licenseserver.config, e.g. {"serverUrl":"https://…","portalUrl":"https://…"}.
    /// Without the file or a server URL the server is not configured and every path that needs it
    /// says so. Read on each use, so an edited file counts at once. The keys that sign entitlements
    /// are the product's own, never read from this user-writable file.
    /// </summary>
    public static class LicenseServerConfig
    {
        /// <summary>Test seam for the file's path. Left null, the data folder is used.</summary>
        internal static string PathOverride;

        private static string Path_ => PathOverride ?? Path.Combine(UserDataRoot.AppData(), "Garvavel", "licenseserver.config");

        public static bool IsConfigured => !string.IsNullOrEmpty(ServerUrl);

        /// <summary>The licence server's base URL, no trailing slash; null when not set.</summary>
        public static string ServerUrl => Setting("serverUrl")?.TrimEnd('/');

        /// <summary>The sign-in portal's base URL, no trailing slash; null when not set.</summary>
        public static string PortalUrl => Setting("portalUrl")?.TrimEnd('/');

        /// <summary>
        /// The product's 32-byte Ed25519 keys that sign entitlements. This build holds none (the
        /// maker's key is not available), so every signature check fails and the trial stays in force.
        /// </summary>
        public static byte[][] PublicKeys() => new byte[0][];

        private static string Setting(string key)
        {
            string v = MiniJson.String(Read(), key)?.Trim();
            return string.IsNullOrEmpty(v) ? null : v;
        }

        private static string Read()
        {
            try
            {
                string path = Path_;
                return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
            }
            catch { return null; }
        }
    }
}
