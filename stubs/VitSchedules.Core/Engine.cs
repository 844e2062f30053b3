// Replacement for VitSchedules.Core (the maker's other product, not available): Ai.Pane and Ai.Providers,
// the assistant engine the Solrivel pane hosts. The engine itself can't be had, so this is a plain
// stand-in: the host interfaces as the add-in implements them, and a PaneController that answers every
// request from the page with a clear "engine unavailable" failure.
using System;
using VitSchedules.Core.Ai.Frozen;
using VitSchedules.Core.Contracts;
using VitSchedules.Core.Json;

namespace VitSchedules.Core.Ai.Pane
{
    /// <summary>The pane's view of its host, implemented by the add-in.</summary>
    public interface IPaneHost
    {
        string Surface { get; }
        ILicenseStatus License { get; }
        ISolrivelTelemetry Telemetry { get; }
        IRevitTools Revit { get; }
        IEngineStore Engines { get; }
        IClock Clock { get; }
        string ModelFolder { get; }
        string Theme { get; }
        bool DesktopAppRunning { get; }
        void OpenUrl(string url);
        void CopyToClipboard(string text);
        Result<Unit> OpenEngineSetup();
    }

    public interface IEngineSetupReasonHost
    {
        Result<Unit> OpenEngineSetup(string reason);
    }

    public interface IDocumentTitleHost
    {
        string DocumentTitle { get; }
        string DocumentFullTitle { get; }
    }

    public interface IHostAppNameHost
    {
        string HostAppName { get; }
    }

    public interface IIssueReportHost
    {
        Result<Unit> OpenIssueReport();
    }

    public interface IToolOpenHost
    {
        Result<Unit> OpenTool(string openId);
    }

    public interface IPaneModelIdentity
    {
        string ModelKey { get; }
        string ModelPath { get; }
    }

    /// <summary>
    /// Stand-in for the engine's side of the web pane. Every request that carries an id is answered
    /// <c>{"id":..,"ok":false,"code":"engine_unavailable"}</c>; nothing else is sent.
    /// </summary>
    public sealed class PaneController : IDisposable
    {
        private const string UnavailableCode = "engine_unavailable";

        private readonly IPaneHost _host;
        private volatile Action<string> _post;

        public PaneController(IPaneHost host, Action<string> post)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _post = post ?? throw new ArgumentNullException(nameof(post));
        }

        public void Handle(string json)
        {
            try
            {
                MiniJson.ParseEnvelope(json ?? "", out var id, out _, out _);
                if (id.Length == 0) return;
                _post?.Invoke("{\"id\":" + MiniJson.Quote(id) + ",\"ok\":false,\"code\":\"" + UnavailableCode + "\"}");
            }
            catch (Exception)
            {
                // A malformed message is dropped.
            }
        }

        /// <summary>The host's state changed; the stand-in has no page state to re-push.</summary>
        public void HostChanged(int linkFindings) { }

        public void Dispose() { _post = null; }
    }
}

namespace VitSchedules.Core.Ai.Providers
{
    /// <summary>A source of sign-in tokens for the engine's providers.</summary>
    public interface ITokenSource
    {
    }

    /// <summary>Tokens brokered by the Solrivel desktop program at <see cref="ExePath"/>.</summary>
    public sealed class DesktopBrokerTokenSource : ITokenSource
    {
        public DesktopBrokerTokenSource(string exePath)
        {
            ExePath = exePath ?? throw new ArgumentNullException(nameof(exePath));
        }

        public string ExePath { get; }
    }

    /// <summary>The process-wide token source the engine signs in with.</summary>
    public static class EngineSignIn
    {
        private static volatile ITokenSource _source;

        public static ITokenSource Current => _source;

        public static void Register(ITokenSource source)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
        }
    }

    /// <summary>
    /// Stand-in: the engine's HTTP transport; it sends nothing. The client it would send through is
    /// kept as object, so a caller passing null needs no System.Net.Http reference.
    /// </summary>
    public sealed class HttpClientTransport
    {
        public HttpClientTransport(object client = null) { }
    }

    /// <summary>Stand-in: the engine's store of models/providers, empty.</summary>
    public sealed class EngineStore : IEngineStore
    {
        public EngineStore(HttpClientTransport transport)
        {
            if (transport == null) throw new ArgumentNullException(nameof(transport));
        }
    }
}
