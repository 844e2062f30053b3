/*
 * Declares the internal contracts around the Solrivel backend: a thread that can be raised, shell
 * interfaces for opening setup, issue, link and tool views, the Revit operations the backend
 * reads, string tokens for content verdicts, and enums for model kind and fallback cause.
 */
using System;
namespace Garvavel.Revit2024.Solrivel
{
    internal interface ISolrivelApiThread
    {
        bool Raise();
    }
}
namespace Garvavel.Revit2024.Solrivel
{
    internal interface ISolrivelLinkShell
    {
        /// <summary>
        /// Shell methods return Result of Unit, which carries no value, so callers learn only
        /// whether the action succeeded.
        /// </summary>
        VitSchedules.Core.Contracts.Result<VitSchedules.Core.Contracts.Unit> OpenLinkModel(
            RevitModelIdentity model, string projectFolder);
    }
    internal interface ISolrivelReasonShell
    {
        VitSchedules.Core.Contracts.Result<VitSchedules.Core.Contracts.Unit> OpenEngineSetup(string reason);
    }
    internal interface ISolrivelIssueShell
    {
        VitSchedules.Core.Contracts.Result<VitSchedules.Core.Contracts.Unit> OpenIssueReport();
    }

    internal interface ISolrivelRevitOps
    {
        bool HasDocument { get; }
        string StatusText();
        System.Collections.Generic.IReadOnlyList<SolrivelLinkRow> LinkRows();
        SolrivelFixRun FixSilently(System.Collections.Generic.IReadOnlyList<string> paths);
        string ModelFolder { get; }
        /// <summary>
        /// Both delegates take a path: one tells whether it is already fixed, the other returns one
        /// of the SolrivelContentVerdict tokens.
        /// </summary>
        System.Func<string, bool> IsFixed { get; }
        System.Func<string, string> ContentVerdict { get; }
    }

    internal interface ISolrivelShell
    {
        bool DesktopAppRunning();
        bool OpenUrl(string url);
        bool CopyToClipboard(string text);
        VitSchedules.Core.Contracts.Result<VitSchedules.Core.Contracts.Unit> OpenEngineSetup();
    }

    /// <summary>
    /// Because the backend is IDisposable, whoever creates it must dispose it; Handle takes a JSON
    /// string and HostChanged a count of link findings.
    /// </summary>
    internal interface ISolrivelBackend : System.IDisposable
    {
        void Handle(string json);
        void HostChanged(int linkFindings);
    }

    internal static class SolrivelContentVerdict
    {
        public const string Broken = "broken_hebrew";
        public const string Clean = "clean";
        public const string Unchecked = "unchecked";
    }

    /// <summary>
    /// None is the first member of both enums, so it is their default value.
    /// </summary>
    internal enum SolrivelModelKind { None, Local, Cloud, Unsaved }
    internal enum SolrivelFallback { None, RuntimeMissing, FilesMissing, ControllerFailed, StartFailed }
}
namespace Garvavel.Revit2024.Solrivel
{
    internal interface ISolrivelToolOpenShell
    {
        VitSchedules.Core.Contracts.Result<VitSchedules.Core.Contracts.Unit> OpenTool(string openId);
    }
}
