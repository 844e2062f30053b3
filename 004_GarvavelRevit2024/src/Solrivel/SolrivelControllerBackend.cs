/*
 * Adapts the pane backend interface onto one PaneController, built once from the host and post
 * callback, then passes JSON messages, host changes and disposal straight through to it.
 */
using System;
using VitSchedules.Core.Ai.Frozen;
using VitSchedules.Core.Ai.Pane;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>The pane backend: forwards messages to the shared pane controller.</summary>
    internal sealed class SolrivelControllerBackend : ISolrivelBackend, IDisposable
    {
        private readonly PaneController _controller;

        public SolrivelControllerBackend(IPaneHost host, Action<string> post)
        {
            _controller = new PaneController(host, post);
        }

        public void Handle(string json) => _controller.Handle(json);

        public void HostChanged(int linkFindings) => _controller.HostChanged(linkFindings);

        /// <summary>
        /// Disposal is handed to the controller, the only resource this backend holds.
        /// </summary>
        public void Dispose() => _controller.Dispose();
    }
}
