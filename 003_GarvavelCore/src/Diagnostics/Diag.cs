/*
 * Each method writes a log line, then builds a property map (session id, reason code, exception
 * shape) and passes it to Track. Track gets the telemetry object from the configured factory at
 * the moment of the call. Every public emit swallows its own exceptions, so a logging or telemetry
 * failure never reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Garvavel.Core.State;
using Garvavel.Core.Telemetry;

namespace Garvavel.Core.Diagnostics
{
    /// <summary>
    /// The one emit path for failures: a line in the diagnostic log, and an error_thrown /
    /// net_failure / unhandled_exception event through the telemetry the host configured (the
    /// telemetry pipeline applies consent and the guard). Never throws.
    /// </summary>
    public static class Diag
    {
        /// <summary>
        /// Called again on every Track. Before Configure runs, or while it returns null, events go
        /// only to the log.
        /// </summary>
        private static Func<ITelemetry> _telemetry;
        /// <summary>
        /// Read and reset in one atomic step by TakeSlowUiCount.
        /// </summary>
        private static int _slowUi;

        public static void Configure(Func<ITelemetry> telemetry) => _telemetry = telemetry;

        public static void Error(string command, string stage, DiagReason reason, Exception ex = null, string opId = null)
        {
            try
            {
                // The local log gets the exception message, while telemetry receives only type
                // names, the HResult and a stack hash.
                GarvavelLog.Write("diag.error", "command=" + command + " stage=" + stage + " reason=" + reason.Code()
                    + (ex == null ? "" : " ex=" + ex.GetType().Name + ": " + ex.Message));
                var p = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["command"] = command, ["stage"] = stage, ["reason_code"] = reason.Code(), ["session_id"] = DiagSession.Id,
                };
                if (ex != null) AddException(p, ex);
                // op_id is added only when the caller supplies one.
                if (opId != null) p["op_id"] = opId;
                Track("error_thrown", p);
            }
            catch { }
        }

        public static void NetFailure(string target, DiagReason reason, int httpStatus)
        {
            try
            {
                GarvavelLog.Write("diag.net", "target=" + target + " reason=" + reason.Code() + " http=" + httpStatus);
                Track("net_failure", new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["session_id"] = DiagSession.Id, ["target"] = target, ["reason_code"] = reason.Code(), ["http_status"] = httpStatus,
                });
            }
            catch { }
        }

        public static void Unhandled(string where, Exception ex)
        {
            try
            {
                GarvavelLog.Exception("diag.unhandled." + where, ex);
                var p = new Dictionary<string, object>(StringComparer.Ordinal) { ["where"] = where, ["session_id"] = DiagSession.Id };
                if (ex != null) AddException(p, ex);
                Track("unhandled_exception", p);
            }
            catch { }
        }

        /// <summary>Slow UI events counted since the last call; the count restarts at zero.</summary>
        public static int TakeSlowUiCount() => Interlocked.Exchange(ref _slowUi, 0);

        private static void AddException(Dictionary<string, object> p, Exception ex)
        {
            p["exception_type"] = ex.GetType().Name;
            p["hresult"] = ex.HResult;
            if (ex.InnerException != null) p["inner_type"] = ex.InnerException.GetType().Name;
            // The stack trace is sent only as a hash, never as text.
            if (!string.IsNullOrEmpty(ex.StackTrace)) p["stack_hash"] = StackHash(ex.StackTrace);
        }

        // A short hash of the frames' method names (file paths and line numbers dropped), so the
        // same fault groups together across machines.
        private static string StackHash(string stack)
        {
            var sb = new StringBuilder();
            foreach (string line in stack.Split('\n'))
            {
                string t = line.Trim();
                int at = t.IndexOf(" in ", StringComparison.Ordinal);
                sb.Append(at >= 0 ? t.Substring(0, at) : t).Append('\n');
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                var hex = new StringBuilder(16);
                // Only the first 8 bytes of the SHA-256 are kept, which gives 16 hex characters.
                for (int i = 0; i < 8; i++) hex.Append(h[i].ToString("x2"));
                return hex.ToString();
            }
        }

        private static void Track(string eventName, Dictionary<string, object> props)
        {
            // Copying the field to a local means a concurrent Configure cannot change the factory
            // between the null check and the call.
            var f = _telemetry;
            ITelemetry t = f == null ? null : f();
            if (t != null) t.Track(eventName, props);
        }
    }
}
