/*
 * Five move results; Moved, value 0, is the default.
 */
using System.Dynamic;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Licensing.Server
{
    public enum MoveResult { Moved, NoDevice, Offline, SignInNeeded, Failed }
}
