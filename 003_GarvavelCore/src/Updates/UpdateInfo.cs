using System;
using System.Text;

namespace Garvavel.Core.Updates
{
    /// <summary>
    /// The static download manifest (spec §9.2). <c>Channel</c> is read but NOT acted on in this
    /// stage; today the field is passive.
    /// </summary>
    public sealed class UpdateInfo
    {
        /// <summary>
        /// Six-argument form: store URL and pin are null.
        /// </summary>
        public UpdateInfo(string latestVersion, string downloadUrl, string releaseNotesUrl,
                          string minimumVersion, DateTime? releaseDate, string channel)
            : this(latestVersion, downloadUrl, releaseNotesUrl, minimumVersion, releaseDate, channel, null) { }

        // Additive: storeUrl is OPTIONAL and PASSIVE. A manifest without it is exactly as valid as before.
        public UpdateInfo(string latestVersion, string downloadUrl, string releaseNotesUrl,
                          string minimumVersion, DateTime? releaseDate, string channel, string storeUrl)
            : this(latestVersion, downloadUrl, releaseNotesUrl, minimumVersion, releaseDate, channel, storeUrl, null) { }

        // Optional integrity pin: downloadSha256 is OPTIONAL (null = no pin, the pre-pin behavior),
        // already validated at the parse boundary (64 hex → lowercase) or nulled.
        public UpdateInfo(string latestVersion, string downloadUrl, string releaseNotesUrl,
                          string minimumVersion, DateTime? releaseDate, string channel,
                          string storeUrl, string downloadSha256)
        {
            // No validation is done here; callers pass values already checked by Parse.
            DownloadSha256 = downloadSha256;
            LatestVersion = latestVersion;
            DownloadUrl = downloadUrl;
            ReleaseNotesUrl = releaseNotesUrl;
            MinimumVersion = minimumVersion;
            ReleaseDate = releaseDate;
            Channel = channel;
            StoreUrl = storeUrl;
        }

        public string LatestVersion { get; }
        public string DownloadUrl { get; }
        public string ReleaseNotesUrl { get; }
        public string MinimumVersion { get; }
        public DateTime? ReleaseDate { get; }
        public string Channel { get; }
        /// <summary>Store listing URL. Null when absent/unsafe.</summary>
        public string StoreUrl { get; }

        /// <summary>Lowercase 64-hex SHA-256 pin for the installer. Null = no pin (pre-pin behavior).</summary>
        public string DownloadSha256 { get; }

        /// <summary>Pin in the grouped, human-scannable form for the dialog:
        /// <c>lowercase64hex</c> → <c>a000ca10 6090b660 …</c> (eight groups of eight separated by single
        /// spaces), easier to compare by eye than a raw 64-char string. Null when no pin.</summary>
        public string DownloadSha256Display
        {
            get
            {
                if (DownloadSha256 == null) return null;
                // Capacity is 64 + 8 = 72, which is room for the 71-character grouped form.
                var sb = new StringBuilder(DownloadSha256.Length + DownloadSha256.Length / 8);
                for (int i = 0; i < DownloadSha256.Length; i += 8)
                {
                    if (i > 0) sb.Append(' ');
                    // Min guards a pin whose length is not a multiple of 8. A 64-character pin
                    // gives 8 full groups.
                    sb.Append(DownloadSha256, i, Math.Min(8, DownloadSha256.Length - i));
                }
                return sb.ToString();
            }
        }
    }
}
