/*
 * Three entitlement check results; the default value 0 reads as Ok.
 */
using System.Dynamic;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Licensing.Server
{
    public enum EntitlementCheck { Ok, SigInvalid, Malformed }
}
