namespace Garvavel.Core.Dwg
{
    /// <summary>Category of a failure reported by a fix run.</summary>
    public enum FixErrorCategory
    {
        /// <summary>
        /// Unknown is the default value, used when a failure has no more specific category.
        /// </summary>
        Unknown,
        AccoreMissing,
        DwgConvertFailed,
        ReverseFailed,
        SourceMissing,
        ShxArchive,
        DataLossGuard,
        VerificationFailed,
        FileLocked,
        /// <summary>
        /// EngineRefused and EngineFailed are separate categories, so a refusal is reported apart
        /// from a run that failed.
        /// </summary>
        EngineRefused,
        EngineFailed,
        FileReadOnly,
        FileNoAccess,
        NotLicensed,
    }
}
