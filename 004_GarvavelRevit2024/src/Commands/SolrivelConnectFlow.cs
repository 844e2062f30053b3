/*
 * Drives the connect dialog for the bundled solrivel-mcp.exe. It first runs the exe with --status,
 * and the exit code picks the dialog: -1 shows a missing message, 0 offers disconnect, and any
 * other code offers connect, except 2, which offers no connect button. Connect and Disconnect run
 * the exe again with their own verb, and only exit code 0 flips GarvavelApp's MCP bridge flag.
 * Each run blocks the calling thread for up to 10 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using Garvavel.Core.I18n;
using Garvavel.Core.State;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands;

/// <summary>
/// «Solrivel — the AI tool»: a short explanation, then — for the user who said yes —
/// solrivel-mcp.exe connects Claude Desktop.
///
/// <para>The decision here is the person's: nothing is connected until they press yes.
/// When there is no Claude Desktop, the dialog says so and offers no connect button.</para>
/// </summary>
internal static class SolrivelConnectFlow
{
    private const int ExitOk = 0;
    private const int ExitNoClaudeDesktop = 2;
    private const int ExitInvalidConfig = 3;
    /// <summary>
    /// This value is produced by RunExe itself when the exe did not run to completion, not by the
    /// exe.
    /// </summary>
    private const int ExitDidNotRun = -1;

    /// <summary>
    /// The title is rebuilt on every read, so it follows the current UI language.
    /// </summary>
    private static string Title => "Garvavel — " + L.T("ribbon.panel.solrivel");

    public static void Show(IntPtr owner)
    {
        int status = RunExe("--status");
        GarvavelLog.Write("solrivel.connect", "status=" + status);
        if (status == ExitDidNotRun)
        {
            Message(owner, L.T("solrivel.connect.missing"));
            return;
        }
        if (status == ExitOk)
        {
            GarvavelApp.SetMcpBridge(true); // status=0 is the witness that the exe ran
            VitResult again = new VitDialog(Title)
                .Head(L.T("ecoTool.solrivel.head"))
                .Text(L.T("solrivel.connected.text"))
                .Link(L.T("solrivel.disconnect"))
                .Link(L.T("solrivel.connect.more"))
                .Primary(L.T("common.close"))
                .Show(owner);
            // Link1 and Link2 follow the order of the Link calls above: first disconnect, then the
            // more-info link.
            if (again == VitResult.Link1) Disconnect(owner);
            else if (again == VitResult.Link2) OpenSite();
            return;
        }
        // Every status other than 2 counts as connectable, including 3 and unknown codes.
        bool connectable = status != ExitNoClaudeDesktop;
        var dialog = new VitDialog(Title)
            .Head(L.T("ecoTool.solrivel.head"))
            .Text(connectable ? L.T("solrivel.connect.text") : L.T("solrivel.connect.noClaude"))
            .Link(L.T("solrivel.connect.more"));
        if (connectable) dialog.Primary(L.T("solrivel.connect.primary"));
        // Only one link was added here, so Link1 means the more-info link; Connect runs only on
        // the primary button, which exists only when connectable.
        VitResult r = dialog
            .Secondary(L.T("ecoTool.notNow")).DefaultSecondary().Show(owner);
        if (r == VitResult.Link1) OpenSite();
        else if (r == VitResult.Primary) Connect(owner);
    }

    private static void Connect(IntPtr owner)
    {
        int code = RunExe("--connect");
        GarvavelLog.Write("solrivel.connect", "connect=" + code);
        if (code == ExitOk)
        {
            GarvavelApp.SetMcpBridge(true);
            VitDialog.Info(owner, Title, L.T("solrivel.connect.done.head"),
                L.T("solrivel.connect.done.text"), L.T("common.close"));
        }
        else Message(owner, code == ExitInvalidConfig
            ? L.T("solrivel.connect.badConfig") : L.T("solrivel.connect.failed"));
    }

    private static void Disconnect(IntPtr owner)
    {
        int code = RunExe("--disconnect");
        GarvavelLog.Write("solrivel.connect", "disconnect=" + code);
        if (code == ExitOk)
        {
            GarvavelApp.SetMcpBridge(false);
            Message(owner, L.T("solrivel.disconnect.done"));
        }
        else Message(owner, code == ExitInvalidConfig
            ? L.T("solrivel.connect.badConfig") : L.T("solrivel.connect.failed"));
    }

    private static void Message(IntPtr owner, string text)
    {
        VitDialog.Info(owner, Title, L.T("ecoTool.solrivel.head"), text, L.T("common.close"));
    }

    private static void OpenSite()
    {
        // UseShellExecute hands the address to the shell's default handler; a failure is only
        // logged, and no dialog is shown.
        try { Process.Start(new ProcessStartInfo("https://plugin-site.example/ai-tool") { UseShellExecute = true }); }
        catch (Exception ex) { GarvavelLog.Exception("solrivel.connect.site", ex); }
    }

    /// <summary>
    /// Runs solrivel-mcp.exe with the given verb, bounded by a 10-second deadline.
    /// Returns the exit code, or -1 when the exe is missing, failed to start or timed out.
    /// </summary>
    private static int RunExe(string verb)
    {
        // The exe is expected under the data directory's bin folder; if it is absent, -1 is
        // returned without trying to start it.
        string exe = Path.Combine(GarvavelConfig.DataDir(), "bin", "solrivel-mcp.exe");
        if (!File.Exists(exe)) return ExitDidNotRun;
        try
        {
            // The verb is followed by the fixed target argument, for example "--status claude"; no
            // shell or console window is used.
            var psi = new ProcessStartInfo(exe, verb + " claude")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using (Process p = Process.Start(psi))
            {
                // The exe gets 10000 ms to finish. On timeout it is killed, and
                // InvalidOperationException is ignored in case it exited in the meantime; -1 is
                // returned either way.
                if (p.WaitForExit(10000)) return p.ExitCode;
                try { p.Kill(); } catch (InvalidOperationException) { }
                return ExitDidNotRun;
            }
        }
        catch (Exception ex)
        {
            // Any start failure, such as a blocked or corrupt exe, is logged and reported as -1,
            // the same as a missing exe.
            GarvavelLog.Exception("solrivel.connect.exe", ex);
            return ExitDidNotRun;
        }
    }
}
