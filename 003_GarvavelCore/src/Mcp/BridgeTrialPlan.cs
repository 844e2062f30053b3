/*
 * Defines the bridge's fixed vocabulary, the JSON fragments of its success responses, and the plan
 * object handed from trial planning to the shortfall card. BridgeTools maps aliases to canonical
 * tool names and classifies them, leaving read tools and known sources to BridgeEnvelope.
 * BridgeWire builds comma-separated fields without enclosing braces for callers to embed in a
 * response object, reducing each value to a known or restricted form so that the hand-built JSON
 * keeps its shape. BridgeTrialPlan only holds values.
 */
using System.Linq;

namespace Garvavel.Core.Mcp {
    /// <summary>Canonical tool names plus the tool taxonomy
    /// (read vs work).</summary>
    public static class BridgeTools
    {
        public const string Status = "garvavel_status";
        public const string ScanLinks = "garvavel_scan_links";
        public const string FixText = "garvavel_fix_text";
        public const string ExportView = "garvavel_export_view";
        public const string LicenseStatus = "garvavel_license_status";

        public const string CodeMalformed = "malformed_request";
        public const string CodeRateLimited = "rate_limited";
        public const string CodeUnknownTool = "unknown_tool";

        /// <summary>
        /// The read tools are defined by BridgeEnvelope, not by the Known list below.
        /// </summary>
        public static string[] ReadTools => Garvavel.Core.Solrivel.BridgeEnvelope.ReadTools;

        public static string Canonical(string name)
        {
            // Aliases are matched after trimming and lower-casing, so Ping and status both become
            // garvavel_status; a name that is already canonical passes through unchanged, and any
            // other name is returned normalised for IsKnown to reject.
            string n = (name ?? "").Trim().ToLowerInvariant();
            switch (n)
            {
                case "status": case "ping": return Status;
                case "scan_links": return ScanLinks;
                case "fix_text": return FixText;
                case "export_view": return ExportView;
                case "license_status": return LicenseStatus;
                default: return n;
            }
        }

        public static bool IsRead(string canonicalTool) =>
            Garvavel.Core.Solrivel.BridgeEnvelope.IsReadTool(canonicalTool);

        public static readonly string[] Known =
        {
            Status, ScanLinks, FixText, ExportView, LicenseStatus,
        };

        /// <summary>
        /// Exact ordinal lookup, so it expects the output of Canonical.
        /// </summary>
        public static bool IsKnown(string canonicalTool) => System.Array.IndexOf(Known, canonicalTool) >= 0;

        public static bool IsKnownSource(string source) =>
            source != null && System.Array.IndexOf(Garvavel.Core.Solrivel.BridgeEnvelope.KnownSources, source) >= 0;
    }

    /// <summary>v2 success result fields.</summary>
    public static class BridgeWire
    {
        public const string Unchecked = "unchecked";
        public const int MaxModelKeyLength = 79;

        public static readonly string[] Caps = { "scan_status", "fix_outcome_v2", "pricing" };

        public static readonly string[] LinkStatuses =
        {
            "fixed", "broken_hebrew", "clean", "missing", "unreadable", "unchecked",
        };

        /// <summary>
        /// Emits revitVersion, engineDeployed and the caps array as bare fields; a version that
        /// fails CleanVersion is sent as an empty string.
        /// </summary>
        public static string StatusFields(string revitVersion, bool engineDeployed)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("\"revitVersion\":\"").Append(BridgeQueue.Esc(CleanVersion(revitVersion))).Append("\",");
            sb.Append("\"engineDeployed\":").Append(engineDeployed ? "true" : "false").Append(',');
            sb.Append("\"caps\":[");
            for (int i = 0; i < Caps.Length; i++) { if (i > 0) sb.Append(','); sb.Append('"').Append(Caps[i]).Append('"'); }
            return sb.Append(']').ToString();
        }

        public static string ModelFields(string modelKey, bool cloud)
        {
            // An unsafe key returns an empty string, so the caller gets neither modelKey nor
            // cloud.
            if (!IsSafeModelKey(modelKey)) return "";
            return "\"modelKey\":\"" + modelKey + "\",\"cloud\":" + (cloud ? "true" : "false");
        }

        /// <summary>Non-empty, at most MaxModelKeyLength characters, not "." or "..",
        /// and free of characters invalid in a file name.</summary>
        public static bool IsSafeModelKey(string k)
        {
            if (string.IsNullOrEmpty(k) || k.Length > MaxModelKeyLength || k == "." || k == "..") return false;
            char[] bad = System.IO.Path.GetInvalidFileNameChars();
            foreach (char c in k) if (System.Array.IndexOf(bad, c) >= 0) return false;
            return true;
        }

        public static string CleanVersion(string v)
        {
            string t = (v ?? "").Trim();
            // Keeps only 1 to 12 digits and dots after trimming; any other input becomes an empty
            // string.
            if (t.Length == 0 || t.Length > 12) return "";
            foreach (char c in t) if (!((c >= '0' && c <= '9') || c == '.')) return "";
            return t;
        }

        /// <summary>
        /// A null or unlisted status collapses to unchecked, so the wire carries only values from
        /// LinkStatuses.
        /// </summary>
        public static string LinkStatus(string status)
        {
            if (status != null)
                foreach (string s in LinkStatuses) if (string.Equals(s, status, System.StringComparison.Ordinal)) return s;
            return Unchecked;
        }

        public static string LinkStatusField(string status) => "\"status\":\"" + LinkStatus(status) + "\"";

        /// <summary>
        /// Only the file name of the first failure is sent, and a negative use count is clamped to
        /// 0.
        /// </summary>
        public static string FixFields(string firstFailedPathOrName, int trialUsesConsumed)
        {
            return "\"firstFailedFile\":\""
                + BridgeQueue.Esc(FileNameOnly(firstFailedPathOrName)) + "\","
                + "\"trialUsesConsumed\":"
                + System.Math.Max(0, trialUsesConsumed).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string FileNameOnly(string pathOrName)
        {
            if (pathOrName == null || pathOrName.Length == 0) return "";
            // Trailing separators are trimmed first, and both slash kinds count, so C:\work\a.dwg\
            // gives a.dwg.
            string t = pathOrName.TrimEnd('\\', '/');
            int slash = System.Math.Max(t.LastIndexOf('\\'), t.LastIndexOf('/'));
            return (slash >= 0 ? t.Substring(slash + 1) : t).Trim();
        }
    }
}

namespace Garvavel.Core.Mcp {
    /// <summary>The trial picture of one metered request: its files by kind, the licence snapshot
    /// and whether the DWG engine is deployed (which decides the planned cost).</summary>
    public sealed class BridgeTrialPlan
    {
        /// <summary>
        /// No counts are checked here, so the values are stored exactly as given.
        /// </summary>
        public BridgeTrialPlan(int dwgFiles, int otherFiles, Garvavel.Core.Solrivel.SolrivelLicenseSnapshot snapshot, bool engineDeployed)
        {
            DwgFiles = dwgFiles;
            OtherFiles = otherFiles;
            Snapshot = snapshot;
            EngineDeployed = engineDeployed;
        }

        public int DwgFiles { get; }
        public int OtherFiles { get; }
        public Garvavel.Core.Solrivel.SolrivelLicenseSnapshot Snapshot { get; }
        public bool EngineDeployed { get; }
    }
}
