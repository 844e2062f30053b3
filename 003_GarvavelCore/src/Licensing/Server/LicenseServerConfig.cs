using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Garvavel.Core.State;

namespace Garvavel.Core.Licensing.Server
{
    /// <summary>
    /// Where the licence server and the sign-in portal are, and which Ed25519 public keys sign
    /// its entitlements: the settings file %AppData%\Garvavel\licenseserver.config, e.g.
    /// {"serverUrl":"https://…","portalUrl":"https://…","publicKeys":["base64 of the 32-byte key", …]}.
    /// Without the file, a server URL or a usable key the server is not configured and every
    /// path that needs it says so. Read on each use, so an edited file counts at once.
    /// </summary>
    public static class LicenseServerConfig
    {
        /// <summary>Test seam for the file's path. Left null, the data folder is used.</summary>
        internal static string PathOverride;

        private static string Path_ => PathOverride ?? Path.Combine(UserDataRoot.AppData(), "Garvavel", "licenseserver.config");

        public static bool IsConfigured => !string.IsNullOrEmpty(ServerUrl) && PublicKeys().Length > 0;

        /// <summary>The licence server's base URL, no trailing slash; null when not set.</summary>
        public static string ServerUrl => Setting("serverUrl")?.TrimEnd('/');

        /// <summary>The sign-in portal's base URL, no trailing slash; null when not set.</summary>
        public static string PortalUrl => Setting("portalUrl")?.TrimEnd('/');

        /// <summary>The 32-byte public keys; entries that are not base64 of 32 bytes are left out.</summary>
        public static byte[][] PublicKeys()
        {
            var keys = new List<byte[]>();
            foreach (string k in MiniJson.Strings(Read(), "publicKeys") ?? new List<string>())
            {
                try
                {
                    byte[] b = Convert.FromBase64String(k.Trim());
                    if (b.Length == 32) keys.Add(b);
                }
                catch (FormatException) { }
            }
            return keys.ToArray();
        }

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
