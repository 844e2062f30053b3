using System;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;
using Garvavel.Core.State;
using Garvavel.Core.Telemetry;
using Garvavel.Revit2024.Diagnostics;
using Garvavel.Revit2024.Licensing;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// Garvavel — Report Issue (ribbon brand panel, the fix-failure dialogs and the SOLRIVEL pane):
/// the member writes what happened in <see cref="ReportIssueDialog"/>, may attach the scrubbed
/// diagnostics, approves the exact preview, and the report is posted to the report endpoint.
/// When it cannot be posted, the report is put on the clipboard to send by e-mail.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class ReportIssueCommand : IExternalCommand
{
    private const string SupportAddress = "contact@support.example";

    /// <summary>
    /// The license gate comes first, as for every gated command; a report never counts as a use.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.Ensure(commandData, false, false))
        {
            Diag.Error("report_issue", "gate", DiagReason.license_denied);
            return Result.Cancelled;
        }
        Run(commandData.Application.Application, null, licenseChecked: true);
        return Result.Succeeded;
    }

    /// <summary>
    /// The whole report flow. <paramref name="data"/> prefills the message (a failure dialog
    /// passes what failed, and diagnostics then start ticked). A caller that has not already
    /// passed the license gate (<paramref name="licenseChecked"/> false, the pane) is gated here.
    /// </summary>
    public static void Run(Autodesk.Revit.ApplicationServices.Application app, string? data, bool licenseChecked)
    {
        if (!licenseChecked && !LicenseGuard.EnsureFromPane(false, false, nameof(ReportIssueCommand)))
        {
            Diag.Error("report_issue", "gate", DiagReason.license_denied);
            return;
        }
        IntPtr owner = Process.GetCurrentProcess().MainWindowHandle;
        string title = "Garvavel — " + L.T("report.title");

        ReportIssueInput input = ReportIssueDialog.Show(owner, data, attachDiagnostics: !string.IsNullOrEmpty(data));
        if (input == null) return;

        string revitYear = ReportContext.RevitYear;
        string revitUser = null;
        try { revitYear = app?.VersionNumber ?? revitYear; revitUser = app?.Username; } catch { }
        var known = ReportContext.KnownPersonalValues().ToList();
        if (!string.IsNullOrWhiteSpace(revitUser)) known.Add(revitUser);

        var report = new IssueReport(
            input.Message, input.Name, input.Email,
            input.AttachDiagnostics ? ReportContext.BuildDiagnostics() : null,
            ReportContext.InstallId, ReportContext.AppVersion, revitYear, ReportContext.Language,
            ReportContext.LicenseKeyIndex);

        IssueReport approved = null;
        IssueReportResult result;
        try
        {
            var cfg = TelemetryConfig.Load();
            result = IssueReportFlow.Run(report, known,
                preview => ReportContext.ApprovePreview(owner, preview),
                redacted =>
                {
                    approved = redacted;
                    return IssueReportSender.Send(redacted, cfg.EndpointUrl, cfg.ApiKey);
                });
        }
        catch (Exception ex)
        {
            GarvavelLog.Exception("report.send", ex);
            result = new IssueReportResult(IssueReportOutcome.NetworkError, ex.GetType().Name);
        }
        GarvavelLog.Write("report.send", $"outcome={result.Outcome} detail={result.Detail ?? ""} diagnostics={input.AttachDiagnostics}");
        try { Telemetry.TelemetryService.Track("command_invoked", "command", "report_issue", "success", result.Outcome == IssueReportOutcome.Sent, "duration_ms", 0L); } catch { }

        // A declined preview sends nothing and needs no message.
        if (result.Outcome == IssueReportOutcome.Cancelled) return;
        if (result.Outcome == IssueReportOutcome.Sent)
        {
            GarvavelToast.ShowSuccess(L.T("report.toast.sent"), owner);
            return;
        }

        Diag.Error("report_issue", "send", result.Outcome == IssueReportOutcome.NotConfigured ? DiagReason.not_configured
            : result.Outcome == IssueReportOutcome.BadKey ? DiagReason.bad_key
            : result.Outcome == IssueReportOutcome.ValidationFailed ? DiagReason.validation_failed
            : DiagReason.network);
        string why = L.T(result.Outcome == IssueReportOutcome.NotConfigured ? "report.err.notConfigured"
            : result.Outcome == IssueReportOutcome.BadKey ? "report.err.badKey"
            : result.Outcome == IssueReportOutcome.ValidationFailed ? "report.err.validation"
            : "report.err.network");
        // The fallback copies what the member approved (or, failing before the preview, what
        // they wrote), never the raw diagnostics.
        IssueReport copy = approved ?? new IssueReport(IssueReportFlow.Redact(input.Message, known));
        string text = copy.Message + (copy.Diagnostics != null ? "\n\n" + copy.Diagnostics : "");
        bool copied = ClipboardRetry.TrySet(text, new Action<string>[]
        {
            s => Win32Clipboard.SetText(IntPtr.Zero, s),
            s => System.Windows.Clipboard.SetText(s),
        }, ms => System.Threading.Thread.Sleep(ms), ex => GarvavelLog.Exception("report.fallback.copy", ex), 5, 80);
        VitDialog.Info(owner, title, L.T("report.fallback.title"),
            why + "\n\n" + L.T(copied ? "report.fallback.copied" : "report.fallback.copyFailed") + "\n" + SupportAddress,
            L.T("common.close"));
    }
}
