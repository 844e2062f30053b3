using System.Diagnostics;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;
using Garvavel.Core.Ui;
using Garvavel.Revit2024.Diagnostics;
using Garvavel.Revit2024.Licensing;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// Garvavel — About (ribbon brand panel): version, plan, vendor and contact in one dialog, with
/// a link to the vendor's site.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class AboutCommand : IExternalCommand
{
    private const string VendorUrl = "https://vendor.example";
    private const string ContactAddress = "contact@support.example";

    /// <summary>Gated like the other free commands; it never counts as a use.</summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.Ensure(commandData, false, false))
        {
            Diag.Error("about", "gate", DiagReason.license_denied);
            return Result.Cancelled;
        }
        // The plan of the account when a verdict is cached; the product tier otherwise.
        string plan = LicenseManager.PeekCached()?.Plan;
        if (string.IsNullOrWhiteSpace(plan)) plan = LicenseManager.TierName;

        var body = new StringBuilder();
        body.AppendLine(L.T("about.tagline"));
        body.AppendLine();
        body.AppendLine(L.T("about.version") + ": " + Bidi.Ltr(ReportContext.AppVersion) + " (Revit " + ReportContext.RevitYear + ")");
        body.AppendLine(L.T("about.tier") + ": " + Bidi.Ltr(plan));
        body.AppendLine(L.T("about.vendor") + ": Garvavel");
        body.Append(L.T("about.contact") + ": " + Bidi.Ltr(ContactAddress));

        var owner = Process.GetCurrentProcess().MainWindowHandle;
        var result = new VitDialog("Garvavel — " + L.T("ribbon.about"))
            .Head("Garvavel")
            .Text(body.ToString())
            .Link(Bidi.Ltr(VendorUrl))
            .Primary(L.T("common.close"))
            .Show(owner);
        if (result == VitResult.Link1)
        {
            try { Process.Start(new ProcessStartInfo(VendorUrl) { UseShellExecute = true }); }
            catch (System.Exception ex) { Garvavel.Core.State.GarvavelLog.Write("about", "open vendor page failed: " + ex.GetType().Name); }
        }
        try { Telemetry.TelemetryService.Track("command_invoked", "command", "about", "success", true, "duration_ms", 0L); } catch { }
        return Result.Succeeded;
    }
}
