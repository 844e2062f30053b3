using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Garvavel.Mcp
{
    /// <summary>
    /// Registers this server with Claude Desktop: one entry under "mcpServers" in its
    /// claude_desktop_config.json that runs this exe. Every other key in the file is kept.
    /// </summary>
    public static class DesktopConnector
    {
        private const string ConfigName = "claude_desktop_config.json";
        private const string EntryName  = "garvavel";

        /// <summary>
        /// The config file of every Claude Desktop that is installed and has run once (its Claude
        /// folder exists; the file itself may not yet): %APPDATA%\Claude, and the packaged app's
        /// copy under %LOCALAPPDATA%\Packages\Claude_*\LocalCache\Roaming\Claude.
        /// </summary>
        public static List<string> FindConfigs(string appData, string localAppData)
        {
            var found = new List<string>();
            if (!string.IsNullOrEmpty(appData)) AddIfPresent(found, Path.Combine(appData, "Claude"));
            try
            {
                string packages = string.IsNullOrEmpty(localAppData) ? null : Path.Combine(localAppData, "Packages");
                if (packages != null && Directory.Exists(packages))
                    foreach (string pkg in Directory.GetDirectories(packages, "Claude_*"))
                        AddIfPresent(found, Path.Combine(pkg, "LocalCache", "Roaming", "Claude"));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            return found;
        }

        private static void AddIfPresent(List<string> found, string claudeDir)
        {
            if (Directory.Exists(claudeDir)) found.Add(Path.Combine(claudeDir, ConfigName));
        }

        /// <summary>
        /// Adds or updates the entry. Invalid (nothing written) when the file is not a JSON object;
        /// a backup of the previous file is kept beside it before a change.
        /// </summary>
        public static ConnectResult Connect(string cfg, string exe)
        {
            JsonObject root, servers;
            var refused = Load(cfg, out root, out servers);
            if (refused != null) return refused.Value;

            var entry = servers[EntryName] as JsonObject;
            if (entry != null && entry["command"] as string == exe
                && entry["args"] is List<object> args && args.Count == 0 && entry.Items.Count == 2)
                return ConnectResult.NoChange;

            servers[EntryName] = new JsonObject().With("command", exe).With("args", new List<object>());
            root["mcpServers"] = servers;
            return Save(cfg, root, backup: true);
        }

        /// <summary>Removes the entry; NoChange when there is none (or no file).</summary>
        public static ConnectResult Disconnect(string cfg)
        {
            JsonObject root, servers;
            var refused = Load(cfg, out root, out servers);
            if (refused != null) return refused.Value;
            if (!servers.Remove(EntryName)) return ConnectResult.NoChange;
            return Save(cfg, root, backup: false);
        }

        public static bool IsConnected(string cfg)
        {
            JsonObject root, servers;
            return Load(cfg, out root, out servers) == null && servers.Has(EntryName);
        }

        /// <summary>
        /// Null when loaded; Invalid when the file is not JSON, is not an object, or its mcpServers
        /// is not an object; Failed when it could not be read. A missing file reads as an empty object.
        /// </summary>
        private static ConnectResult? Load(string cfg, out JsonObject root, out JsonObject servers)
        {
            root = null;
            servers = null;
            try
            {
                root = File.Exists(cfg) ? Json.Parse(File.ReadAllText(cfg, Encoding.UTF8)) as JsonObject : new JsonObject();
            }
            catch (JsonException) { return ConnectResult.Invalid; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return ConnectResult.Failed; }
            if (root == null) return ConnectResult.Invalid;

            object s = root["mcpServers"];
            servers = s == null ? new JsonObject() : s as JsonObject;
            return servers != null ? (ConnectResult?)null : ConnectResult.Invalid;
        }

        /// <summary>Written whole to a .tmp beside it, then moved in; any IO error is Failed.</summary>
        private static ConnectResult Save(string cfg, JsonObject root, bool backup)
        {
            try
            {
                string tmp = cfg + ".tmp";
                File.WriteAllText(tmp, Json.Write(root, true), new UTF8Encoding(false));
                if (File.Exists(cfg))
                {
                    if (backup) File.Copy(cfg, cfg + ".bak", true);
                    File.Delete(cfg);
                }
                File.Move(tmp, cfg);
                return ConnectResult.Changed;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return ConnectResult.Failed;
            }
        }
    }
}
