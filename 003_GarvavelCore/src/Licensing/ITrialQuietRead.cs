using Microsoft.Win32;

namespace Garvavel.Core.Licensing
{
    /// <summary>
    /// A true result with null text means the place was readable but empty; only false means the
    /// read failed.
    /// </summary>
    public interface ITrialQuietRead
    {
        /// <summary>
        /// Reads the place without emitting telemetry and without throwing.
        /// True only when the place was readable (text may be null = nothing
        /// there); false when the read failed, so the caller falls back.
        /// </summary>
        bool TryReadQuiet(out string text);
    }
}
