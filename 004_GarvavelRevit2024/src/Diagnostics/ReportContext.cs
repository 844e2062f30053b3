using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;
using Garvavel.Core.Licensing.Server;
using Garvavel.Core.State;
using Garvavel.Core.Telemetry;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Diagnostics;

/// <summary>
/// What an issue report carries besides the member's own text: the product fields support
/// correlates with telemetry, the optional diagnostics block (version, Revit year, language,
/// plan, session id and the scrubbed tail of the local log), the identifying values to take
/// out before anything leaves the machine, and the preview the member must approve.
/// </summary>
internal static class ReportContext
{
    /// <summary>How many log lines the diagnostics block takes from the end of diagnostic.log.</summary>
    private const int LogTailLines = 400;

    /// <summary>Room left in the report's diagnostics field for the log tail.</summary>
    private const int MaxTailChars = IssueReport.MaxDiagnostics - 1000;

    public static string AppVersion => "0.6.1";
    public static string RevitYear => "2024";
    public static string Language => L.Lang;

    public static string InstallId
    {
        get { try { return InstallIdProvider.Get(); } catch { return null; } }
    }

    /// <summary>The licence key's index when a verdict with one is cached; null otherwise.</summary>
    public static int? LicenseKeyIndex
    {
        get
        {
            var verdict = LicenseManager.PeekCached();
            return verdict != null && verdict.KeyIndex >= 0 ? verdict.KeyIndex : (int?)null;
        }
    }

    /// <summary>Values that identify this machine or person in a log line: user, machine and profile folder.</summary>
    public static IEnumerable<string> KnownSensitiveForLog()
    {
        var values = new List<string>();
        void Add(Func<string> read)
        {
            try { string v = read(); if (!string.IsNullOrWhiteSpace(v)) values.Add(v); } catch { }
        }
        Add(() => Environment.UserName);
        Add(() => Environment.MachineName);
        Add(() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        Add(() => Environment.UserDomainName);
        return values;
    }

    /// <summary>Everything <see cref="KnownSensitiveForLog"/> names, plus the signed-in account.</summary>
    public static IEnumerable<string> KnownPersonalValues()
    {
        var values = KnownSensitiveForLog().ToList();
        try
        {
            string subject = EntitlementStore.LoadAny()?.V2?.Subject;
            if (!string.IsNullOrWhiteSpace(subject)) values.Add(subject);
        }
        catch { }
        return values;
    }

    /// <summary>The diagnostics block: product fields, then the last lines of the log, scrubbed.</summary>
    public static string BuildDiagnostics()
    {
        var sb = new StringBuilder();
        sb.Append("app_version: ").Append(AppVersion).Append('\n');
        sb.Append("revit_year: ").Append(RevitYear).Append('\n');
        sb.Append("language: ").Append(Language).Append('\n');
        sb.Append("plan: ").Append(LicenseManager.TierName).Append('\n');
        sb.Append("session_id: ").Append(DiagSession.Id).Append('\n');
        sb.Append("--- diagnostic.log (last ").Append(LogTailLines).Append(" lines) ---\n");
        string tail;
        try
        {
            string[] all = File.Exists(GarvavelLog.LogPath) ? ReadShared(GarvavelLog.LogPath) : new string[0];
            tail = LogScrubber.Scrub(string.Join("\n", all.Skip(Math.Max(0, all.Length - LogTailLines))), KnownSensitiveForLog());
        }
        catch (Exception ex)
        {
            tail = "(log unreadable: " + ex.GetType().Name + ")";
        }
        // The newest lines matter most, so a tail too long for the report loses its oldest part.
        if (tail.Length > MaxTailChars) tail = tail.Substring(tail.Length - MaxTailChars);
        sb.Append(tail);
        return sb.ToString();
    }

    /// <summary>Shows exactly what will be sent; true only when the member chooses Send.</summary>
    public static bool ApprovePreview(IntPtr owner, string preview)
    {
        return new VitDialog("Garvavel — " + L.T("report.title"))
            .Head(L.T("report.preview.heading"))
            .Scrolling(preview)
            .Primary(L.T("report.preview.send"))
            .Secondary(L.T("common.cancel"))
            .DefaultSecondary(true)
            .Show(owner) == VitResult.Primary;
    }

    /// <summary>The log is being written by this process too, so it is read without locking it.</summary>
    private static string[] ReadShared(string path)
    {
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var reader = new StreamReader(fs, Encoding.UTF8))
            return reader.ReadToEnd().Replace("\r\n", "\n").Split('\n');
    }
}
