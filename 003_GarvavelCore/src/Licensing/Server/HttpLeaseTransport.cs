using System;
using System.IO;
using System.Net;
using System.Text;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Licensing.Server
{
    /// <summary>
    /// The licence server's one round trip over HTTP: POST the JSON body to the configured
    /// server URL + path. Any HTTP answer, error statuses included, comes back Reachable with its
    /// status and body; no answer at all (or no server configured) is not Reachable.
    /// </summary>
    public sealed class HttpLeaseTransport : ILeaseTransport
    {
        private const int TimeoutMs = 10000;
        private static bool _tlsConfigured;

        public TransportResult Post(string path, string jsonBody)
        {
            string server = LicenseServerConfig.ServerUrl;
            if (server == null) return new TransportResult { Reachable = false };
            if (!_tlsConfigured)
            {
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                _tlsConfigured = true;
            }
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(server + path);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = TimeoutMs;
                byte[] body = Encoding.UTF8.GetBytes(jsonBody ?? "");
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return Answer(resp);
            }
            catch (WebException wex) when (wex.Response is HttpWebResponse resp)
            {
                using (resp) return Answer(resp);
            }
            catch (WebException wex)
            {
                LicDiag.Net("license_server", LicDiag.FromWebStatus(wex.Status), 0);
                return new TransportResult { Reachable = false };
            }
            catch (Exception ex)
            {
                LicDiag.Err("lease", "transport", DiagReason.transport_other, ex);
                return new TransportResult { Reachable = false };
            }
        }

        private static TransportResult Answer(HttpWebResponse resp)
        {
            string text;
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) text = r.ReadToEnd();
            return new TransportResult { Reachable = true, Status = (int)resp.StatusCode, Body = text ?? "" };
        }
    }
}
