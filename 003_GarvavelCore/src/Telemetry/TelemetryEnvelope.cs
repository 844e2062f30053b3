/*
 * Assembles the whole envelope in one StringBuilder pass: ten fixed fields in a set order, then
 * each caller property in the dictionary's enumeration order, then the closing braces. The
 * language and fingerprint fields are read from shared state at call time rather than passed in.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;

namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// Builds the JSON envelope for one telemetry event: fixed envelope keys followed by
    /// the event's properties under "props". Reuses HttpJsonSink's escaping and value
    /// formatting; only the ENVELOPE SHAPE is defined here.
    /// </summary>
    public static class TelemetryEnvelope
    {
        /// <summary>
        /// Written as a bare number in every envelope's "schema_version" field.
        /// </summary>
        public const int SchemaVersion = 1;

        /// <summary>
        /// props and license are dereferenced directly, so neither may be null.
        /// </summary>
        public static string Build(
            string eventName,
            IReadOnlyDictionary<string, object> props,
            string installId,
            string appVersion,
            string revitYear,
            LicenseCheckResult license,
            DateTime utcNow)
        {
            var sb = new StringBuilder(256);
            sb.Append('{');
            sb.Append("\"event\":\"").Append(HttpJsonSink.JsonEscape(eventName)).Append("\",");
            sb.Append("\"schema_version\":").Append(SchemaVersion).Append(',');
            sb.Append("\"install_id\":\"").Append(HttpJsonSink.JsonEscape(installId)).Append("\",");
            sb.Append("\"app_version\":\"").Append(HttpJsonSink.JsonEscape(appVersion)).Append("\",");
            sb.Append("\"revit_year\":\"").Append(HttpJsonSink.JsonEscape(revitYear)).Append("\",");
            // Appended without quotes, unlike the other identifiers, so KeyIndex must format as a
            // valid JSON value.
            sb.Append("\"license_key_id\":").Append(license.KeyIndex).Append(',');
            sb.Append("\"device_id\":\"").Append(HttpJsonSink.JsonEscape(license.DeviceId)).Append("\",");
            sb.Append("\"language\":\"").Append(HttpJsonSink.JsonEscape(L.Lang)).Append("\",");
            sb.Append("\"fingerprint_short\":\"").Append(HttpJsonSink.JsonEscape(MachineFingerprint.ShortLabel(MachineFingerprint.Compute()))).Append("\",");
            // The "o" format gives an ISO 8601 round-trip timestamp, ending in "Z" only when
            // utcNow has DateTimeKind.Utc.
            sb.Append("\"ts\":\"").Append(utcNow.ToString("o")).Append("\",");
            sb.Append("\"props\":{");
            // The flag puts commas only between properties; an empty dictionary yields "props":{}.
            bool first = true;
            foreach (KeyValuePair<string, object> kv in props)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(HttpJsonSink.JsonEscape(kv.Key)).Append("\":");
                HttpJsonSink.AppendValue(sb, kv.Value);
            }
            // Closes "props" and then the envelope itself.
            sb.Append("}}");
            return sb.ToString();
        }
    }
}
