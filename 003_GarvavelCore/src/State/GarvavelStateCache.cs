using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Io;
using Garvavel.Core.Mcp;

namespace Garvavel.Core.State
{
    /// <summary>One link Garvavel fixed: when, with which backup, in which format, and whether
    /// Restore Text has since put it back from a backup.</summary>
    public sealed class FixedLinkEntry
    {
        public FixedLinkEntry(DateTime fixedAt, string backupPath, string format, bool restored = false)
        {
            FixedAt = fixedAt;
            BackupPath = backupPath;
            Format = format;
            Restored = restored;
        }

        /// <summary>UTC time the fix was recorded, taken after the fixed file was written.</summary>
        public DateTime FixedAt { get; }
        public string BackupPath { get; }
        public string Format { get; }
        public bool Restored { get; }
    }

    /// <summary>
    /// Which links were fixed when: state.json in the data folder (%APPDATA%\Garvavel), as
    /// <c>{"fixedLinks":{"&lt;path&gt;":{"fixedAt":…,"backupPath":…,"format":…[,"restored":true]}}}</c>. Paths compare
    /// case-insensitively. A missing file is an empty cache; a damaged one is logged and read as
    /// empty.
    /// </summary>
    public sealed class GarvavelStateCache
    {
        private readonly string _path;
        private Dictionary<string, FixedLinkEntry> _links;

        /// <param name="configDir">The folder holding state.json; null means the data folder.</param>
        public GarvavelStateCache(string configDir = null)
        {
            _path = Path.Combine(configDir ?? GarvavelConfig.DataDir(), "state.json");
            _links = Read(_path);
        }

        public bool Has(string path) => path != null && _links.ContainsKey(path);

        /// <summary>The entry for <paramref name="path"/>, or null when it was never fixed.</summary>
        public FixedLinkEntry Get(string path) => path != null && _links.TryGetValue(path, out var e) ? e : null;

        /// <summary>
        /// Records <paramref name="path"/> as fixed now and saves at once. The file is read again
        /// first, so entries another cache saved in the meantime are kept.
        /// </summary>
        public void Record(string path, string backupPath, string format)
        {
            if (string.IsNullOrEmpty(path)) return;
            _links = Read(_path);
            _links[path] = new FixedLinkEntry(DateTime.UtcNow, backupPath, format);
            Save();
        }

        /// <summary>
        /// Records that Restore Text put <paramref name="path"/> back from <paramref name="backupPath"/>:
        /// the link no longer reads as fixed, and the reload that follows is not a consultant's
        /// update. A later fix records it afresh.
        /// </summary>
        public void MarkRestored(string path, string backupPath)
        {
            if (string.IsNullOrEmpty(path)) return;
            _links = Read(_path);
            var e = Get(path);
            _links[path] = new FixedLinkEntry(e?.FixedAt ?? DateTime.UtcNow, e?.BackupPath ?? backupPath, e?.Format, restored: true);
            Save();
        }

        private void Save()
        {
            try
            {
                var sb = new StringBuilder("{\n  \"fixedLinks\": {");
                bool first = true;
                foreach (var kv in _links)
                {
                    sb.Append(first ? "\n" : ",\n");
                    first = false;
                    sb.Append("    \"").Append(BridgeQueue.Esc(kv.Key)).Append("\": { \"fixedAt\": \"")
                      .Append(kv.Value.FixedAt.ToString("o", CultureInfo.InvariantCulture)).Append("\", \"backupPath\": ")
                      .Append(Quote(kv.Value.BackupPath)).Append(", \"format\": ").Append(Quote(kv.Value.Format))
                      .Append(kv.Value.Restored ? ", \"restored\": true }" : " }");
                }
                sb.Append("\n  }\n}\n");
                AtomicFile.WriteAllText(_path, sb.ToString(), new UTF8Encoding(false), null);
            }
            catch (Exception ex) { Diag.Error("fix_text", "state", DiagReason.state_cache_save_failed, ex); }
        }

        private static string Quote(string s) => s == null ? "null" : "\"" + BridgeQueue.Esc(s) + "\"";

        private static Dictionary<string, FixedLinkEntry> Read(string file)
        {
            var links = new Dictionary<string, FixedLinkEntry>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(file)) return links;
                var root = StrictJson.TryParseObject(File.ReadAllText(file, Encoding.UTF8));
                if (root == null || !(root.TryGetValue("fixedLinks", out object o) && o is Dictionary<string, object> all))
                {
                    Diag.Error("fix_text", "state", DiagReason.state_cache_corrupt);
                    return links;
                }
                foreach (var kv in all)
                {
                    // An entry without a readable fixedAt is skipped: it could not say when the fix was.
                    if (!(kv.Value is Dictionary<string, object> e)
                        || !(e.TryGetValue("fixedAt", out object at) && at is string s)
                        || !DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime fixedAt))
                        continue;
                    links[kv.Key] = new FixedLinkEntry(fixedAt.ToUniversalTime(),
                        e.TryGetValue("backupPath", out object b) ? b as string : null,
                        e.TryGetValue("format", out object f) ? f as string : null,
                        e.TryGetValue("restored", out object r) && r is bool restored && restored);
                }
            }
            catch (Exception ex) { Diag.Error("fix_text", "state", DiagReason.state_cache_corrupt, ex); }
            return links;
        }
    }
}
