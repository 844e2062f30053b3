/*
 * Checks each incoming telemetry event against fixed lists of allowed values. A valid event is
 * copied into a string dictionary keyed by shared field names and passed to whatever sink the
 * supplied function returns at that moment. Reco and UnmetIntent follow the same check, build and
 * send steps.
 */
using VitSchedules.Core.Ai.Frozen;
using Garvavel.Core.Solrivel;

namespace Garvavel.Revit2024.Solrivel;

// Passes hosted Solrivel telemetry on to the add-in's sink. Events with a
// missing field or a value outside the declared sets are dropped with a
// "telemetry_dropped" log line; anything the sink throws is swallowed, so
// telemetry never breaks the workflow.
internal sealed class SolrivelTelemetryAdapter : ISolrivelTelemetry
{
    /// <summary>
    /// A function is held instead of a sink and called on each event, so the sink can be set or
    /// replaced after construction. If it returns null, the call throws inside the try, and the
    /// event is lost without a log line.
    /// </summary>
    private readonly Func<ISolrivelTelemetrySink?> _sink;

    public SolrivelTelemetryAdapter(Func<ISolrivelTelemetrySink?> sink)
    {
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
    }

    private static readonly string[] LicenseStates =
        ["licensed", "trial", "trial_exhausted", "not_installed", "unknown"];

    private static bool In(string[] list, string? value)
    {
        return value != null && Array.IndexOf(list, value) >= 0;
    }

    public void Reco(SolrivelRecoEvent? e)
    {
        try
        {
            if (e is null
                || !In(SolrivelToolIds.All, e.Tool)
                || !In(LicenseStates, e.LicenseState)
                || !In(SolrivelTelemetryFields.Actions, e.Action)
                || !In(SolrivelTelemetryFields.Surfaces, e.Surface)
                || !In(SolrivelTelemetryFields.Triggers, e.Trigger))
            {
                SolrivelHostLog.Write("telemetry_dropped");
                return;
            }
            string[] f = SolrivelTelemetryFields.RecoFields;
            // Field names come from RecoFields by position, so their order there must be tool,
            // license state, action, surface, trigger.
            Dictionary<string, string> fields = new()
            {
                [f[0]] = e.Tool,
                [f[1]] = e.LicenseState,
                [f[2]] = e.Action,
                [f[3]] = e.Surface,
                [f[4]] = e.Trigger,
            };
            _sink()!.Reco(fields);
        }
        catch (Exception)
        {
        }
    }

    public void UnmetIntent(string? toolId)
    {
        try
        {
            // A null tool id fails In, so it is dropped and logged just like an unknown one.
            if (!In(SolrivelToolIds.All, toolId))
            {
                SolrivelHostLog.Write("telemetry_dropped");
                return;
            }
            string[] f = SolrivelTelemetryFields.UnmetIntentFields;
            Dictionary<string, string> fields = new() { [f[0]] = toolId! };
            _sink()!.UnmetIntent(fields);
        }
        catch (Exception)
        {
        }
    }
}
