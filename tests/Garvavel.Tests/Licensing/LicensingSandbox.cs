using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Garvavel.Core.Licensing.Server;
using Xunit;

namespace Garvavel.Tests.Licensing
{
    // The licence paths keep process-wide state (store paths, hooks, soft landing): one at a time.
    [CollectionDefinition("licensing", DisableParallelization = true)]
    public sealed class LicensingCollection { }

    /// <summary>Points the entitlement, device and server settings at a temp folder for one test.</summary>
    internal sealed class LicensingSandbox : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "garvavel-lic-" + Guid.NewGuid().ToString("N"));

        public LicensingSandbox()
        {
            Directory.CreateDirectory(Dir);
            EntitlementStore.PathOverride = Path.Combine(Dir, "entitlement.dat");
            DeviceStore.PathOverride = Path.Combine(Dir, "sign-in.json");
            LicenseServerConfig.PathOverride = Path.Combine(Dir, "licenseserver.config");
            LeaseSoftLanding.Clear();
        }

        /// <summary>Writes the licence-server setting the way a user would, with any keys the user adds.</summary>
        public void Configure(string serverUrl, params byte[][] keys)
        {
            File.WriteAllText(LicenseServerConfig.PathOverride, "{\"serverUrl\":\"" + serverUrl + "\",\"portalUrl\":\"" + serverUrl
                + "\",\"publicKeys\":[" + string.Join(",", keys.Select(k => "\"" + Convert.ToBase64String(k) + "\"")) + "]}");
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Runs the stand-in server as its own process, the way a user starts it.</summary>
        public static IDisposable RunStandIn(int port)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Garvavel.LicenseServer.StandIn.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new System.Diagnostics.ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + port)
            { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            var p = System.Diagnostics.Process.Start(psi);
            p.StandardOutput.ReadLine();   // "licence server stand-in on ..." once it listens
            return new Stopper(p);
        }

        private sealed class Stopper : IDisposable
        {
            private readonly System.Diagnostics.Process _p;
            public Stopper(System.Diagnostics.Process p) { _p = p; }
            public void Dispose() { try { _p.Kill(); _p.WaitForExit(5000); } catch { } _p.Dispose(); }
        }

        public void Dispose()
        {
            EntitlementStore.PathOverride = DeviceStore.PathOverride = LicenseServerConfig.PathOverride = null;
            AccountRefreshHooks.Fingerprint = AccountRefreshHooks.InstallId = AccountRefreshHooks.Nonce = null;
            AccountRefreshHooks.Now = null;
            AccountRefreshHooks.PublicKeys = null;
            AccountRefreshHooks.Transport = null;
            LeaseSoftLanding.Clear();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    /// <summary>A transport that answers from a script and records what was sent.</summary>
    internal sealed class ScriptedTransport : ILeaseTransport
    {
        public Func<string, TransportResult> Answer = path => new TransportResult { Reachable = false };
        public readonly System.Collections.Generic.List<string> Sent = new System.Collections.Generic.List<string>();

        public TransportResult Post(string path, string jsonBody)
        {
            Sent.Add(path + " " + jsonBody);
            return Answer(path);
        }
    }
}
