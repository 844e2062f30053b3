using Autodesk.Revit.DB;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing.Server;
using Garvavel.Core.State;
using Garvavel.Revit2024.Diagnostics;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Licensing;

/// <summary>
/// "Report an issue" from a licence screen (expired trial / offline grace / revoked
/// / nothing yet). It must work precisely when the licence check has failed -
/// that is when the user most wants to tell us. So this path uses plain
/// <see cref="Garvavel.Core.Telemetry.IssueReportSender"/> rather than anything
/// that itself depends on the blocked licensed command.
/// </summary>
internal static class LicenseIssueReporter
{
    /// <summary>
    /// Blocking: collects the description, shows the preview, redacts, then uploads.
    /// Everything happens on the Revit UI thread. The upload over the network is
    /// the slow part, but this is deliberately the simple/reliable shape - a user
    /// who just submitted a report will happily wait a few seconds, and a dropped
    /// report on a broken licence is exactly what this button exists to prevent.
    /// </summary>
    public static void ShowAndSend(nint handle, string checkReason, string commandName)
    {
        // A null result means the user closed the dialog without submitting, so nothing is built
        // or sent.
        var input = LicenseIssueDialog.Show(handle);
        if (input is null) return;

        // The endpoint and key are read here, outside the flow's try, so a config load failure
        // propagates to the caller rather than becoming a NetworkError outcome.
        var cfg = Garvavel.Core.Telemetry.TelemetryConfig.Load();
        var report = new Garvavel.Core.Telemetry.IssueReport(
            message: BuildMessage(input, checkReason, commandName),
            reporterName: null, reporterEmail: input.Email,
            diagnostics: ReportContext.BuildDiagnostics(),
            installId: ReportContext.InstallId,
            appVersion: ReportContext.AppVersion,
            revitYear: ReportContext.RevitYear,
            language: ReportContext.Language,
            licenseKeyId: ReportContext.LicenseKeyIndex,
            category: input.Category, severity: "red");

        Garvavel.Core.Telemetry.IssueReportResult result;
        try
        {
            // The flow redacts known personal values, asks the user to approve the preview, and
            // only then calls the sender with the redacted report.
            result = Garvavel.Core.Telemetry.IssueReportFlow.Run(report,
                ReportContext.KnownPersonalValues(),
                preview => ReportContext.ApprovePreview(handle, preview),
                redacted => Garvavel.Core.Telemetry.IssueReportSender.Send(redacted, cfg.EndpointUrl, cfg.ApiKey));
        }
        catch (System.Exception ex)
        {
            GarvavelLog.Exception("license.report.send", ex);
            // Any exception from preview, redaction or upload is reported as NetworkError
            // carrying only the exception type name, so the user still gets the failure dialog.
            result = new Garvavel.Core.Telemetry.IssueReportResult(Garvavel.Core.Telemetry.IssueReportOutcome.NetworkError, ex.GetType().Name);
        }
        // Cancelled means the user rejected the preview; no confirmation or failure message is
        // shown.
        if (result.Outcome == Garvavel.Core.Telemetry.IssueReportOutcome.Cancelled) return;

        var title = "Garvavel — " + L.T("license.report.title");
        if (result.Outcome == Garvavel.Core.Telemetry.IssueReportOutcome.Sent)
        {
            GarvavelLog.Write("license.report", $"sent ok category={input.Category} reason={checkReason}");
            VitDialog.Info(handle, title, L.T("license.report.title"), L.T("license.report.sent"), L.T("common.close"));
        }
        else
        {
            // Outcomes map to diagnostic reasons: Busy to timeout, ValidationFailed to validation_failed, RateLimited
            // to http_4xx, and anything else, including NetworkError, to offline.
            Garvavel.Core.Licensing.LicDiag.Err("licence_check", "issue_report",
                result.Outcome == Garvavel.Core.Telemetry.IssueReportOutcome.Busy ? Garvavel.Core.Diagnostics.DiagReason.timeout
                : result.Outcome == Garvavel.Core.Telemetry.IssueReportOutcome.ValidationFailed ? Garvavel.Core.Diagnostics.DiagReason.validation_failed
                : result.Outcome == Garvavel.Core.Telemetry.IssueReportOutcome.RateLimited ? Garvavel.Core.Diagnostics.DiagReason.http_4xx
                : Garvavel.Core.Diagnostics.DiagReason.offline);
            GarvavelLog.Write("license.report", $"send failed outcome={result.Outcome} detail={result.Detail ?? ""} category={input.Category}");
            // The failure text ends with the support address so the user can still reach support
            // by email when the upload fails.
            VitDialog.Info(handle,
                title,
                L.T("license.report.title"),
                L.T("license.report.failed") + "contact@support.example",
                L.T("common.close"));
        }
    }

    /// <summary>
    /// The user's text comes first, then a separator and key-value lines, so the check reason and
    /// blocked command travel with every report.
    /// </summary>
    private static string BuildMessage(LicenseIssueInput input, string checkReason, string commandName)
    {
        var sb = new System.Text.StringBuilder(256);
        sb.Append(input.Message);
        sb.Append("\n\n---\n");
        sb.Append("license_check_reason: ").Append(checkReason).Append('\n');
        sb.Append("blocked_command: ").Append(commandName).Append('\n');
        sb.Append("tier: ").Append("Beta");
        return sb.ToString();
    }
}
