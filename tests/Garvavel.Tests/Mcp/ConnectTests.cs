/*
 * Runs the MCP program's connect, status and disconnect verbs against config files under a
 * temporary APPDATA and LOCALAPPDATA. The constructor sets these variables and Dispose restores
 * them. Helpers create the roaming or packaged config folder, with or without content, before
 * Program.Main runs. Each test then checks the exit codes and the JSON left on disk. Tests in the
 * "APPDATA" collection run one at a time because environment variables are process-wide.
 */
using System;
using System.IO;
using Garvavel.Mcp;
using Xunit;

namespace Garvavel.Tests.Mcp
{
    /// <summary>
    /// solrivel-mcp --connect/--status/--disconnect claude against config files in a temporary
    /// APPDATA and LOCALAPPDATA (both restored afterwards).
    /// </summary>
    [Collection("APPDATA")]
    public class ConnectTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for each test, so every test gets its own root folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "garvavel-connect-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured during field initialisation, before the constructor overrides them; a null
        /// value here makes Dispose remove the variable again.
        /// </summary>
        private readonly string _oldAppData = Environment.GetEnvironmentVariable("APPDATA");
        private readonly string _oldLocal = Environment.GetEnvironmentVariable("LOCALAPPDATA");

        public ConnectTests()
        {
            Environment.SetEnvironmentVariable("APPDATA", Path.Combine(_root, "roaming"));
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(_root, "local"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("APPDATA", _oldAppData);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", _oldLocal);
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private string RoamingConfig(string text)
        {
            // The folder alone, with no file in it, is enough for status to report NotConnected
            // instead of NoClaudeDesktop, as ClaudeFolderWithoutConfig shows.
            string dir = Directory.CreateDirectory(Path.Combine(_root, "roaming", "Claude")).FullName;
            return Write(Path.Combine(dir, "claude_desktop_config.json"), text);
        }

        private string PackagedConfig(string text)
        {
            // The packaged-app layout under LOCALAPPDATA, with the package folder name used
            // exactly as written.
            string dir = Directory.CreateDirectory(Path.Combine(_root, "local", "Packages", "Claude_pzs8sxrjxfjjc",
                "LocalCache", "Roaming", "Claude")).FullName;
            return Write(Path.Combine(dir, "claude_desktop_config.json"), text);
        }

        private static string Write(string path, string text)
        {
            // Null text leaves just the folder; the path is returned either way so tests can check
            // whether the file appears.
            if (text != null) File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Every verb is run against the "claude" target; Main returns one of the Program.Exit
        /// codes.
        /// </summary>
        private static int Run(string verb) { return Program.Main(new[] { verb, "claude" }); }

        [Fact]
        public void ConnectStatusDisconnect_EditTheConfigAndKeepOtherKeys()
        {
            // An unrelated top-level key and a second server entry are included so the test can
            // check that connect and disconnect preserve both.
            string cfg = RoamingConfig("{\"theme\":\"dark\",\"mcpServers\":{\"other\":{\"command\":\"x.exe\",\"args\":[]}}}");

            Assert.Equal(Program.Exit.NotConnected, Run("--status"));
            Assert.Equal(Program.Exit.Ok, Run("--connect"));
            Assert.Equal(Program.Exit.Ok, Run("--status"));
            var root = (JsonObject)Json.Parse(File.ReadAllText(cfg));
            var servers = (JsonObject)root["mcpServers"];
            Assert.Equal("dark", root["theme"]);
            Assert.True(servers.Has("other"));
            // The added "garvavel" entry must point at solrivel-mcp.exe, and connect must leave a
            // .bak copy beside the config.
            Assert.EndsWith("solrivel-mcp.exe", (string)((JsonObject)servers["garvavel"])["command"]);
            Assert.True(File.Exists(cfg + ".bak"));

            // Disconnect removes only its own entry; "other" must still be there afterwards.
            Assert.Equal(Program.Exit.Ok, Run("--disconnect"));
            Assert.Equal(Program.Exit.NotConnected, Run("--status"));
            servers = (JsonObject)((JsonObject)Json.Parse(File.ReadAllText(cfg)))["mcpServers"];
            Assert.False(servers.Has("garvavel"));
            Assert.True(servers.Has("other"));
        }

        [Fact]
        public void NoClaudeDesktop_IsExitTwoForEveryVerb()
        {
            // Neither config folder exists here, so every verb reports NoClaudeDesktop; a missing
            // or unknown target is a Usage error before any lookup.
            Assert.Equal(Program.Exit.NoClaudeDesktop, Run("--status"));
            Assert.Equal(Program.Exit.NoClaudeDesktop, Run("--connect"));
            Assert.Equal(Program.Exit.NoClaudeDesktop, Run("--disconnect"));
            Assert.Equal(Program.Exit.Usage, Program.Main(new[] { "--connect" }));
            Assert.Equal(Program.Exit.Usage, Program.Main(new[] { "--connect", "other" }));
        }

        [Fact]
        public void ClaudeFolderWithoutConfig_CountsAndConnectCreatesIt()
        {
            string cfg = RoamingConfig(null);
            Assert.Equal(Program.Exit.NotConnected, Run("--status"));
            Assert.Equal(Program.Exit.Ok, Run("--connect"));
            Assert.True(File.Exists(cfg));
        }

        [Theory]
        [InlineData("{\"theme\": ")]
        [InlineData("[1,2]")]
        [InlineData("{\"mcpServers\":[]}")]
        public void InvalidConfig_IsExitThreeAndLeftUntouched(string text)
        {
            // The cases are truncated JSON, an array root, and mcpServers that is not an object;
            // both verbs must refuse them and leave the file byte for byte, with no backup.
            string cfg = RoamingConfig(text);
            Assert.Equal(Program.Exit.InvalidConfig, Run("--connect"));
            Assert.Equal(Program.Exit.InvalidConfig, Run("--disconnect"));
            Assert.Equal(text, File.ReadAllText(cfg));
            Assert.False(File.Exists(cfg + ".bak"));
        }

        [Fact]
        public void Apply_InvalidOutranksFailed_FailedAloneIsFour()
        {
            // A directory where the temporary copy goes makes the write fail.
            string packaged = PackagedConfig("{}");
            // A directory at the config path plus ".tmp" occupies the name the write needs, so
            // connect against the packaged config alone returns Failed.
            Directory.CreateDirectory(packaged + ".tmp");
            Assert.Equal(Program.Exit.Failed, Run("--connect"));

            // With an invalid roaming config added beside the failing packaged one, the combined
            // result is InvalidConfig, which outranks Failed.
            RoamingConfig("not json");
            Assert.Equal(Program.Exit.InvalidConfig, Run("--connect"));
        }
    }
}
