namespace Garvavel.Core.Diagnostics
{
    /// <summary>Sizes reported as coarse tiers, so telemetry never carries an exact figure.</summary>
    public static class DiagTiers
    {
        /// <summary>A byte count as "lt_512m", "lt_1g", "lt_2g", "lt_4g", "lt_8g" or "ge_8g".</summary>
        public static string Memory(long bytes)
        {
            const long Mb = 1024L * 1024;
            if (bytes < 512 * Mb) return "lt_512m";
            if (bytes < 1024 * Mb) return "lt_1g";
            if (bytes < 2048 * Mb) return "lt_2g";
            if (bytes < 4096 * Mb) return "lt_4g";
            if (bytes < 8192 * Mb) return "lt_8g";
            return "ge_8g";
        }
    }
}
