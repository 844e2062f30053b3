using System.Net.Sockets;

namespace Garvavel.Core.Mcp
{
    public enum BridgeStartResult
    {
        /// <summary>The host event was missing — the handler wasn't registered.</summary>
        NoEvent,

        /// <summary>The active host belongs to someone else — not touching it.</summary>
        NotOwner,

        /// <summary>Bind/listen failed.</summary>
        StartFailed,

        /// <summary>The accept loop is running.</summary>
        Started,
    }
}
