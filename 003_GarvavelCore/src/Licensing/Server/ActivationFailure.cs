/*
 * Five activation failure reasons; Unconfigured, value 0, is the default.
 */
using System.Dynamic;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Licensing.Server
{
    public enum ActivationFailure { Unconfigured, Network, UnknownKey, Revoked, BadResponse }
}
