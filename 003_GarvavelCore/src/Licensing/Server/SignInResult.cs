/*
 * Six sign-in results; Stored, value 0, is the default.
 */
using System.Dynamic;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Licensing.Server
{
    public enum SignInResult { Stored, HeldElsewhere, Failed, Offline, ClockSkew, DeviceLimit }
}
