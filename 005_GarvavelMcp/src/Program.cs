using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Garvavel.Mcp
{
    /// <summary>
    /// Entry point for the Garvavel MCP server.
    ///
    /// The MCP server is NOT a Revit add-in and does NOT touch Revit directly. It is a
    /// small stdio process that a desktop host (Claude Desktop today) launches; it
    /// translates MCP tool calls into requests to the add-in's bridge.
    ///
    /// No arguments: serve MCP on stdio (what the host runs).
    /// --connect / --disconnect / --status: configure a host. The result is printed
    /// and returned as one of the exit codes below.
    /// </summary>
    public static class Program
    {
        /// <summary>Documented exit codes of the connect entry point.</summary>
        public static class Exit
        {
            public const int Ok              = 0;   // configured / was configured
            public const int NotConnected    = 1;   // --status: host present, not configured
            public const int NoClaudeDesktop = 2;   // no host configuration anywhere
            public const int InvalidConfig   = 3;   // the config file is not valid JSON
            public const int Failed          = 4;   // could not write the config
            public const int Usage           = 64;
        }

        public static int Main(string[] args)
        {
            if (args.Length == 0) return Serve();

            // Every configure command takes exactly two arguments, with "claude" as the second,
            // for example "--connect claude". Any other shape is a usage error.
            if (args.Length != 2 || args[1] != "claude") return Exit.Usage;

            // APPDATA and LOCALAPPDATA are read from the environment first, with the
            // shell folders as a fallback.
            string appData = Environment.GetEnvironmentVariable("APPDATA")
                ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // A null from the environment falls back to the shell folder; an empty value is used
            // as it is.
            string localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA")
                ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            var configs = DesktopConnector.FindConfigs(appData, localAppData);

            int code;
            switch (args[0])
            {
                case "--status":     code = Status(configs); break;
                // The path of this running executable is what gets registered as the server to
                // launch.
                case "--connect":    code = Apply(configs, c => DesktopConnector.Connect(c, Assembly.GetExecutingAssembly().Location)); break;
                case "--disconnect": code = Apply(configs, DesktopConnector.Disconnect); break;
                default:             return Exit.Usage;
            }

            // For example, "--status" with a host present but unregistered prints "status=1".
            Console.WriteLine(args[0].Substring(2) + "=" + code);
            return code;
        }

        /// <summary>NoClaudeDesktop when there is no host configuration, else 0 or 1.</summary>
        private static int Status(List<string> configs)
        {
            if (configs.Count == 0) return Exit.NoClaudeDesktop;
            // One registered location is enough for the host to count as connected.
            foreach (var c in configs) if (DesktopConnector.IsConnected(c)) return Exit.Ok;
            return Exit.NotConnected;
        }

        /// <summary>
        /// Applies the change to every location that has a host configuration - more
        /// than one can be present at once. An invalid config outranks a failed write;
        /// a failed write is reported when nothing invalid was found.
        /// </summary>
        private static int Apply(List<string> configs, Func<string, ConnectResult> act)
        {
            if (configs.Count == 0) return Exit.NoClaudeDesktop;

            int code = Exit.Ok;
            foreach (var c in configs)
            {
                var r = act(c);
                // Invalid outranks Failed: a later invalid config overwrites an earlier Failed,
                // but Failed never replaces InvalidConfig. Changed and NoChange both leave the
                // code at Ok.
                if (r == ConnectResult.Invalid)   code = Exit.InvalidConfig;
                else if (r == ConnectResult.Failed && code == Exit.Ok) code = Exit.Failed;
            }
            return code;
        }

        private static int Serve()
        {
            // UTF-8 without BOM; Hebrew file names must survive the round trip.
            var utf8 = new UTF8Encoding(false);
            // Stdout must carry only protocol messages; a BOM or any other stray output would
            // corrupt the first line the client reads.
            using (var stdin  = new StreamReader(Console.OpenStandardInput(), utf8))
            using (var stdout = new StreamWriter(Console.OpenStandardOutput(), utf8))
            {
                var server = new McpServer(stdout, new BridgeClient());
                server.Run(stdin);
            }
            return 0;
        }
    }

    /// <summary>The outcome of a (dis)connect.</summary>
    public enum ConnectResult
    {
        Changed  = 0,
        NoChange = 1,
        Invalid  = 2,
        Failed   = 3
    }
}
