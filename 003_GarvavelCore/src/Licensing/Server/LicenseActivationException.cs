using System;

namespace Garvavel.Core.Licensing.Server
{
    /// <summary>A key activation the server or the checks refused; Reason picks the message shown.</summary>
    public sealed class LicenseActivationException : Exception
    {
        public LicenseActivationException(ActivationFailure reason, string message) : base(message) { Reason = reason; }

        public ActivationFailure Reason { get; }
    }
}
