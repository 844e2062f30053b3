using System;
using System.Security.Cryptography;
using System.Text;

namespace Garvavel.Core.Solrivel
{
    /// <summary>
    /// Freshness + identity stamp for a SOLRIVEL → Garvavel request.
    /// SOLRIVEL stamps every request it sends toward Garvavel; Garvavel rejects (fail-closed) when the stamp is
    /// absent, stale, or the source is unknown. The envelope carries NO license material.
    /// </summary>
    public static class BridgeEnvelope
    {
        /// <summary>Protocol version carried in every stamp; mismatch = incompatible sender.</summary>
        public const int Version = 2;

        /// <summary>Max acceptable age of a stamped request (seconds). Both sides are local and share one UTC
        /// epoch (<see cref="DateTimeOffset.UtcNow"/>), so only a small skew tolerance is needed.</summary>
        public const int MaxAgeSeconds = 60;

        /// <summary>Known stamp sources. Anything outside this set — including an empty or missing source — is
        /// rejected (fail-closed: never "trust because the field is blank").</summary>
        public static readonly string[] KnownSources = { SourceSolrivelMcp, SourceNodeMcp, SourceTest };

        /// <summary>
        /// Every stamp source must match one of these three values exactly; KnownSources is built
        /// from them, so a new source needs an entry there too.
        /// </summary>
        public const string SourceSolrivelMcp = "solrivel-mcp";     // SOLRIVEL's chat pane (the hardened app channel)
        public const string SourceNodeMcp = "garvavel-mcp";
        public const string SourceTest = "factory-test";

        /// <summary>Read tools: free to call, NO approval gate, but freshness is still enforced.</summary>
        public static readonly string[] ReadTools =
            { "garvavel_status", "garvavel_scan_links", "garvavel_license_status" };

        /// <summary>Write tools: these MUTATE drawings and MUST clear the approval gate.</summary>
        public static readonly string[] WriteTools =
            { "garvavel_fix_text" };

        /// <summary>
        /// Ordinal match against ReadTools, so case or whitespace variants are not read tools. A
        /// null tool never matches and returns false.
        /// </summary>
        public static bool IsReadTool(string tool)
        {
            foreach (string t in ReadTools)
                if (string.Equals(t, tool, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Same ordinal rule as IsReadTool. A name that is in neither list is treated as neither
        /// read nor write.
        /// </summary>
        public static bool IsWriteTool(string tool)
        {
            foreach (string t in WriteTools)
                if (string.Equals(t, tool, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>SHA-256 hex over <c>tool + "\n" + args</c> (UTF-8). Links an approval/stamp to one exact,
        /// immutable tool+args pair — SOLRIVEL and Garvavel must compute it identically.</summary>
        public static string ComputeArgsHash(string tool, string argsJson)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The "\n" separator keeps tool "ab" with args "c" from hashing the same as tool
                // "a" with args "bc". A null tool or args concatenates as empty.
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(tool + "\n" + argsJson));
                var sb = new StringBuilder(bytes.Length * 2);
                // Lowercase two-digit hex per byte, so the result is always 64 characters. Both
                // sides must use this exact casing to compare hashes.
                foreach (byte b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>True if a stamped request is within the freshness window (skew-tolerant, both directions).</summary>
        public static bool IsFresh(long requestUnixSeconds, long nowUnixSeconds)
        {
            // A positive age means the request is in the past and a negative age means it is in
            // the future. Both are bounded by MaxAgeSeconds.
            long age = nowUnixSeconds - requestUnixSeconds;
            // Inclusive on both ends. With now=1000, request times from 940 to 1060 pass, and 939
            // or 1061 fail.
            return age <= MaxAgeSeconds && age >= -MaxAgeSeconds;
        }

        // Structured rejection codes (machine-readable; the SOLRIVEL-owned tutorial layer maps these to wording).
        public const string CodeStale          = "stale_request";
        public const string CodeBadHash        = "bad_hash";
        public const string CodeUnknownSource  = "unknown_source";  // unknown_source — rejected before gate
        public const string CodeEnvelopeRequired = "envelope_required";
        public const string CodeApprovalRequired = "approval_required";
        public const string CodeDeclined       = "declined";
        public const string CodeMalformed      = "malformed_request";
        public const string CodeRateLimited    = "rate_limited";
        public const string CodeUnknownTool    = "unknown_tool";
    }
}
