using System;
using System.Collections.Generic;
using System.IO;
using VitSchedules.Core.Json;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>The VitSchedules-compatible user-local link onboarding store.</summary>
    internal static class SolrivelModelLinkStore
    {
        public const string FileName = "model-links.json";
        public const string LocalFolder = @"Garvavel\VitSchedules";
        private static readonly object Gate = new object();
        private static string _cachedPath = "";
        private static DateTime _cachedStamp = DateTime.MinValue;
        private static Dictionary<string, string> _cached =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>Every link row verbatim — kept beside the key-to-folder map;
        /// same parse, same cache stamp.</summary>
        private static List<Row> _cachedRows = new List<Row>();

        /// <summary>Substitute store path, empty normally: tests point this at a
        /// test-owned file so they never touch the real Local AppData file.</summary>
        public static string PathOverride { get; set; } = "";

        public static string FilePath {
            get {
                return PathOverride.Length > 0 ? PathOverride : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    LocalFolder, FileName);
            }
        }

        /// <summary>"Is this model linked?" — a key-to-folder answer plus a folder-still-exists
        /// check, with a fallback for a non-cloud model whose path matches a stored row.
        /// Fail-closed: any throw reads as "not linked".</summary>
        public static bool IsLinked(RevitModelIdentity model) { return IsLinked(model, Directory.Exists); }

        /// <summary>Testable seam: existence checks go through the injected predicate.
        /// Production passes Directory.Exists (the overload above).</summary>
        internal static bool IsLinked(RevitModelIdentity model, Func<string, bool> folderExists) {
            try {
                if (model == null || model.Id.Length == 0) return false;
                string folder;
                // A key lookup succeeds only when its stored folder still exists on disk.
                if (Links().TryGetValue(model.Id, out folder)
                    && !string.IsNullOrWhiteSpace(folder) && folderExists(folder)) return true;
                // Cloud models are linked only by key; the path fallback below never applies to
                // them.
                if (model.IsCloud) return false;
                // A non-cloud row whose folder still exists links the model by its exact path.
                lock (Gate) foreach (var row in _cachedRows) {
                    if (row.Kind == "cloud" || string.IsNullOrWhiteSpace(row.Folder)
                        || !folderExists(row.Folder)) continue;
                    // An empty model path never matches, even against a row with an empty path.
                    if (model.Path.Length > 0
                        && string.Equals(row.Path.Trim(), model.Path, StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }
            catch (Exception) { return false; }
        }

        /// <summary>The key-to-folder map, re-read only when the file's write stamp changes.
        /// An unreadable or malformed file reads as empty.</summary>
        private static Dictionary<string, string> Links() {
            var path = FilePath;
            lock (Gate) {
                // A missing file gets MinValue as its stamp, so it caches as an empty map until
                // the file appears.
                var stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                // The path is part of the key, so changing PathOverride forces a re-read even when
                // the stamps agree.
                if (path == _cachedPath && stamp == _cachedStamp) return _cached;
                var links = new Dictionary<string, string>(StringComparer.Ordinal);
                var rows = new List<Row>();
                if (stamp != DateTime.MinValue) {
                    try {
                        var doc = MiniJson.Deserialize<Doc>(File.ReadAllText(path));
                        if (doc?.Links != null) {
                            foreach (var row in doc.Links)
                                if (row != null && row.Key.Length > 0 && row.Folder.Length > 0) {
                                    links[row.Key] = row.Folder;
                                    rows.Add(row);
                                }
                        }
                    }
                    catch (Exception) {
                        // Any parse failure discards rows already added, so a partly read file
                        // never yields a partial map.
                        links.Clear();
                        rows.Clear();
                    }
                }
                // A failed parse is cached too, so the file is not re-read until its stamp
                // changes.
                _cachedPath = path;
                _cachedStamp = stamp;
                _cached = links;
                _cachedRows = rows;
                return links;
            }
        }

        private sealed class Row {
            public string Key { get; set; } = "";
            public string Folder { get; set; } = "";
            public string Kind { get; set; } = "";
            public string Path { get; set; } = "";
            public string Title { get; set; } = "";
        }

        private sealed class Doc {
            public List<Row> Links { get; set; } = new List<Row>();
        }
    }
}
