namespace Garvavel.Core.Solrivel
{
    /// <summary>
    /// Presentation-only mirror of Garvavel's license truth, pushed INTO SOLRIVEL as plain data (OVERLAY SPEC §7.1,
    /// Contract #2). SOLRIVEL never links Garvavel's assemblies — it only renders this snapshot after a
    /// drawing action. Garvavel's <c>SolrivelAccess.LicenseSnapshot()</c> builds it; the gate (<c>LicenseController.Check</c>)
    /// remains the SOLE ruling and is unaffected by anything SOLRIVEL receives here.
    /// </summary>
    public sealed class SolrivelLicenseSnapshot
    {
        /// <summary>Env-key/dev-kit or a verified key for a 2026+ purchase (Contract #1).</summary>
        public const string Licensed = "licensed";
        /// <summary>Within the trial window (<c>LicenseController.CheckResult.Trial</c>).</summary>
        public const string Trial = "trial";
        /// <summary>Trial window no longer open (<c>LicenseController.CheckResult.Expired</c> reached via trial).</summary>
        public const string TrialExhausted = "trial_exhausted";
        /// <summary>Installed Garvavel missing/older than the snapshot contract entirely.</summary>
        public const string NotInstalled = "not_installed";
        /// <summary>Unrecognized — SOLRIVEL coaches buying, NEVER "unlicensed" (Contract #3, anti-fraud).</summary>
        public const string Unknown = "unknown";

        /// <summary>One of the state constants above. Unrecognized → <see cref="Unknown"/> at the reader, never coached as unlicensed.</summary>
        public string State { get; set; } = Unknown;

        /// <summary>Trial edits REMAINING (<c>LicenseAccess.TrialFilesRemaining</c>).</summary>
        public int TrialRemaining { get; set; }

        /// <summary>Trial file limit (flows from the gate's constants).</summary>
        public int TrialLimit { get; set; }
    }
}
