/*
 * Checks recommendation and unmet-intent events against fixed value lists and forwards the
 * accepted ones as field-name-to-value dictionaries to a sink obtained from a factory on each
 * call.
 */
using System;
using System.Collections.Generic;
using VitSchedules.Core.Ai.Frozen;
using Garvavel.Core.Solrivel;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// Translates the host's frozen telemetry event into
    /// properties and forwards them to the shared sink.
    /// Every entry point is allow-listed against the locked vocabularies, so an
    /// unknown value is dropped (never coerced). Never throws.
    /// </summary>
    internal sealed class SolrivelTelemetryAdapter : ISolrivelTelemetry
    {
        // licensed|trial|trial_exhausted|not_installed|unknown (host contract).
        private static readonly string[] LicenseStates =
            { "licensed", "trial", "trial_exhausted", "not_installed", "unknown" };

        /// <summary>
        /// Called for every accepted event, so the sink is resolved at send time rather than at
        /// construction.
        /// </summary>
        private readonly Func<ISolrivelTelemetrySink> _sink;

        public SolrivelTelemetryAdapter(Func<ISolrivelTelemetrySink> sink)
        {
            _sink = sink ?? throw new ArgumentNullException("sink");
        }

        /// <summary>
        /// Exact, case-sensitive membership test; null never matches.
        /// </summary>
        private static bool In(string[] list, string value)
            => value != null && Array.IndexOf(list, value) >= 0;

        public void Reco(SolrivelRecoEvent e)
        {
            try
            {
                // A single unlisted field drops the whole event, and the log line names no value.
                if (e == null || !In(SolrivelToolIds.All, e.Tool) || !In(LicenseStates, e.LicenseState)
                    || !In(SolrivelTelemetryFields.Actions, e.Action)
                    || !In(SolrivelTelemetryFields.Surfaces, e.Surface)
                    || !In(SolrivelTelemetryFields.Triggers, e.Trigger))
                {
                    SolrivelHostLog.Write("telemetry_dropped");
                    return;
                }

                // Field names are positional: indexes 0 to 4 must line up with tool, license
                // state, action, surface and trigger.
                string[] f = SolrivelTelemetryFields.RecoFields;
                _sink().Reco(new Dictionary<string, string>
                {
                    [f[0]] = e.Tool,
                    [f[1]] = e.LicenseState,
                    [f[2]] = e.Action,
                    [f[3]] = e.Surface,
                    [f[4]] = e.Trigger
                });
            }
            catch (Exception)
            {
            }
        }

        public void UnmetIntent(string toolId)
        {
            try
            {
                if (!In(SolrivelToolIds.All, toolId))
                {
                    SolrivelHostLog.Write("telemetry_dropped");
                    return;
                }

                // Any exception from the factory or the sink is swallowed by the catch below.
                _sink().UnmetIntent(
                    new Dictionary<string, string> { [SolrivelTelemetryFields.UnmetIntentFields[0]] = toolId });
            }
            catch (Exception)
            {
            }
        }
    }
}
