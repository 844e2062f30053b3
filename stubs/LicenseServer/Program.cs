// Stand-in for the Garvavel licence server (see RefusingLicenseServer.cs): runs the refusing
// server on 127.0.0.1:<port> until Ctrl+C (or until killed). Usage: Garvavel.LicenseServer.StandIn.exe <port>
using System;
using System.Globalization;
using System.Threading;

namespace Garvavel.LicenseServer.StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: Garvavel.LicenseServer.StandIn.exe <port>");
                return 2;
            }
            var done = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            using (var server = new RefusingLicenseServer(port, line => Console.WriteLine(line)))
            {
                server.Start();
                Console.WriteLine("licence server stand-in on http://127.0.0.1:" + port + "/ (refuses everything)");
                done.WaitOne();
            }
            return 0;
        }
    }
}
