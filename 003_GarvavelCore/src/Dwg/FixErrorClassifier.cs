/*
 * Turns a free-text fix error into a FixErrorCategory for the summary, into a snake_case code
 * through Code, or into a telemetry reason string through ReasonCode. Classify and ReasonCode both
 * cut the text at the console tail first. They then test the structured engine markers, then plain
 * substrings, and return at the first hit, so the order of the checks decides the result.
 */
using System;
using System.Text.RegularExpressions;

namespace Garvavel.Core.Dwg
{
    // classify a fix failure
    // turn it into something the user can act on, and aggregate it in the summary instead of one raw Hebrew line per file.
    public static class FixErrorClassifier
    {
        public static FixErrorCategory Classify(string error)
        {
            // Null, empty or whitespace-only input is Unknown without further checks.
            if (string.IsNullOrWhiteSpace(error)) return FixErrorCategory.Unknown;
            // Example: "open failed [file_locked]. console: ..." is tested only as "open failed
            // [file_locked]", so marker text inside the console output is never seen.
            string head = WithoutConsoleTail(error);
            // Engine markers are tested before any loose wording, so a structured verdict wins
            // over phrases elsewhere in the same message.
            if (global::Garvavel.Core.Dwg.Engine.FailureMarks.Has(head, " [not_licensed]")) return FixErrorCategory.NotLicensed;
            if (global::Garvavel.Core.Dwg.Engine.FailureMarks.Has(head, " [file_locked]")) return FixErrorCategory.FileLocked;
            if (global::Garvavel.Core.Dwg.Engine.FailureMarks.Has(head, " [file_readonly]")) return FixErrorCategory.FileReadOnly;
            if (global::Garvavel.Core.Dwg.Engine.FailureMarks.Has(head, " [file_noaccess]")) return FixErrorCategory.FileNoAccess;
            if (global::Garvavel.Core.Dwg.Engine.FailureMarks.Has(head, " [engine_refused]")) return FixErrorCategory.EngineRefused;
            if (global::Garvavel.Core.Dwg.Engine.FailureMarks.Has(head, " [engine_failed]")) return FixErrorCategory.EngineFailed;
            if (Has(head, "data-loss guard")) return FixErrorCategory.DataLossGuard;
            if (Has(head, "verification:")) return FixErrorCategory.VerificationFailed;
            // Several wordings of a sharing or lock error all map to FileLocked, the same category
            // as the [file_locked] marker.
            if (Has(head, "being used by another process") ||
                Has(head, "used by another") ||
                Has(head, "cannot access the file") ||
                Has(head, "Sharing violation") ||
                Has(head, "because it is being used")) return FixErrorCategory.FileLocked;
            // This check must come before the next one. "accoreconsole.exe not found" also
            // contains "accoreconsole", which would otherwise land in DwgConvertFailed.
            if (Has(head, "accoreconsole.exe not found") || Has(head, "לא נמצא accoreconsole") || Has(head, "could not start accoreconsole")) return FixErrorCategory.AccoreMissing;
            if (Has(head, "DXF→DWG") || Has(head, "DWG→DXF") || Has(head, "exit code") || Has(head, "timed out") || Has(head, "produced no file") || Has(head, "accoreconsole")) return FixErrorCategory.DwgConvertFailed;
            if (Has(head, "reverse failed")) return FixErrorCategory.ReverseFailed;
            // This is a broad catch: any other text containing "not found" becomes SourceMissing,
            // so more specific "not found" cases have to be tested above it.
            if (Has(head, "source DWG not found") || Has(head, "not found")) return FixErrorCategory.SourceMissing;
            if (Has(head, "SHX archive") || Has(head, "ארכוב SHX")) return FixErrorCategory.ShxArchive;
            return FixErrorCategory.Unknown;
        }

        /// <summary>
        /// Maps each category to its summary code. Unknown and any unlisted value give "unknown".
        /// VerificationFailed gives "verification_regression", the same string ReasonCode returns
        /// for that case.
        /// </summary>
        public static string Code(FixErrorCategory category)
        {
            switch (category)
            {
                case FixErrorCategory.AccoreMissing: return "accore_missing";
                case FixErrorCategory.DwgConvertFailed: return "dwg_convert_failed";
                case FixErrorCategory.ReverseFailed: return "reverse_failed";
                case FixErrorCategory.SourceMissing: return "source_missing";
                case FixErrorCategory.ShxArchive: return "shx_archive_failed";
                case FixErrorCategory.DataLossGuard: return "data_loss_guard";
                case FixErrorCategory.VerificationFailed: return "verification_regression";
                case FixErrorCategory.FileLocked: return "file_locked";
                case FixErrorCategory.EngineRefused: return "engine_refused";
                case FixErrorCategory.EngineFailed: return "engine_failed";
                case FixErrorCategory.FileReadOnly: return "file_readonly";
                case FixErrorCategory.FileNoAccess: return "file_noaccess";
                case FixErrorCategory.NotLicensed: return "not_licensed";
                default: return "unknown";
            }
        }

        // A stable, language-neutral reason the telemetry can key on, never a path or other free text.
        public static string ReasonCode(string error)
        {
            // Mirrors Classify but returns strings and splits cases more finely. An [acad_alert]
            // tag, the resolver verdict, exit codes, timeouts, missing output and start failures
            // each get their own code.
            if (string.IsNullOrWhiteSpace(error)) return "unknown";
            string head = WithoutConsoleTail(error);
            if (global::Garvavel.Core.Dwg.Engine.FailureMarks.Has(head, " [not_licensed]")) return "not_licensed";
            if (global::Garvavel.Core.Dwg.Engine.FailureMarks.Has(head, " [file_locked]")) return "file_locked";
            if (global::Garvavel.Core.Dwg.Engine.FailureMarks.Has(head, " [file_readonly]")) return "file_readonly";
            if (global::Garvavel.Core.Dwg.Engine.FailureMarks.Has(head, " [file_noaccess]")) return "file_noaccess";
            if (global::Garvavel.Core.Dwg.Engine.FailureMarks.Has(head, " [engine_refused]")) return "engine_refused";
            if (global::Garvavel.Core.Dwg.Engine.FailureMarks.Has(head, " [engine_failed]")) return "engine_failed";
            if (Has(head, "data-loss guard")) return "data_loss_guard";
            if (Has(head, "verification:")) return "verification_regression";
            if (Has(head, "[acad_alert]")) return "acad_alert";
            if (Has(head, "being used by another") ||
                Has(head, "used by another") ||
                Has(head, "cannot access the file") ||
                Has(head, "Sharing violation")) return "file_locked";
            // The resolver's own verdict, straight off its marker.
            Match verdict = Regex.Match(head, @"not found \[(none|trueview_only|stale_registry|override_invalid)\]");
            // Example: "... not found [stale_registry]" returns "accore_stale_registry". A
            // bracketed word outside the four listed ones falls through to the later checks.
            if (verdict.Success) return "accore_" + verdict.Groups[1].Value;
            // Example: "exit code -1" returns "exit_nonzero".
            if (Regex.IsMatch(head, @"exit code\s+(-?\d+)")) return "exit_nonzero";
            if (Has(head, "timed out")) return "timeout";
            if (Has(head, "produced no file")) return "no_output_file";
            if (Has(head, "could not start")) return "start_failed";
            // This comes after the verdict regex, so an accore resolution failure keeps its more
            // specific code.
            if (Has(head, "not found")) return "not_found";
            if (Has(head, "reverse failed")) return "reverse_failed";
            return "unknown";
        }

        // The engine appends the console output to the END of a
        // structured refusal, after the marker and the reason which are the classifiable part.
        // Stop at that tail so console text can never re-match a marker.
        internal static string WithoutConsoleTail(string error)
        {
            // Ordinal search for the first ". console:". Example: "x [engine_refused]. console: y"
            // becomes "x [engine_refused]"; text without the tail is returned whole.
            int tail = error.IndexOf(". console:", StringComparison.Ordinal);
            return tail < 0 ? error : error.Substring(0, tail);
        }

        private static bool Has(string haystack, string needle)
        {
            // Case-insensitive ordinal substring test, so "sharing violation" matches the needle
            // "Sharing violation".
            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
