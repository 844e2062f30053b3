// Replacement for VitSchedules.Core (the maker's other product, not available): Ai.Frozen, the fixed
// contract between the engine and its host - licence state, telemetry, the Revit tool adapter, the
// clock and the engine's storage paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using VitSchedules.Core.Contracts;

namespace VitSchedules.Core.Ai.Frozen
{
    public enum LicenseStateKind
    {
        Unknown = 0,
        Licensed = 1,
        Trial = 2,
        TrialExhausted = 3,
        NotInstalled = 4,
        Professional = 5,
    }

    /// <summary>A tool's licence state as the host read it.</summary>
    public sealed class LicenseState
    {
        private LicenseState(LicenseStateKind kind, int trialRemaining)
        {
            Kind = kind;
            TrialRemaining = trialRemaining;
        }

        public LicenseStateKind Kind { get; }
        public int TrialRemaining { get; }

        public static LicenseState Of(LicenseStateKind kind, int trialRemaining) =>
            new LicenseState(kind, Math.Max(0, trialRemaining));
    }

    /// <summary>Implemented by the host: a bounded read that never throws.</summary>
    public interface ILicenseStatus
    {
        LicenseState Read(string toolId);
    }

    /// <summary>One recommendation event, built by the engine and passed to the host.</summary>
    public sealed class SolrivelRecoEvent
    {
        public string Tool { get; set; }
        public string LicenseState { get; set; }
        public string Action { get; set; }
        public string Surface { get; set; }
        public string Trigger { get; set; }
    }

    public interface ISolrivelTelemetry
    {
        void Reco(SolrivelRecoEvent e);
        void UnmetIntent(string toolId);
    }

    /// <summary>One referenced model as the host's scan reported it.</summary>
    public sealed class LinkInfo
    {
        public string Path { get; set; }
        public string FileName { get; set; }
        /// <summary>missing, unreadable, fixed, broken_hebrew, clean or unchecked.</summary>
        public string Status { get; set; }
    }

    public sealed class FixTextOutcome
    {
        public int Requested { get; set; }
        public int Fixed { get; set; }
        public int Failed { get; set; }
        public int TrialUsesConsumed { get; set; }
        public string FirstFailedFile { get; set; }
        public bool BackupSaved { get; set; }
    }

    /// <summary>The Revit document access the engine calls, from a background thread.</summary>
    public interface IRevitTools
    {
        Task<Result<string>> Status(CancellationToken ct);
        Task<Result<IReadOnlyList<LinkInfo>>> ScanLinks(CancellationToken ct);
        Task<Result<IReadOnlyList<LinkInfo>>> ListFixed(CancellationToken ct);
        Task<Result<string>> ReadLog(int lines, CancellationToken ct);
        Task<Result<FixTextOutcome>> FixText(IReadOnlyList<string> paths, CancellationToken ct);
    }

    /// <summary>What an action costs in trial uses, as the card shows it.</summary>
    public interface ITrialCost
    {
        int PlannedUses(string actionId, int files);
    }

    /// <summary>The engine's model/provider store; the host only passes it through.</summary>
    public interface IEngineStore
    {
    }

    public interface IClock
    {
        DateTimeOffset UtcNow { get; }
    }

    public sealed class SystemClock : IClock
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    }

    /// <summary>Where the hosted engine keeps its local data, settings file and key file.</summary>
    public static class StoragePaths
    {
        public static string LocalRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garvavel", "VitSchedules");

        public static string EngineFile => Path.Combine(LocalRoot, "engine.json");

        public static string EngineKeyFile => Path.Combine(LocalRoot, "engine.key");
    }
}
