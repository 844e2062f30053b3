/*
 * Answers whether a Revit model has been linked to a folder that still exists, using a JSON links
 * file. Links() reloads the file only when its path or last-write time changes, and caches both a
 * key-to-folder dictionary and the raw rows. IsLinked calls Links() before scanning the cached
 * rows, and that order keeps the rows current. A missing, unreadable or malformed file is cached
 * as empty, and any failure in IsLinked yields false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VitSchedules.Core.Json;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>Reads the model-to-folder links file, cached by path and write time.</summary>
    internal static class SolrivelModelLinkStore
    {
        public const string FileName = "model-links.json";
        public const string LocalFolder = "Garvavel\\VitSchedules";

        /// <summary>
        /// Any non-empty value replaces the default location under local application data.
        /// </summary>
        public static string PathOverride { get; set; } = "";

        /// <summary>
        /// Guards all four cache fields, which are always replaced together.
        /// </summary>
        private static readonly object Gate = new object();
        private static string _cachedPath = "";
        private static DateTime _cachedStamp = DateTime.MinValue;
        private static Dictionary<string, string> _cached = new Dictionary<string, string>(StringComparer.Ordinal);
        private static List<Row> _cachedRows = new List<Row>();

        public static string FilePath =>
            PathOverride.Length > 0
                ? PathOverride
                : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LocalFolder, FileName);

        public static bool IsLinked(RevitModelIdentity model) => IsLinked(model, Directory.Exists);

        internal static bool IsLinked(RevitModelIdentity model, Func<string, bool> folderExists)
        {
            try
            {
                if (model == null || model.Id.Length == 0) return false;

                // First match: the model's Id used as a key whose folder still exists on disk.
                if (Links().TryGetValue(model.Id, out var folder)
                    && !string.IsNullOrWhiteSpace(folder) && folderExists(folder))
                    return true;

                // Cloud models can only match by Id. The path fallback below applies to non-cloud
                // models only.
                if (model.IsCloud) return false;

                lock (Gate)
                {
                    foreach (var row in _cachedRows)
                    {
                        // Fallback: a non-cloud row whose trimmed Path equals the model's path,
                        // ignoring case, and whose folder exists.
                        if (row.Kind != "cloud"
                            && !string.IsNullOrWhiteSpace(row.Folder)
                            && folderExists(row.Folder)
                            && model.Path.Length > 0
                            && string.Equals(row.Path.Trim(), model.Path, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static Dictionary<string, string> Links()
        {
            string path = FilePath;
            lock (Gate)
            {
                // A missing file gets the stamp DateTime.MinValue, so it stays cached as empty
                // until the file appears or is rewritten.
                DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                if (path == _cachedPath && stamp == _cachedStamp) return _cached;

                var links = new Dictionary<string, string>(StringComparer.Ordinal);
                var rows = new List<Row>();
                if (stamp != DateTime.MinValue)
                {
                    try
                    {
                        var doc = MiniJson.Deserialize<Doc>(File.ReadAllText(path));
                        if (doc?.Links != null)
                        {
                            foreach (var row in doc.Links)
                            {
                                // Rows with an empty key or folder are dropped. A repeated key
                                // keeps the last folder in the dictionary, but both rows stay in
                                // the row list.
                                if (row != null && row.Key.Length > 0 && row.Folder.Length > 0)
                                {
                                    links[row.Key] = row.Folder;
                                    rows.Add(row);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any read or parse failure discards partial results, and the empty result
                        // is still cached under this stamp.
                        links.Clear();
                        rows.Clear();
                    }
                }

                _cachedPath = path;
                _cachedStamp = stamp;
                _cached = links;
                _cachedRows = rows;
                return links;
            }
        }

        /// <summary>
        /// Shape that MiniJson fills from each links entry; every property starts as "".
        /// </summary>
        private sealed class Row
        {
            public string Key { get; set; } = "";
            public string Folder { get; set; } = "";
            public string Kind { get; set; } = "";
            public string Path { get; set; } = "";
            public string Title { get; set; } = "";
        }

        private sealed class Doc
        {
            public List<Row> Links { get; set; } = new List<Row>();
        }
    }
}
