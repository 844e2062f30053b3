/*
 * Holds an immutable, length-bounded issue report and turns it into one flat JSON object. The
 * constructor normalises every input once: the message becomes non-null and is cut to its limit,
 * each optional text is trimmed, set to null when blank and cut, and a negative licence key id is
 * discarded. BuildJson relies on that normalisation, always writing the message and writing each
 * optional field only when it is present, with strings escaped by the class's own JsonEscape so no
 * JSON library is needed.
 */
using System;
using System.Globalization;
using System.Text;

namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// Operator-submitted bug report. Separate from automatic telemetry: the operator explicitly
    /// composed it and hit "Send". Metadata + free-text only, no building content. Carries the same
    /// app_version, revit_year and language fields as the telemetry envelope so support can
    /// correlate the two.
    /// </summary>
    public sealed class IssueReport
    {
        public string Message { get; }
        public string ReporterName { get; }
        public string ReporterEmail { get; }
        public string Diagnostics { get; }
        public string InstallId { get; }
        public string AppVersion { get; }
        public string RevitYear { get; }
        public string Language { get; }
        public int? LicenseKeyId { get; }
        public string Category { get; }
        public string Severity { get; }
        public const string SeverityRed = "red";

        /// <summary>
        /// Limits count UTF-16 chars, not bytes; for the optional fields they apply after trimming,
        /// so surrounding whitespace never uses up the allowance.
        /// </summary>
        public const int MaxMessage = 4000;
        public const int MaxReporterName = 120;
        public const int MaxReporterEmail = 200;
        public const int MaxDiagnostics = 32000;
        public const int MaxInstallId = 64;
        public const int MaxAppVersion = 32;
        public const int MaxRevitYear = 8;
        public const int MaxLanguage = 8;
        public const int MaxCategory = 40;
        public const int MaxSeverity = 8;

        public IssueReport(
            string message,
            string reporterName = null,
            string reporterEmail = null,
            string diagnostics = null,
            string installId = null,
            string appVersion = null,
            string revitYear = null,
            string language = null,
            int? licenseKeyId = null,
            string category = null,
            string severity = null)
        {
            Category = TruncateOrNull(category, MaxCategory);
            Severity = TruncateOrNull(severity, MaxSeverity);
            // The message goes through Truncate rather than TruncateOrNull, so it is never null
            // and keeps its leading and trailing whitespace; a 5000-char message keeps its first
            // 4000 chars.
            Message = Truncate(message ?? "", MaxMessage);
            ReporterName = TruncateOrNull(reporterName, MaxReporterName);
            ReporterEmail = TruncateOrNull(reporterEmail, MaxReporterEmail);
            Diagnostics = TruncateOrNull(diagnostics, MaxDiagnostics);
            InstallId = TruncateOrNull(installId, MaxInstallId);
            AppVersion = TruncateOrNull(appVersion, MaxAppVersion);
            RevitYear = TruncateOrNull(revitYear, MaxRevitYear);
            Language = TruncateOrNull(language, MaxLanguage);
            // Zero is kept as a valid id, while -1 becomes null and is then left out of the JSON
            // entirely.
            LicenseKeyId = (licenseKeyId.HasValue && licenseKeyId.Value >= 0) ? licenseKeyId : null;
        }

        private static string Truncate(string s, int max)
        {
            if (s == null) return "";
            return s.Length <= max ? s : s.Substring(0, max);
        }

        private static string TruncateOrNull(string s, int max)
        {
            // Example: "  en-US  " with max 8 trims to "en-US" (5 chars) and is kept whole; "   "
            // trims to empty and becomes null.
            if (string.IsNullOrEmpty(s)) return null;
            string trimmed = s.Trim();
            if (trimmed.Length == 0) return null;
            return trimmed.Length <= max ? trimmed : trimmed.Substring(0, max);
        }

        public string BuildJson()
        {
            var sb = new StringBuilder(256);
            sb.Append('{');
            // The message key is always written, even when empty, so the smallest body is
            // {"message":""} and every later field can start with a comma.
            sb.Append("\"message\":\"").Append(JsonEscape(Message)).Append('"');

            AppendOptionalString(sb, "reporter_name", ReporterName);
            AppendOptionalString(sb, "reporter_email", ReporterEmail);
            AppendOptionalString(sb, "diagnostics", Diagnostics);
            AppendOptionalString(sb, "install_id", InstallId);
            AppendOptionalString(sb, "app_version", AppVersion);
            AppendOptionalString(sb, "revit_year", RevitYear);
            AppendOptionalString(sb, "language", Language);
            AppendOptionalString(sb, "category", Category);
            AppendOptionalString(sb, "severity", Severity);

            // Written as an unquoted JSON number in invariant culture, so no locale can insert
            // separators.
            if (LicenseKeyId.HasValue)
                sb.Append(",\"license_key_id\":").Append(
                    LicenseKeyId.Value.ToString(CultureInfo.InvariantCulture));

            sb.Append('}');
            return sb.ToString();
        }

        private static void AppendOptionalString(StringBuilder sb, string key, string value)
        {
            // Because the constructor already turned blank values into null, a missing key in the
            // body means the value was not supplied.
            if (string.IsNullOrEmpty(value)) return;
            sb.Append(",\"").Append(key).Append("\":\"").Append(JsonEscape(value)).Append('"');
        }

        internal static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.AppendFormat("\\u{0:x4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
