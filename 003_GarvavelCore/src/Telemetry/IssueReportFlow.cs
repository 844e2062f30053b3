using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// The gate between what the user typed in the reporting form and what leaves the machine.
    /// The message and the diagnostics text are redacted of known identifying strings, e-mail
    /// addresses and Windows profile names, and the user must approve a preview before sending.
    /// </summary>
    public static class IssueReportFlow
    {
        public const string Redacted = "[redacted]";

        public static string Redact(string text, IEnumerable<string> known)
        {
            if (text == null) return null;
            string clean = text;
            // Longest first, so a project address does not lose to its own house number.
            foreach (string s in (known ?? Enumerable.Empty<string>())
                .Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim())
                .Where(k => k.Length >= 2).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(k => k.Length))
                clean = Regex.Replace(clean, Regex.Escape(s), Redacted, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            // E-mails and profile names are redacted after the known strings, including those
            // typed into the message.
            clean = EmailLike.Replace(clean, Redacted);
            // A logged Windows profile name (C:\Users\<name>\...) is an identifier like any other.
            clean = UserProfile.Replace(clean, "$1" + Redacted);
            return clean;
        }

        public static IssueReportResult Run(
            IssueReport raw,
            IEnumerable<string> known,
            Func<string, bool> approvePreview,
            Func<IssueReport, IssueReportResult> send)
        {
            if (raw == null) throw new ArgumentNullException(nameof(raw));
            var kept = (known ?? Enumerable.Empty<string>()).ToList();
            var scrubbed = new IssueReport(
                Redact(raw.Message, kept) ?? "",
                raw.ReporterName, raw.ReporterEmail, Redact(raw.Diagnostics, kept),
                raw.InstallId, raw.AppVersion, raw.RevitYear, raw.Language, raw.LicenseKeyId,
                raw.Category, raw.Severity);
            bool approved;
            try { approved = approvePreview(scrubbed.BuildJson()); }
            catch (Exception ex)
            {
                // A failed preview fails SAFE (nothing leaves) but is logged, so it does not look
                // identical to the user deciding against sending.
                approved = false;
                Diag.Error("telemetry", "report", DiagReason.approval_failed, ex, null);
            }
            if (!approved) return new IssueReportResult(IssueReportOutcome.Cancelled);
            // send receives the same object the user previewed, so what is sent matches what was
            // approved.
            return send(scrubbed);
        }

        static readonly Regex EmailLike = new Regex(
            @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);
        static readonly Regex UserProfile = new Regex(
            @"([A-Za-z]:[\\/][Uu][Ss][Ee][Rr][Ss][\\/])([^\\/\s'""]+)",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);
    }

    public readonly struct IssueReportResult
    {
        public IssueReportOutcome Outcome { get; }

        /// <summary>Optional detail accompanying the outcome.</summary>
        public string Detail { get; }

        public IssueReportResult(IssueReportOutcome outcome, string detail = null)
        {
            Outcome = outcome;
            Detail = detail;
        }
    }
}
