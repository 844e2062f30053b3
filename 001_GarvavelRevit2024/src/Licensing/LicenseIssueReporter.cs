/*
 * Lets a user report a license-gate problem. It shows the input dialog, builds an IssueReport with
 * diagnostic context, and runs it through IssueReportFlow with a preview-approval callback and a
 * send callback that uses the telemetry endpoint and key. The outcome decides the follow-up:
 * Cancelled shows nothing, Sent shows a confirmation, and every other outcome is recorded as a
 * licensing diagnostic and shown as a failure.
 */
using System;
using System.Text;
using Garvavel.Core.State;
using Garvavel.Core.Telemetry;
using Garvavel.Revit2024.Diagnostics;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Licensing
{
    /// <summary>
    /// Report Issue on the license-gate popups. Always sends regardless of telemetry/crash prefs
    /// and shows the real delivery result.
    /// </summary>
    internal static class LicenseIssueReporter
    {
        public static void ShowAndSend(IntPtr handle, string checkReason, string commandName)
        {
            LicenseIssueInput input = LicenseIssueDialog.Show(handle);
            // A null input ends the report without sending anything.
            if (input == null) return;

            // Only the endpoint URL and API key are used from this config.
            TelemetryConfig cfg = TelemetryConfig.Load();
            IssueReport report = new IssueReport(
                BuildMessage(input, checkReason, commandName),
                tierWanted: null,
                userEmail: input.Email,
                diagnostics: ReportContext.BuildDiagnostics(),
                installId: ReportContext.InstallId,
                appVersion: ReportContext.AppVersion,
                revitYear: ReportContext.RevitYear,
                lang: ReportContext.Language,
                licenseKeyIndex: ReportContext.LicenseKeyIndex,
                category: input.Category,
                severity: "red");

            IssueReportResult result;
            try
            {
                result = IssueReportFlow.Run(
                    report,
                    ReportContext.KnownPersonalValues(),
                    preview => ReportContext.ApprovePreview(handle, preview),
                    redacted => IssueReportSender.Send(redacted, cfg.EndpointUrl, cfg.ApiKey));
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("license.report.send", ex);
                // An exception from the flow is mapped to PreviewFailed, with the exception type
                // name as the detail, so it joins the failure branch.
                result = new IssueReportResult(IssueReportOutcome.PreviewFailed, ex.GetType().Name);
            }

            // A Cancelled outcome ends without any dialog.
            if (result.Outcome == IssueReportOutcome.Cancelled) return;

            string title = "Garvavel — " + Garvavel.Core.I18n.L.T("license.report.title");
            if (result.Outcome == IssueReportOutcome.Sent)
            {
                GarvavelLog.Write("license.report",
                    "sent ok category=" + input.Category + " reason=" + checkReason);
                VitDialog.Info(handle, title, Garvavel.Core.I18n.L.T("license.report.title"), Garvavel.Core.I18n.L.T("license.report.sent"),
                               Garvavel.Core.I18n.L.T("common.close"));
            }
            else
            {
                // Outcomes map to diagnostic reasons as follows: UploadFailed to UploadRejected,
                // UploadError to UploadNetworkError, EndpointMissing to EndpointMissing, and any
                // other outcome, including PreviewFailed, to RedactError.
                Garvavel.Core.Licensing.LicDiag.Err(Garvavel.Core.Diagnostics.DiagCategory.LicenceCheck, "issue_report",
                    result.Outcome == IssueReportOutcome.UploadFailed ? Garvavel.Core.Diagnostics.DiagReason.UploadRejected
                    : result.Outcome == IssueReportOutcome.UploadError ? Garvavel.Core.Diagnostics.DiagReason.UploadNetworkError
                    : result.Outcome == IssueReportOutcome.EndpointMissing ? Garvavel.Core.Diagnostics.DiagReason.EndpointMissing
                    : Garvavel.Core.Diagnostics.DiagReason.RedactError);
                GarvavelLog.Write("license.report",
                    $"send failed outcome={result.Outcome} detail={result.Detail ?? ""} category={input.Category}");
                // The failure text is followed by a support contact so the user can report
                // manually.
                VitDialog.Info(handle, title, Garvavel.Core.I18n.L.T("license.report.title"),
                    Garvavel.Core.I18n.L.T("license.report.failed") + "support@product.example",
                               Garvavel.Core.I18n.L.T("common.close"));
            }
        }

        /// <summary>
        /// Appends a machine-readable footer under a --- separator. Example: message Help, reason
        /// expired and command Fix give Help, a blank line, ---, then the lines
        /// license_check_reason: expired, blocked_command: Fix and tier: Beta, with no trailing
        /// newline.
        /// </summary>
        private static string BuildMessage(LicenseIssueInput input, string checkReason, string commandName)
        {
            StringBuilder sb = new StringBuilder(256);
            sb.Append(input.Message);
            sb.Append("\n\n---\n");
            sb.Append("license_check_reason: ").Append(checkReason).Append('\n');
            sb.Append("blocked_command: ").Append(commandName).Append('\n');
            sb.Append("tier: ").Append("Beta");
            return sb.ToString();
        }
    }
}
