using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Solrivel;

namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// THE PRIVACY GATE. Every telemetry event passes through here before the
    /// wire. The allow-list below is the whole privacy story: if a field is
    /// not named here, it cannot be sent. A rejected event is dropped whole.
    /// </summary>
    public static class TelemetryGuard
    {
        /// <summary>
        /// Strings longer than 96 characters are rejected as "too_long"; a string of exactly 96
        /// characters passes.
        /// </summary>
        public const int MaxTokenLength = 96;
        /// <summary>
        /// An array may hold at most 64 items; the 65th item rejects the whole value as
        /// "array_too_long".
        /// </summary>
        public const int MaxArrayLength = 64;

        /// <summary>
        /// Events with closed property lists: <c>solrivel_reco</c> and
        /// <c>unmet_intent</c>; <c>command_invoked</c> gains the optional
        /// <c>origin</c> key. Merged into the allow-list at class-init.
        /// </summary>
        private static void AddExtensionEvents(
            Dictionary<string, HashSet<string>> allow)
        {
            // This replaces any entry of the same name already in the base list, using an ordinal,
            // case-sensitive key set.
            allow["solrivel_reco"] = new HashSet<string>(
                SolrivelTelemetryFields.RecoFields, StringComparer.Ordinal);
            allow["unmet_intent"] = new HashSet<string>(
                SolrivelTelemetryFields.UnmetIntentFields, StringComparer.Ordinal);
            HashSet<string> invoked;
            // "origin" is added only when command_invoked is already allow-listed, so it never
            // creates that event on its own.
            if (allow.TryGetValue("command_invoked", out invoked))
            {
                invoked.Add(CommandOrigin.Key);
            }
        }

        /// <summary>
        /// Closed-list value check for the extension surface keys (and the
        /// optional <c>command_invoked.origin</c>). A value outside the
        /// key's closed list drops the WHOLE event.
        /// </summary>
        private static void CheckExtensionValue(
            string eventName, string key, string value, ref string rejection)
        {
            // The reco and unmet_intent closed lists are checked first; the origin list applies
            // only when neither of them covers the key.
            string[] closed = SolrivelClosedValues(eventName, key);
            if (closed == null && eventName == "command_invoked"
                && key == CommandOrigin.Key)
            {
                closed = CommandOrigin.Allowed;
            }
            // The match is ordinal, so case matters: "Solrivel" fails where "solrivel" passes. A key
            // with no closed list always passes here.
            if (closed != null && !closed.Contains(value, StringComparer.Ordinal))
            {
                rejection = "not_in_closed_list";
            }
        }

        /// <summary>
        /// Required extension keys per event — TryValidate rejects the whole
        /// event when one is missing.
        /// </summary>
        private static void RequiredKeys(
            string eventName, ref IReadOnlyCollection<string> required)
        {
            // Every other event leaves required as null, so it has no required keys.
            if (eventName == "solrivel_reco")
            {
                required = SolrivelTelemetryFields.RecoFields;
            }
            else if (eventName == "unmet_intent")
            {
                required = SolrivelTelemetryFields.UnmetIntentFields;
            }
        }

        private static IReadOnlyDictionary<string, HashSet<string>> WithExtensions(
            Dictionary<string, HashSet<string>> allow)
        {
            // This changes the dictionary passed in and returns that same instance as a read-only
            // view. It runs once, while the static Allow is being set up.
            AddExtensionEvents(allow);
            return allow;
        }

        /// <summary>The allow-listed event names (test / wiring use).</summary>
        public static IReadOnlyCollection<string> EventNames
        {
            // Returns a copy, so callers cannot change the allow-list through it.
            get { return new List<string>(Allow.Keys); }
        }

        /// <summary>The exact keys allow-listed for an event (empty if it
        /// is not allow-listed).</summary>
        public static IReadOnlyCollection<string> KeysOf(string eventName)
        {
            HashSet<string> set;
            return Allow.TryGetValue(eventName, out set)
                ? (IReadOnlyCollection<string>)new List<string>(set)
                : new List<string>();
        }

        public static bool IsKnownEvent(string eventName)
        {
            // The null check comes first because a Dictionary lookup with a null key throws.
            return !string.IsNullOrEmpty(eventName) && Allow.ContainsKey(eventName);
        }

        private static void AssertRejected(string message)
        {
            // AssertOnReject is public and mutable, so the test or the host can turn the debug
            // failure off.
            if (AssertOnReject)
            {
                // Debug.Fail only has an effect in DEBUG builds; in release builds a rejection is
                // just the false return.
                System.Diagnostics.Debug.Fail(message);
            }
        }

        /// <summary>
        /// Validates and sanitises. Returns TRUE if the event may be sent
        /// (in <paramref name="sanitized"/>), FALSE if it must be DROPPED
        /// (the whole event — never half a payload). Unknown event → FALSE.
        /// </summary>
        public static bool TryValidate(string eventName,
            IReadOnlyDictionary<string, object> properties,
            out IReadOnlyDictionary<string, object> sanitized,
            out string rejectionReason)
        {
            // Both out values are set before any early return, so a rejected event yields the
            // shared empty map and never a partial one.
            sanitized = EmptyProps;
            rejectionReason = null;
            if (!IsKnownEvent(eventName))
            {
                rejectionReason = "unknown_event";
                AssertRejected(
                    "TelemetryGuard rejected event '" + eventName + "': not in allow-list.");
                return false;
            }

            // Required extension keys are enforced BEFORE the presence short
            // circuit below — a missing required key must drop the whole
            // event even when `properties` is null/empty.
            IReadOnlyCollection<string> required = null;
            RequiredKeys(eventName, ref required);
            if (required != null)
            {
                foreach (string requiredKey in required)
                {
                    if (properties == null
                        || !properties.ContainsKey(requiredKey))
                    {
                        rejectionReason = "missing_key:" + requiredKey;
                        AssertRejected(
                            "TelemetryGuard rejected '" + eventName
                            + "': required key '" + requiredKey + "' missing.");
                        return false;
                    }
                }
            }

            if (properties == null || properties.Count == 0)
            {
                // An empty or null input gives the shared EmptyProps, never the caller's
                // dictionary.
                return true; // event with no props is fine
            }

            // The indexer cannot throw here, because IsKnownEvent has already confirmed the key.
            HashSet<string> allowedKeys = Allow[eventName];
            var outp = new Dictionary<string, object>(
                properties.Count, StringComparer.Ordinal);
            foreach (var kv in properties)
            {
                // The reserved common keys are allowed on any known event, but their values still
                // go through the checks below.
                if (!allowedKeys.Contains(kv.Key)
                    && !ReservedCommonKeys.Contains(kv.Key))
                {
                    rejectionReason = "unknown_key:" + kv.Key;
                    AssertRejected(
                        "TelemetryGuard rejected '" + eventName + "." + kv.Key
                        + "': key not in allow-list.");
                    return false;
                }

                // reason_code must be a string naming a known DiagReason. A numeric code is
                // rejected here, even though a number would pass normalization.
                if (kv.Key == "reason_code")
                {
                    var code = kv.Value as string;
                    if (code == null || !DiagReasonExt.IsKnown(code))
                    {
                        rejectionReason = "bad_value:reason_code:not_in_enum";
                        AssertRejected(
                            "TelemetryGuard rejected '" + eventName + ".reason_code': not a DiagReason.");
                        return false;
                    }
                }

                object norm;
                string valueReason;
                if (!TryNormalizeValue(kv.Value, kv.Key, out norm, out valueReason))
                {
                    rejectionReason = "bad_value:" + kv.Key + ":" + valueReason;
                    AssertRejected(
                        "TelemetryGuard rejected '" + eventName + "." + kv.Key
                        + "': " + valueReason + ".");
                    return false;
                }

                // Closed-list check for the extension surface keys AND the
                // optional `command_invoked.origin`. Key presence was
                // established above, so this only ever fires on an
                // actually-sent key.
                string closedReason = null;
                // A value that did not normalize to a string is checked as "". A bool or number
                // sent under a closed-list key therefore fails, unless "" is in that list.
                CheckExtensionValue(eventName, kv.Key, norm as string ?? "",
                    ref closedReason);
                if (closedReason != null)
                {
                    rejectionReason = "bad_value:" + kv.Key + ":" + closedReason;
                    AssertRejected(
                        "TelemetryGuard rejected '" + eventName + "."
                        + kv.Key + "': " + closedReason + ".");
                    return false;
                }

                // A value is copied only after every check passes. A later rejection discards outp
                // as a whole.
                outp[kv.Key] = norm;
            }

            sanitized = outp;
            return true;
        }

        private static bool TryNormalizeValue(object value, string key, out object normalized, out string reason)
        {
            // On failure the caller gets "" and a reason; only a true return means normalized is
            // usable.
            normalized = string.Empty;
            reason = null;
            if (value == null)
            {
                reason = "null";
                return false;
            }

            // bool values pass unchanged.
            if (value is bool) {
                normalized = value;
                return true;
            }

            // Common numeric types enumerated once — an int/long/double is
            // exactly as low-entropy as a bool.
            if (value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint || value is long || value is ulong || value is float || value is double || value is decimal)
            {
                normalized = value;
                return true;
            }

            // An enum is sent as its name and is not run through the token checks.
            System.Enum e = value as System.Enum;
            if (e != null)
            {
                normalized = e.ToString();
                return true;
            }

            // A string is checked as one token and never split into characters.
            string s = value as string;
            if (s != null)
            {
                if (!IsCleanShortToken(s, key, out reason))
                {
                    return false;
                }

                normalized = s;
                return true;
            }

            // Bounded array of clean tokens: each item must be an
            // individually clean short token, not just a bounded count.
            IEnumerable<string> arr = value as IEnumerable<string>;
            // Items are copied into a new List, so the caller's collection is never sent, and a
            // lazy sequence is enumerated only once.
            if (arr != null)
            {
                List<string> list = new List<string>();
                foreach (string item in arr)
                {
                    // The count is checked before each item is added: 64 items pass and a 65th
                    // fails.
                    if (list.Count >= MaxArrayLength)
                    {
                        reason = "array_too_long";
                        return false;
                    }

                    // A null item rejects the whole array with the reason "null".
                    if (!IsCleanShortToken(item, key, out reason))
                    {
                        return false;
                    }

                    list.Add(item);
                }

                normalized = list;
                return true;
            }

            // Every other type is rejected with its type name, for example DateTime or Guid.
            reason = "type:" + value.GetType().Name;
            return false;
        }

        /// <summary>
        /// True if <paramref name="value"/> is a short, clean token safe to
        /// put on the wire (not null or empty, no path, no email, no document
        /// filename, no Hebrew text). Exposed for the sink's additional
        /// fields / tags.
        /// </summary>
        public static bool IsCleanToken(string s)
        {
            // The reason is discarded; callers get only a yes or no answer.
            return IsCleanShortToken(s, "", out _);
        }

        private static bool IsCleanShortToken(string s, string key, out string reason)
        {
            reason = null;
            if (s == null)
            {
                reason = "null";
                return false;
            }
            if (s.Length == 0)
            {
                reason = "empty";
                return false;
            }
            if (s.Length > MaxTokenLength)
            {
                reason = "too_long";
                return false;
            }

            // The order of these checks decides which reason is reported: "C:\a.dwg" reports
            // path_like, not file_name_like.
            if (PathLike.IsMatch(s))
            {
                reason = "path_like";
                return false;
            }

            if (EmailLike.IsMatch(s))
            {
                reason = "email_like";
                return false;
            }

            // Only a known extension at the very end is refused: "model.rvt" fails, while "rvt"
            // and "a.rvt.x" pass.
            if (DocFileLike.IsMatch(s))
            {
                reason = "file_name_like";
                return false;
            }

            // Only the Hebrew block U+0590–U+05FF is refused; other non-Latin scripts pass this
            // check.
            if (Hebrew.IsMatch(s))
            {
                reason = "non_latin_text";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The closed value list for a key of an extension event, or null
        /// when the key has none: <c>solrivel_reco</c> keys use
        /// <see cref="RecoValues"/>, <c>unmet_intent.tool</c> uses
        /// <see cref="SolrivelToolIds.All"/>.
        /// </summary>
        internal static string[] SolrivelClosedValues(string eventName, string key)
        {
            string[] recoValue;
            if (eventName == "solrivel_reco")
            {
                // A reco key with no entry in RecoValues has no closed list.
                return RecoValues.TryGetValue(key, out recoValue) ? recoValue : null;
            }
            if (eventName == "unmet_intent")
            {
                return key == "tool"
                    ? SolrivelToolIds.All : null;
            }
            return null;
        }

        /// <summary>
        /// This matches any forward or back slash, or a string that starts with a letter and a
        /// colon, such as "x:y".
        /// </summary>
        private static readonly Regex PathLike = new Regex(@"[\\/]|^[A-Za-z]:",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // The ENTIRE event/property allow-list. Under here and nowhere else.
        // Extension events are merged at class-init.
        private static readonly IReadOnlyDictionary<string, HashSet<string>> Allow = WithExtensions(new Dictionary<string, HashSet<string>>(StringComparer.Ordinal) {
            ["fix_failed"]        = new HashSet<string> { "stage", "reason_code", "op_id", "session_id", "acad_source", "acad_year", "log_tail" },
            ["restore_used"]      = new HashSet<string> { "restored_mapping_count" },
            ["unhandled_exception"] = new HashSet<string> { "exception_type", "where", "stack_hash",
                                                            "frames", "hresult", "inner_type", "session_id" },
            ["install"]           = new HashSet<string> { },
            ["session_start"]     = new HashSet<string> { "is_first_session" },
            ["command_invoked"]   = new HashSet<string> { "command", "success", "duration_ms", "session_id", "op_id" },
            ["fix_completed"]     = new HashSet<string> { "links_fixed", "links_failed", "entities_reversed",
                                                          "top_entity_type", "duration_ms" },
            ["ctb_applied"]       = new HashSet<string> { "layers_affected", "scope" },
            ["xref_edit"]         = new HashSet<string> { "xrefs_shown", "xrefs_hidden" },
            ["layer_edit"]        = new HashSet<string> { "field_changed", "is_xref_layer" },
            ["error_thrown"]      = new HashSet<string> { "command", "exception_type", "reason_code", "stage",
                                                          "stack_hash", "frames", "hresult", "inner_type",
                                                          "op_id", "session_id", "user_cancelled" },
            ["env_snapshot"]      = new HashSet<string> { "session_id", "plugin_build", "revit_build", "revit_lang",
                                                          "win_build", "win_ui_lang", "win_locale", "codepage",
                                                          "dotnet", "bitness", "cpu_count", "ram_tier", "disk_tier",
                                                          "acad_state", "acad_year", "acad_trueview", "acad_choice",
                                                          "license_state", "consent_mode", "channel" },
            ["op_context"]        = new HashSet<string> { "command", "op_id", "session_id", "outcome", "stage",
                                                          "duration_ms", "stages", "convert_exit",
                                                          "convert_ms", "convert_timeout", "output_size",
                                                          "tail_codes", "entity_tier", "dwg_version",
                                                          "encoding", "font_codes", "link_tier",
                                                          "undo_outcome" },
            ["health_sample"]     = new HashSet<string> { "session_id", "session_min", "mem_tier",
                                                          "load_ms", "slow_ui_count" },
            ["revit_failure"]     = new HashSet<string> { "session_id", "warnings", "errors", "failure_guid" },
            ["net_failure"]       = new HashSet<string> { "session_id", "target", "reason_code", "http_status" },
            ["license_activated"] = new HashSet<string> { "key_index" },
        });

        // Ubiquitous context keys that may accompany ANY known event.
        private static readonly HashSet<string> ReservedCommonKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "schema_version", "install_id", "app_version", "revit_year",
            "license_key_id", "language", "fingerprint_short", "ts"
        };

        public static bool AssertOnReject = true;

        /// <summary>
        /// Any "@" anywhere in the value counts as e-mail-like.
        /// </summary>
        private static readonly Regex EmailLike = new Regex(@"@",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex DocFileLike = new Regex(
            @"\.(dwg|dxf|dwl2?|rvt|rfa|rte|rft|ifc|nwc|nwd|ctb|stb|pdf|xlsx?|docx?|pptx?|txt|log|json|xml|csv|png|jpe?g|bmp|zip|bak|scr|lsp|dll|exe|config|ini|addin)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private static readonly Regex Hebrew = new Regex(@"[\u0590-\u05FF]",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// A single shared empty map, handed out for both rejected events and empty ones.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, object> EmptyProps = new Dictionary<string, object>(0);

        /// <summary>
        /// The license-state vocabulary for <c>solrivel_reco.license_state</c>.
        /// </summary>
        private static readonly string[] LicenseStates = new string[] {
            "licensed", "trial", "trial_exhausted", "not_installed", "unknown"
        };

        /// <summary>
        /// Closed value lists for the <c>solrivel_reco</c> keys.
        /// </summary>
        private static readonly Dictionary<string, string[]> RecoValues =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "tool", SolrivelToolIds.All },
            { "license_state", LicenseStates },
            { "action", SolrivelTelemetryFields.Actions },
            { "surface", SolrivelTelemetryFields.Surfaces },
            { "trigger", SolrivelTelemetryFields.Triggers },
        };
    }
}
