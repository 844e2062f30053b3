namespace Garvavel.Core.Solrivel
{
    /// <summary>
    /// The VERBATIM <c>solrivel_reco</c> / <c>unmet_intent</c> event shapes (OVERLAY SPEC §4.1/§4.2). Shared so SOLRIVEL's
    /// emitter and its offline fake-ingest fixture assert ONE shape — any drift is caught here, not in production.
    /// No dwg content, no file paths: <c>tool</c> is the <c>ops</c>/activity id, nothing else (SPEC §4.4). The
    /// licensed "ניסינו שפתרון יסודי זמין לזה" line emits NO telemetry of its own — it logs a plain
    /// <c>unmet_intent</c>; the emitter just never sends the recommendation event twice.
    /// </summary>
    public static class SolrivelTelemetryFields
    {
        /// <summary>
        /// These event names and the key lists below are compared verbatim, so changing a string
        /// changes the wire shape for both emitter and fixture.
        /// </summary>
        public const string EventReco = "solrivel_reco";
        public const string EventUnmetIntent = "unmet_intent";

        /// <summary>Exactly the five keys of a <c>solrivel_reco</c> record (SPEC §4.1).</summary>
        public static readonly string[] RecoFields =
            { "tool", "license_state", "action", "surface", "trigger" };

        /// <summary>The single key of an <c>unmet_intent</c> record (SPEC §4.2) — the redundant
        /// <c>licensed_solution_available</c> is omitted: on this path it is always false.</summary>
        public static readonly string[] UnmetIntentFields = { "tool" };

        /// <summary>The six events a <c>solrivel_reco</c> can record — <c>shown</c> plus the five outcomes.</summary>
        public static readonly string[] Actions =
            { "shown", "clicked_run", "clicked_trial", "clicked_buy", "clicked_forward", "dismissed" };

        /// <summary>APP catalog only; the web editor DOM never renders the line (SPEC §4.1).</summary>
        public static readonly string[] Surfaces = { "pane", "desktop" };

        /// <summary>
        /// Triggers have no summary of their own. Like Surfaces and Actions, they are closed sets
        /// that a record's value must come from.
        /// </summary>
        public static readonly string[] Triggers = { "action_tool", "finding", "direct_question" };
    }
}
