using System;
using System.Collections.Generic;
using Garvavel.Core.Solrivel;

namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// The Garvavel telemetry sink: implements the engine's
    /// <see cref="ISolrivelTelemetrySink"/>. Every event runs through
    /// TelemetryGuard.TryValidate BEFORE the null-sink / consent checks.
    /// </summary>
    public sealed class SolrivelTelemetry : ISolrivelTelemetrySink
    {
        public static readonly SolrivelTelemetry Instance = new SolrivelTelemetry();

        /// <summary>
        /// Written by <see cref="Attach"/>, read by <see cref="Send"/>,
        /// possibly from another thread; `volatile` makes a stale read at
        /// worst a dropped event, never a torn one.
        /// </summary>
        private volatile Func<ITelemetry> _sink;

        /// <summary>Same thread-safety invariant as <see cref="_sink"/>.</summary>
        private volatile Func<bool> _consent;

        /// <summary>Wires the telemetry client factory and the consent check.</summary>
        public void Attach(Func<ITelemetry> sink, Func<bool> consent)
        {
            _sink = sink;
            _consent = consent;
        }

        /// <summary>Sends a <c>solrivel_reco</c> event. Exact closed set: every
        /// key of <see cref="SolrivelTelemetryFields.RecoFields"/> present and no
        /// others; values are checked by the TelemetryGuard allow-list.</summary>
        public bool Reco(IDictionary<string, string> fields)
        {
            return Send("solrivel_reco",
                SolrivelTelemetryFields.RecoFields, fields);
        }

        /// <summary>Sends an <c>unmet_intent</c> event. Exact closed set = <see
        /// cref="SolrivelTelemetryFields.UnmetIntentFields"/>.</summary>
        public bool UnmetIntent(IDictionary<string, string> fields)
        {
            return Send("unmet_intent",
                SolrivelTelemetryFields.UnmetIntentFields, fields);
        }

        private bool Send(string eventName, string[] keys,
            IDictionary<string, string> fields)
        {
            try
            {
                // A matching count plus every listed key being present means the key set is exact,
                // because dictionary keys are unique.
                if (fields == null || fields.Count != keys.Length)
                {
                    return false; // exact key set, nothing missing or extra
                }

                var props = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var key in keys)
                {
                    string value;
                    // A null value rejects the event instead of sending an empty field.
                    if (!fields.TryGetValue(key, out value) || value == null)
                    {
                        return false;
                    }

                    props[key] = value;
                }

                // THE sanitize step, always — the single privacy gate. Runs
                // BEFORE the null-sink / consent checks deliberately.
                IReadOnlyDictionary<string, object> sanitized;
                string rejection;
                if (!TelemetryGuard.TryValidate(eventName, props,
                    out sanitized, out rejection))
                {
                    return false;
                }

                // Each volatile field is read once into a local, so the null check and the call
                // see the same delegate.
                var sink = _sink;
                var consent = _consent;
                if (sink == null || consent == null)
                {
                    return false;
                }

                // An exception thrown by consent or sink lands in the catch and counts as not
                // sent.
                if (!consent())
                {
                    return false; // privacy OFF: nothing is sent
                }

                var tel = sink();
                // A NoOpTelemetry counts as not sent, so the method returns false.
                if (tel == null || tel is NoOpTelemetry)
                {
                    return false;
                }

                tel.Track(eventName, sanitized);
                return true;
            }
            catch
            {
                // Every failure is reported only as false.
                return false; // inert — never throws into the caller
            }
        }
    }
}
