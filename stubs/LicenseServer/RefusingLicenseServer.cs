// Stand-in for the Garvavel licence server and its sign-in portal, which can't be had here. It
// listens on 127.0.0.1 only and REFUSES EVERYTHING, each call with the refusal the client
// (Garvavel.Core.Licensing.Server) understands:
//   POST /license/activate, /license/validate, /offline/validate  -> 403 {"error":"invalid_key"}
//   POST /auth/exchange                                            -> 400 {"error":"invalid_grant"}
//   POST /lease/acquire, /lease/renew, /entitlement/refresh,
//        /device/release                                           -> 401 {"error":"unauthorized"}
//   GET  /revit (the portal's sign-in page)                         -> 302 back to the add-in's
//        loopback callback with error=access_denied, or 400 when port/state are missing
//   anything else                                                  -> 404 {"error":"not_found"}
// It holds no signing key and signs nothing, so no answer of it can ever pass the client's
// Ed25519 check; no key, request, setting or date changes any answer. The trial stays in force.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Garvavel.LicenseServer.StandIn
{
    public sealed class RefusingLicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Action<string> _log;
        private Thread _thread;

        public RefusingLicenseServer(int port, Action<string> log = null)
        {
            Port = port;
            _log = log;
            _listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
        }

        public int Port { get; }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "LicenseServer.StandIn" };
            _thread.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }   // stopped
                try { Answer(ctx); }
                catch (Exception ex) { _log?.Invoke("error " + ex.GetType().Name); }
                finally { try { ctx.Response.Close(); } catch { } }
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath;
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) r.ReadToEnd();   // the request is read and ignored.

            int status;
            string body;
            if (req.HttpMethod == "GET" && path == "/revit")
            {
                string port = req.QueryString["port"], state = req.QueryString["state"];
                if (!int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out int p) || p <= 0 || p > 65535 || string.IsNullOrEmpty(state))
                { status = 400; body = "sign-in refused: this is a stand-in portal"; }
                else
                {
                    status = 302; body = "";
                    ctx.Response.RedirectLocation = "http://127.0.0.1:" + p.ToString(CultureInfo.InvariantCulture) + "/cb?state=" + Uri.EscapeDataString(state)
                        + "&error=access_denied&error_description=" + Uri.EscapeDataString("stand-in portal: sign-in is refused");
                }
                Send(ctx, status, body, "text/plain; charset=utf-8");
            }
            else
            {
                switch (req.HttpMethod == "POST" ? path : "")
                {
                    case "/license/activate":
                    case "/license/validate":
                    case "/offline/validate":
                        status = 403; body = "{\"error\":\"invalid_key\"}"; break;
                    case "/auth/exchange":
                        status = 400; body = "{\"error\":\"invalid_grant\"}"; break;
                    case "/lease/acquire":
                    case "/lease/renew":
                    case "/entitlement/refresh":
                    case "/device/release":
                        status = 401; body = "{\"error\":\"unauthorized\"}"; break;
                    default:
                        status = 404; body = "{\"error\":\"not_found\"}"; break;
                }
                Send(ctx, status, body, "application/json; charset=utf-8");
            }
            _log?.Invoke(req.HttpMethod + " " + path + " -> " + status + " " + body);
        }

        private static void Send(HttpListenerContext ctx, int status, string body, string type)
        {
            byte[] b = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
