using System;
using System.Globalization;
using System.IO;

namespace Garvavel.Core.Mcp
{
    /// <summary>
    /// Where an export_view request may write: only a file inside the export folder
    /// (&lt;data folder&gt;\exports), never through a linked folder out of it.
    /// </summary>
    public static class BridgeExportTarget
    {
        private const string BadPath = "bad_path";

        /// <summary>
        /// Resolves <paramref name="requested"/> (a name in the export folder, or a full path inside
        /// it; null or empty picks a time-stamped name) to a full path. False with
        /// <paramref name="error"/> "bad_path" for anything outside the folder or under a linked
        /// (reparse-point) folder.
        /// </summary>
        public static bool TryResolve(string dataDir, string requested, out string file, out string error)
        {
            file = null;
            error = BadPath;
            try
            {
                string dir = Path.GetFullPath(Path.Combine(dataDir, "exports"));
                string name = string.IsNullOrWhiteSpace(requested)
                    ? "view-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".png"
                    : requested;
                string full = Path.GetFullPath(Path.Combine(dir, name));
                if (!full.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
                // Each folder that exists from the target's folder up to the export folder must be a
                // plain folder: a link planted there would send the write elsewhere.
                for (var d = new DirectoryInfo(Path.GetDirectoryName(full)); d != null && d.FullName.Length >= dir.Length; d = d.Parent)
                    if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                file = full;
                error = null;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>The refusal for an export whose target can't be resolved (or that names more than
        /// one), or null: other tools and good targets pass.</summary>
        public static string RefusalBeforeCard(BridgeRequest req, string dataDir)
        {
            if (req.Tool != BridgeTools.ExportView) return null;
            if (req.Paths.Count <= 1 && TryResolve(dataDir, req.Paths.Count > 0 ? req.Paths[0] : null, out _, out _)) return null;
            return BridgeQueue.Error(req.Id, BadPath, "The export file must be a name inside the export folder.");
        }
    }
}
