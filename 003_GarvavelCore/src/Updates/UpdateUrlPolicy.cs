using System;

namespace Garvavel.Core.Updates
{
    /// <summary>
    /// Which URLs the UPDATER — chiefly the one that can download and LAUNCH an installer — is prepared
    /// to use. https-only stops cleartext; this stops a compromised, swapped, or redirected manifest
    /// steering users to an arbitrary https origin (spec §15). It is not code signing: it slows a
    /// manifest attack, it does not stop one where this host itself is the compromise.
    ///
    /// Two trust classes, deliberately different:
    ///  • downloads the updater will RUN (installer, release notes) — product-owned hosts only, and a
    ///    release notes link is a download-class URL too, never a blind browser redirect.
    ///  • store links the USER chooses — the Autodesk App Store — opened only on explicit consent and never
    ///    handed to the installer.
    /// </summary>
    public static class UpdateUrlPolicy
    {
        // The hosts this product serves downloads from: the public site, and this product's own GitHub
        // organization (github.com/product-org — the organization IS the fixed boundary).
        private static readonly string[] SiteHosts =
            { "product-site.example", "www.product-site.example" };
        /// <summary>
        /// A GitHub URL must be on this host and also under the organization path below.
        /// </summary>
        private const string GitHubHost = "github.com";
        /// <summary>
        /// The trailing slash means "/product-org-x/" and a bare "/product-org" are refused.
        /// </summary>
        private const string GitHubOrgPath = "/product-org/";
        private const string StoreHost = "apps.autodesk.com";

        /// <summary>An updater-runnable download: the site, or this product's own GitHub organization,
        /// over https with the default port, no userinfo, and a DNS host. Anything else is refused.</summary>
        public static bool IsAllowedDownload(Uri u)
        {
            // Every URL must pass the scheme, port, userinfo and DNS-host checks before any host
            // matching happens.
            if (!IsPlainHttps(u)) return false;
            return IsSite(u) || IsOwnGitHub(u);
        }

        /// <summary>Release notes are held to the same download-class rule as the installer
        /// (<see cref="IsAllowedDownload"/>).</summary>
        public static bool IsAllowedReleaseNotes(Uri u) => IsAllowedDownload(u);

        /// <summary>Runway link: the Autodesk App Store listing — the store contract's single
        /// host. Download-class release pages stay on the site + this product's own GitHub org
        /// (<see cref="IsAllowedDownload"/>).</summary>
        public static bool IsAllowedStore(Uri u)
        {
            if (!IsPlainHttps(u)) return false;
            return Same(u.Host, StoreHost);
        }

        /// <summary>
        /// Null is refused here, so the public methods return false for a null Uri.
        /// </summary>
        private static bool IsPlainHttps(Uri u)
            => u != null && u.IsAbsoluteUri
               && u.Scheme == Uri.UriSchemeHttps
               && u.IsDefaultPort                        // :8080 on a trusted host is not that host
               && string.IsNullOrEmpty(u.UserInfo)        // no credentials
               && u.HostNameType == UriHostNameType.Dns;  // no IP literal / bracketed host

        /// <summary>
        /// DNS names compare without case, so "GitHub.com" matches.
        /// </summary>
        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static bool IsSite(Uri u)
        {
            foreach (string h in SiteHosts) if (Same(u.Host, h)) return true;
            return false;
        }

        /// <summary>Only THIS product's GitHub organization, with a canonical path: the start is exactly
        /// <c>/product-org/…</c> (not a look-alike org name), and no path ENCODING — escaped
        /// slashes/backslashes that a percent-decoding consumer could turn into <c>..</c> — is accepted.</summary>
        private static bool IsOwnGitHub(Uri u)
        {
            if (!Same(u.Host, GitHubHost)) return false;
            string path = u.AbsolutePath;  // escape-canonicalized BUT not dot-segment-collapsed
            if (!path.StartsWith(GitHubOrgPath, StringComparison.OrdinalIgnoreCase)) return false; // case-insensitive: GitHub org names ignore case
            // A percent-ENCODED separator (%2e%2e, %2F, %5C) survives AbsolutePath — and a consumer that
            // decodes %XX BEFORE resolving dot segments would turn it into a live traversal while the
            // literal-segment check below sees only an opaque token. Any encoded reserved char is refused
            // rather than re-decoded. The raw `\` check stays for parsers that treat it as a separator.
            string lower = path.ToLowerInvariant();
            // Any percent-encoded dot, slash or backslash refuses the URL, even a harmless one,
            // because this check does no decoding.
            if (lower.Contains("%2e") || lower.Contains("%2f") || lower.Contains("%5c") || lower.Contains("\\"))
                return false;
            // Catches literal dot segments left in the path after parsing.
            foreach (string seg in path.Split('/'))
                if (seg == "." || seg == "..") return false;
            return true;
        }
    }
}
