/*
 * Holds an immutable verdict from the console probe: one of four string codes, the process exit
 * code and the elapsed milliseconds.
 */
namespace Garvavel.Core.Dwg
{
    /// <summary>Verdict of a console pre-flight probe.</summary>
    public sealed class AccoreProbeResult
    {
        public const string Ok = "ok";
        public const string Alert = "acad_alert";
        public const string StartupFailed = "acad_startup_failed";
        public const string Inconclusive = "inconclusive";

        /// <summary>
        /// The code is stored as given; nothing checks it against the four constants.
        /// </summary>
        public AccoreProbeResult(string code, int exitCode, long ms)
        {
            Code = code;
            ExitCode = exitCode;
            Ms = ms;
        }

        public string Code { get; }

        public int ExitCode { get; }

        public long Ms { get; }

        /// <summary>
        /// True only for the alert code, not for startup failure or an inconclusive run.
        /// </summary>
        public bool IsAlert
        {
            get { return Code == Alert; }
        }
    }
}
