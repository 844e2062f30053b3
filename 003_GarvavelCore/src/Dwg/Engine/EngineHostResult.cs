/*
 * Holds the immutable outcome of one engine host run: the exit code, the timeout flag, the error
 * text and the raw JSON line. The derived flags let a timeout override the exit code, so a
 * timed-out run is never Ok, Refused or NotLicensed.
 */
namespace Garvavel.Core.Dwg.Engine
{
    public sealed class EngineHostResult
    {
        public EngineHostResult(int exitCode, bool timedOut, string error, string json)
        {
            ExitCode = exitCode;
            TimedOut = timedOut;
            Error = error;
            Json = json ?? "";
        }

        public int ExitCode { get; }

        public bool TimedOut { get; }

        public bool Ok { get { return ExitCode == EngineHostExitCodes.Ok && !TimedOut; } }

        public bool Refused { get { return !TimedOut && EngineHostExitCodes.IsRefusal(ExitCode); } }

        public bool NotLicensed { get { return !TimedOut && ExitCode == EngineHostExitCodes.NotLicensed; } }

        public string Error { get; }

        public string Json { get; }

        public string Name { get { return TimedOut ? "timeout" : EngineHostExitCodes.Name(ExitCode); } }

        public bool Locked
        {
            // Read from the JSON locked field and only for failed runs; a missing or non-boolean
            // field counts as not locked.
            get { return !Ok && (EngineHostJson.GetBool(Json, "locked") ?? false); }
        }

        public override string ToString()
        {
            if (Ok) return "ok";
            return string.Format("engine host exit {0} ({1}): {2}", ExitCode, Name, Error ?? "(no detail)");
        }
    }
}
