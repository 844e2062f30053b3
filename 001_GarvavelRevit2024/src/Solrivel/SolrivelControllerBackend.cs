using System;
using VitSchedules.Core.Ai.Frozen;
using VitSchedules.Core.Ai.Pane;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The shipped Revit pane backend: the frozen <see cref="VitSchedules.Core.Ai.Pane.PaneController"/>
    /// behind the backend seam.
    ///
    /// Everything the frozen controller does is reachable through this type, which only forwards
    /// to it.
    /// </summary>
    internal sealed class SolrivelControllerBackend : ISolrivelBackend
    {
        private readonly PaneController _controller;

        public SolrivelControllerBackend(IPaneHost host, Action<string> post)
        {
            _controller = new PaneController(host, post);
        }

        /// <summary>
        /// Messages go to the controller as raw JSON with no parsing here.
        /// </summary>
        public void Handle(string json) => _controller.Handle(json);
        /// <summary>
        /// The link findings count is passed to the controller unchanged.
        /// </summary>
        public void HostChanged(int linkFindings) => _controller.HostChanged(linkFindings);
        public void Dispose() => _controller.Dispose();
    }
}
