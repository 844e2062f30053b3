using System;
using System.IO;

namespace Garvavel.Core.Licensing
{
    /// <summary>
    /// Plans the trial cost of one conversion batch before any of it runs.
    /// </summary>
    public static class TrialCost
    {
        /// <summary>
        /// How many trial uses one batch is planned to cost: one per DWG when the
        /// engine is deployed, otherwise one for any non-empty batch.
        /// </summary>
        public static int PlannedUses(int dwgFiles, int otherFiles, bool engineDeployed)
        {
            // Negative counts are clamped to zero, so bad input can never produce a negative cost.
            dwgFiles   = Math.Max(0, dwgFiles);
            otherFiles = Math.Max(0, otherFiles);
            // Example: with 3 DWG and 5 other files and the engine deployed, the cost is 3. The
            // other files add nothing.
            if (engineDeployed && dwgFiles > 0) return dwgFiles;
            // Without the engine, any non-empty batch costs 1 and an empty batch costs 0.
            return (dwgFiles + otherFiles) > 0 ? 1 : 0;
        }

        /// <summary>
        /// Whether the DwgEngine folder exists under the add-in directory.
        /// </summary>
        public static bool EngineDeployed(string addinDir)
        {
            try
            {
                // Any exception, such as illegal path characters, is reported as not deployed.
                return !string.IsNullOrEmpty(addinDir) &&
                       Directory.Exists(Path.Combine(addinDir, "Garvavel", "DwgEngine"));
            }
            catch { return false; }
        }
    }
}
