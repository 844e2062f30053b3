/*
 * Decides where a snapshot file lands: an environment override folder first, then, for cloud
 * models, a folder looked up by key in a per-user JSON map, otherwise the folder holding the
 * central or local model file. Resolve returns a SnapshotLocation that either names the target
 * file inside a SOLRIVEL subfolder or carries a skip reason: "no_key", "cloud_unmapped" or
 * "no_folder". FolderOfFile and LookupMap return null instead of throwing, so Resolve reports a
 * skip rather than failing.
 */
using System;
using System.IO;
using System.Text;
using Garvavel.Core.Mcp;
using Garvavel.Core.State;

namespace Garvavel.Core.Snapshot
{
    public sealed class SnapshotLocation
    {
        public string Folder { get; set; }
        /// <summary>
        /// Null when the location is skipped; Resolved and SkipReason follow from that.
        /// </summary>
        public string TargetPath { get; set; }
        public string SkipReason { get; set; } = "";
        public bool Resolved { get { return TargetPath != null; } }
    }

    /// <summary>
    /// Where the snapshot goes: an override folder, the map for cloud models, or the folder of
    /// the model itself.
    /// </summary>
    public static class SnapshotPaths
    {
        public const string FolderName = "SOLRIVEL";
        public const string OverrideEnv = "VIT_SNAPSHOT_DIR";
        public const string MapFileName = "snapshot-map.json";

        public static string MapPath()
        {
            return Path.Combine(State.UserDataRoot.AppData(), "Garvavel", "solrivel", MapFileName);
        }

        public static SnapshotLocation Resolve(SnapshotIdentity identity, string key,
            string mapPath = null, string envOverride = null)
        {
            if (string.IsNullOrEmpty(key))
            {
                return Skip("no_key");
            }
            // The environment override and the map can be passed in so the rules are testable
            // without mutating the real environment.
            string over = envOverride ?? Environment.GetEnvironmentVariable(OverrideEnv);
            string folder;
            // The override wins for every kind of model, including cloud models that have no map
            // entry.
            if (!string.IsNullOrWhiteSpace(over))
            {
                folder = over;
            }
            else if (identity.Kind == "cloud")
            {
                folder = LookupMap(mapPath ?? MapPath(), key);
                if (folder == null)
                {
                    return Skip("cloud_unmapped");
                }
            }
            else if (identity.Workshared)
            {
                // A workshared model whose CentralPath is blank gets no folder and is skipped,
                // even if Path is set.
                folder = FolderOfFile(identity.CentralPath);
            }
            else
            {
                folder = FolderOfFile(identity.Path);
            }
            if (string.IsNullOrWhiteSpace(folder))
            {
                return Skip("no_folder");
            }
            string dir = Path.Combine(folder, FolderName);
            // For a non-workshared model at C:\Proj\A.rvt, this gives the folder C:\Proj\SOLRIVEL
            // and a file named by the key plus ".solrivel.json".
            return new SnapshotLocation { Folder = dir, TargetPath = Path.Combine(dir, key + SnapshotKey.FileSuffix) };
        }

        /// <summary>The model's own folder, or nothing for a model that has never been saved.</summary>
        public static string FolderOfFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            try
            {
                // Paths starting with "RSN:" and relative paths have no usable local folder.
                if (path.StartsWith("RSN:", StringComparison.OrdinalIgnoreCase) || !Path.IsPathRooted(path))
                {
                    return null;
                }
                // A drive root such as "C:\" has no parent and returns null, which Resolve reports
                // as "no_folder".
                return Path.GetDirectoryName(path);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public static string LookupMap(string mapPath, string key)
        {
            try
            {
                if (!File.Exists(mapPath))
                {
                    return null;
                }
                // A missing file, an unreadable file, or text that does not parse as a JSON object
                // all yield null.
                var dict = StrictJson.TryParseObject(File.ReadAllText(mapPath, Encoding.UTF8));
                if (dict == null)
                {
                    return null;
                }
                // Accept both shapes: bare models map, or { "models": { ... } }.
                object nested;
                if (dict.TryGetValue("models", out nested))
                {
                    var inner = nested as System.Collections.Generic.Dictionary<string, object>;
                    if (inner != null)
                    {
                        // If "models" holds something other than an object, the lookup continues
                        // on the outer object.
                        dict = inner;
                    }
                }
                object v;
                if (dict.TryGetValue(key, out v))
                {
                    var s = v as string;
                    // Only a non-blank string value counts, and it is returned trimmed.
                    if (s != null && s.Trim().Length > 0)
                    {
                        return s.Trim();
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        private static SnapshotLocation Skip(string reason)
        {
            return new SnapshotLocation { SkipReason = reason };
        }
    }
}
