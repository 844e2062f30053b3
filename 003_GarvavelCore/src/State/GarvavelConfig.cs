/*
 * Loads the user's settings from a JSON file into properties and writes them back. Load starts
 * from the property defaults, parses the file with StrictJson and overwrites only the keys that
 * are present with a usable type. Save hand-builds the same keys in a fixed order and writes them
 * through AtomicFile. Both methods log failures through Diag and never throw, so a broken file or
 * write leaves the caller with defaults or the previous file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Io;
using Garvavel.Core.Mcp;

namespace Garvavel.Core.State
{
    /// <summary>
    /// The user's settings: config.json in the data folder (%APPDATA%\Garvavel). A missing or
    /// unreadable file gives the defaults; Save writes every setting back to the file it was
    /// loaded from.
    /// </summary>
    public sealed class GarvavelConfig
    {
        /// <summary>
        /// The file Load read from; it is null for an instance made with new, and Save then falls
        /// back to config.json in the data folder.
        /// </summary>
        private string _path;

        /// <summary>"he" or "en"; null means the default (Hebrew).</summary>
        public string Language { get; set; }
        public bool AutoReloadEnabled { get; set; } = true;
        public bool McpBridgeEnabled { get; set; }
        public bool ModelSnapshotEnabled { get; set; }
        public bool TelemetryEnabled { get; set; }
        public bool TelemetryNoticeShown { get; set; }
        public bool UpdateCheckEnabled { get; set; } = true;
        public string SkippedUpdateVersion { get; set; }
        public string UpdateManifestUrlOverride { get; set; }
        public string AccoreConsolePathOverride { get; set; }
        public bool AnchorPreservingFix { get; set; }
        public bool EnglishRestyle { get; set; } = true;

        /// <summary>The data folder every part shares.</summary>
        public static string DataDir() => Path.Combine(UserDataRoot.AppData(), "Garvavel");

        public static GarvavelConfig Load(string path = null)
        {
            // The initializer defaults are in place before any key is read, so each key below
            // falls back to them.
            var c = new GarvavelConfig { _path = path ?? Path.Combine(DataDir(), "config.json") };
            try
            {
                if (!File.Exists(c._path)) return c;
                var o = StrictJson.TryParseObject(File.ReadAllText(c._path, Encoding.UTF8));
                // When parsing yields no object, the error is logged and every setting keeps its
                // default.
                if (o == null) { Diag.Error("config", "load", DiagReason.config_load_failed); return c; }
                // A key that is missing or has the wrong type keeps its current value; for example
                // "autoReloadEnabled": "false", a string, leaves AutoReloadEnabled true.
                c.Language = Str(o, "language", c.Language);
                c.AutoReloadEnabled = Bool(o, "autoReloadEnabled", c.AutoReloadEnabled);
                c.McpBridgeEnabled = Bool(o, "mcpBridgeEnabled", c.McpBridgeEnabled);
                c.ModelSnapshotEnabled = Bool(o, "modelSnapshotEnabled", c.ModelSnapshotEnabled);
                c.TelemetryEnabled = Bool(o, "telemetryEnabled", c.TelemetryEnabled);
                c.TelemetryNoticeShown = Bool(o, "telemetryNoticeShown", c.TelemetryNoticeShown);
                c.UpdateCheckEnabled = Bool(o, "updateCheckEnabled", c.UpdateCheckEnabled);
                c.SkippedUpdateVersion = Str(o, "skippedUpdateVersion", c.SkippedUpdateVersion);
                c.UpdateManifestUrlOverride = Str(o, "updateManifestUrlOverride", c.UpdateManifestUrlOverride);
                c.AccoreConsolePathOverride = Str(o, "accoreConsolePathOverride", c.AccoreConsolePathOverride);
                c.AnchorPreservingFix = Bool(o, "anchorPreservingFix", c.AnchorPreservingFix);
                c.EnglishRestyle = Bool(o, "englishRestyle", c.EnglishRestyle);
            }
            catch (Exception ex) { Diag.Error("config", "load", DiagReason.config_load_failed, ex); }
            return c;
        }

        public void Save()
        {
            try
            {
                var sb = new StringBuilder("{\n");
                Add(sb, "language", Language);
                Add(sb, "autoReloadEnabled", AutoReloadEnabled);
                Add(sb, "mcpBridgeEnabled", McpBridgeEnabled);
                Add(sb, "modelSnapshotEnabled", ModelSnapshotEnabled);
                Add(sb, "telemetryEnabled", TelemetryEnabled);
                Add(sb, "telemetryNoticeShown", TelemetryNoticeShown);
                Add(sb, "updateCheckEnabled", UpdateCheckEnabled);
                Add(sb, "skippedUpdateVersion", SkippedUpdateVersion);
                Add(sb, "updateManifestUrlOverride", UpdateManifestUrlOverride);
                Add(sb, "accoreConsolePathOverride", AccoreConsolePathOverride);
                Add(sb, "anchorPreservingFix", AnchorPreservingFix);
                Add(sb, "englishRestyle", EnglishRestyle);
                // Every Add ends its entry with ",\n", so dropping two characters removes the last
                // comma. "englishRestyle": true,\n becomes "englishRestyle": true before the
                // closing brace; the twelve keys mean the object is never empty.
                sb.Length -= 2;
                sb.Append("\n}\n");
                // The file is written as UTF-8 without a byte-order mark.
                AtomicFile.WriteAllText(_path ?? Path.Combine(DataDir(), "config.json"), sb.ToString(), new UTF8Encoding(false), null);
            }
            catch (Exception ex) { Diag.Error("config", "save", DiagReason.config_save_failed, ex); }
        }

        private static void Add(StringBuilder sb, string key, string value)
        {
            sb.Append("  \"").Append(key).Append("\": ");
            // A null setting is written as JSON null, which Str reads back as null, so a cleared
            // value round-trips instead of reverting to a default.
            if (value == null) sb.Append("null"); else sb.Append('"').Append(BridgeQueue.Esc(value)).Append('"');
            sb.Append(",\n");
        }

        private static void Add(StringBuilder sb, string key, bool value)
        {
            sb.Append("  \"").Append(key).Append("\": ").Append(value ? "true" : "false").Append(",\n");
        }

        private static string Str(Dictionary<string, object> o, string key, string fallback)
            => o.TryGetValue(key, out object v) && (v == null || v is string) ? (string)v : fallback;

        private static bool Bool(Dictionary<string, object> o, string key, bool fallback)
            => o.TryGetValue(key, out object v) && v is bool b ? b : fallback;
    }
}
