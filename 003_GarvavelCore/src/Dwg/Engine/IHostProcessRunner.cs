using System.Diagnostics;

namespace Garvavel.Core.Dwg.Engine
{
    /// <summary>
    /// Runs one host process to completion. Kept as an interface so tools
    /// built against the engine can supply their own runner (to capture or
    /// redirect host output).
    /// </summary>
    public interface IHostProcessRunner
    {
        /// <summary>Launches the process and returns its captured result once it exits, or on timeout.</summary>
        /// <param name="psi">The fully-configured start info.</param>
        /// <param name="timeoutMs">How long to wait for the process to exit.</param>
        HostRunResult Run(ProcessStartInfo psi, int timeoutMs);
    }
}
