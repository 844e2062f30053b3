namespace Garvavel.Core.Updates
{
    public sealed class UpdateCheckResult
    {
        /// <summary>
        /// Starts empty, but the factories copy the caller's value, which can be null.
        /// </summary>
        public string CurrentVersion { get; private set; } = "";

        /// <summary>
        /// A private constructor, so every result comes from one of the three factories below.
        /// </summary>
        private UpdateCheckResult() { }

        public bool HasUpdate { get; private set; }
        public bool IsMandatory { get; private set; }

        /// <summary>The latest manifest entry; null when the check failed.</summary>
        public UpdateInfo Info { get; private set; }

        /// <summary>Plain-language failure note for the dialog; null on a clean check.</summary>
        public string Error { get; private set; }

        /// <summary>The discovered latest version, or empty when the check failed.</summary>
        public string LatestVersion => Info?.LatestVersion ?? "";

        public static UpdateCheckResult NoUpdate(string current, UpdateInfo info)
            => new UpdateCheckResult { HasUpdate = false, CurrentVersion = current, Info = info };

        public static UpdateCheckResult UpdateAvailable(string current, UpdateInfo info, bool mandatory)
            => new UpdateCheckResult { HasUpdate = true, IsMandatory = mandatory, CurrentVersion = current, Info = info };

        /// <summary>
        /// A failed result has no Info, so LatestVersion reads as "" and HasUpdate is false.
        /// </summary>
        public static UpdateCheckResult Failed(string current, string error)
            => new UpdateCheckResult { HasUpdate = false, CurrentVersion = current, Error = error };
    }
}
