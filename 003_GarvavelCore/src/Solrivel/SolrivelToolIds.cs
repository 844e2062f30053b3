namespace Garvavel.Core.Solrivel
{
    /// <summary>
    /// THE v1 app ↔ Garvavel authorization ids (OVERLAY SPEC §8 / §8.1). This is the ONE live value
    /// referenced by SOLRIVEL's runner, SOLRIVEL's gates, and Garvavel's gate, so the embedded and production
    /// sides can never drift apart. Renaming any of these is a PROTOCOL VERSION BUMP used by BOTH sides in
    /// the same commit. <c>dwf_extract</c> is deliberately NOT an id: a DWF export is a
    /// <c>dwg_editor</c> job (it evaluates a DWG) and needs no separate grant.
    /// </summary>
    public static class SolrivelToolIds
    {
        /// <summary>ONE open-drawing authorization covering Garvavel's DWG edits AND SOLRIVEL's Read*/Save*
        /// anchor calls. The ops word stays the dispatch key; the auth value is this one place (SPEC §8.1).</summary>
        public const string DwgEditor = "dwg_editor";

        /// <summary>Entity extraction (per-layer text/symbol schedules → spreadsheet rows).</summary>
        public const string Schedules = "schedules";

        /// <summary>Area CALCULATION only (polylines → measured area). The FLATTEN execution (PLINE↔LWPOLYLINE
        /// promotion inside a user's drawing) rides play:dwg/play:jobs via <see cref="DwgEditor"/> (SPEC §8.4).</summary>
        public const string EasyAreas = "easy_areas";

        /// <summary>Dormant — no v1 caller; the DWF EXPORT rides <see cref="DwgEditor"/> instead (SPEC §8.3).
        /// The id is kept so a future license-only caller reuses the same accessor without a SOLRIVEL change.</summary>
        public const string DwfTo = "dwf_to";

        /// <summary>Every v1 id, for probes/tests that need the full set.</summary>
        public static readonly string[] All = { DwgEditor, Schedules, EasyAreas, DwfTo };
    }
}
