using System.Security.Cryptography;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Snapshot
{
    public enum SnapshotWriteStatus
    {
        Written,
        /// <summary>
        /// Skipped is not a failure: the source was unreadable or empty, or its content was already
        /// captured.
        /// </summary>
        Skipped,   // unreadable, empty, or its content is already captured
        Failed
    }
}
