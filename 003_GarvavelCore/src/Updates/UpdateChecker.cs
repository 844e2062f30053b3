using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Licensing;
using Garvavel.Core.State;

namespace Garvavel.Core.Updates
{
    /// <summary>
    /// Update check against the static manifest (spec §9.1). Side-effect-free: it only READS the JSON
    /// and evaluates version order — no file is downloaded or launched here (install is a later gated
    /// stage). The fetch never raises; every failure is a <see cref="UpdateCheckResult"/> with
    /// <c>HasUpdate=false</c> and an <c>Error</c> the dialog renders plainly (DESIGN §8 — never a
    /// stack trace in the user's face).
    /// </summary>
    public static class UpdateChecker
    {
        // Fixed User-Agent + Accept-Encoding: identity (no gzip path, no decode-bomb surface).
        // This class only issues GETs.
        private static readonly HttpClient _http = CreateClient();

        private const string UserAgent = "Garvavel/0.6.1 (UpdateChecker)";

        private static HttpClient CreateClient()
        {
            // Adds TLS 1.2 to the process-wide protocol flags without removing others. A platform
            // that throws here is ignored and keeps its defaults.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            var http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
            // The shared client is created once for the whole process; these headers go on every
            // request.
            http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
            // Asking for identity encoding means the body is read raw, with no decompression step
            // in front of the size cap.
            http.DefaultRequestHeaders.AcceptEncoding.ParseAdd("identity");
            return http;
        }

        /// <summary>Bounded manifest size: the payload is a small JSON document, never a download.</summary>
        private const int MaxManifestBytes = 16 * 1024;

        public static async Task<UpdateCheckResult> CheckAsync(
            string currentVersion,
            string manifestUrl,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(manifestUrl))
            {
                LicDiag.Err("update_check", "url", DiagReason.bad_url);
                return UpdateCheckResult.Failed(currentVersion, "manifest URL is empty");
            }
            if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out Uri uri))
            {
                LicDiag.Err("update_check", "url", DiagReason.bad_url);
                return UpdateCheckResult.Failed(currentVersion, "manifest URL is malformed");
            }
            // The scheme check comes after parsing, so it runs on the normalised lowercase scheme.
            if (uri.Scheme != Uri.UriSchemeHttps)
            {
                LicDiag.Err("update_check", "url", DiagReason.bad_url);
                return UpdateCheckResult.Failed(currentVersion, "manifest URL must use HTTPS");
            }

            string body;
            try
            {
                // ResponseHeadersRead + a manual bounded read: an oversized body is never buffered whole.
                using (HttpResponseMessage resp = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        // Non-success codes are logged with the URL and returned as a short "HTTP
                        // nnn" error, not thrown.
                        GarvavelLog.Write("update.http", string.Format("GET {0} → {1} {2}", uri, (int)resp.StatusCode, resp.ReasonPhrase));
                        LicDiag.Net("update", LicDiag.HttpClass((int)resp.StatusCode), (int)resp.StatusCode);
                        return UpdateCheckResult.Failed(currentVersion, "HTTP " + ((int)resp.StatusCode));
                    }
                    using (Stream stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        // Reads at most 16 KB. A longer body is cut off silently, and the JSON
                        // parse later fails or misses fields, which gives a rejection.
                        byte[] buf = new byte[MaxManifestBytes];
                        int total = 0;
                        while (total < buf.Length)
                        {
                            int n = await stream.ReadAsync(buf, total, buf.Length - total, ct).ConfigureAwait(false);
                            // A zero-byte read is end of stream, so a shorter body stops the loop
                            // early.
                            if (n <= 0) break;
                            total += n;
                        }
                        // Decoding is UTF-8 over only the bytes read. A cut in the middle of a
                        // multi-byte character gives a replacement character.
                        body = Encoding.UTF8.GetString(buf, 0, total);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // HttpClient's own timeout also surfaces as OperationCanceledException. Only when
                // the caller's token was not cancelled is it logged as a timeout.
                if (!ct.IsCancellationRequested)
                    LicDiag.Err("update_check", "fetch", DiagReason.timeout);
                return UpdateCheckResult.Failed(currentVersion, "check cancelled or timed out");
            }
            catch (Exception ex)
            {
                GarvavelLog.Write("update.fetch", ex.GetType().Name + ": " + ex.Message);
                // Some platforms wrap WebException inside HttpRequestException, so the inner
                // exception is checked too.
                WebException we = ex as WebException ?? ex.InnerException as WebException;
                if (we != null)
                    LicDiag.Net("update", LicDiag.FromWebStatus(we.Status), 0);
                else
                    LicDiag.Err("update_check", "fetch", DiagReason.network, ex);
                return UpdateCheckResult.Failed(currentVersion, "network error");
            }

            return Evaluate(currentVersion, body);
        }

        /// <summary>Parse + compare, separated from I/O so it is unit-testable without a network.</summary>
        public static UpdateCheckResult Evaluate(string currentVersion, string body)
        {
            UpdateInfo info;
            string rejection = null;
            try { info = Parse(body, out rejection); }
            catch (Exception ex)
            {
                GarvavelLog.Write("update.parse", ex.GetType().Name + ": " + ex.Message);
                LicDiag.Err("update_check", "parse", DiagReason.parse, ex);
                return UpdateCheckResult.Failed(currentVersion, "manifest parse error");
            }
            if (info == null)
                return UpdateCheckResult.Failed(currentVersion, rejection ?? "manifest missing required fields");

            // An unparseable version on either side compares equal, so it lands in the no-update
            // branch.
            int cmp = SemVer.Compare(currentVersion, info.LatestVersion);
            if (cmp >= 0)
            {
                GarvavelLog.Write("update.ok", "current=" + currentVersion + " latest=" + info.LatestVersion + " (no update)");
                return UpdateCheckResult.NoUpdate(currentVersion, info);
            }

            // Mandatory only when a minimum version is given and the current version is strictly
            // below it.
            bool mandatory = !string.IsNullOrEmpty(info.MinimumVersion)
                             && SemVer.Compare(currentVersion, info.MinimumVersion) < 0;
            GarvavelLog.Write("update.found", string.Format("current={0} latest={1} mandatory={2}", currentVersion, info.LatestVersion, mandatory));
            return UpdateCheckResult.UpdateAvailable(currentVersion, info, mandatory);
        }

        private static UpdateInfo Parse(string text, out string rejection)
        {
            rejection = null;
            if (string.IsNullOrWhiteSpace(text)) { LicDiag.Err("update_check", "parse", DiagReason.missing_fields); return null; }
            // Keep the schema narrow and the parser honest; any missing or unsafe value returns null.
            string latest = ExtractString(text, "latestVersion");
            string downloadUrl = ExtractString(text, "downloadUrl");
            if (string.IsNullOrWhiteSpace(latest) || string.IsNullOrWhiteSpace(downloadUrl))
            { LicDiag.Err("update_check", "parse", DiagReason.missing_fields); return null; }

            // The install gate downloads and launches downloadUrl — an HTTPS-only floor plus a host
            // allow-list keeps a compromised manifest from steering users to arbitrary origins (spec §15).
            if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out Uri dl) || dl.Scheme != Uri.UriSchemeHttps)
            {
                GarvavelLog.Write("update.parse", "downloadUrl is not HTTPS — rejecting manifest");
                LicDiag.Err("update_check", "parse", DiagReason.download_not_https);
                return null;
            }
            // The scheme check above runs first, so the allow-list only ever sees an absolute
            // HTTPS URL.
            if (!UpdateUrlPolicy.IsAllowedDownload(dl))
            {
                GarvavelLog.Write("update.parse", "downloadUrl host '" + dl.Host + "' is not on the allow-list — rejecting manifest");
                LicDiag.Err("update_check", "parse", DiagReason.download_host_not_allowed);
                rejection = "download link is not on an allowed host";
                return null;
            }
            // releaseNotesUrl is OPTIONAL and informational, but a bad one is not a fatal manifest:
            // it is dropped, nothing is downloaded or opened from it.
            string releaseNotes = ExtractString(text, "releaseNotesUrl");
            if (!string.IsNullOrEmpty(releaseNotes))
            {
                if (Uri.TryCreate(releaseNotes, UriKind.Absolute, out Uri rnu) && UpdateUrlPolicy.IsAllowedReleaseNotes(rnu))
                {
                    // Normalized form, so an allowed-but-odd input is stored as the address the policy checked.
                    releaseNotes = rnu.AbsoluteUri;
                }
                else
                {
                    GarvavelLog.Write("update.parse", "releaseNotesUrl is not an allowed HTTPS link — ignoring it");
                    releaseNotes = null;
                }
            }
            string minimum = ExtractString(text, "minimumVersion");
            string channel = ExtractString(text, "channel");
            // storeUrl is OPTIONAL runway: drop an unsafe link, never the whole manifest.
            string storeUrl = ExtractString(text, "storeUrl");
            if (!string.IsNullOrEmpty(storeUrl))
            {
                if (Uri.TryCreate(storeUrl, UriKind.Absolute, out Uri stu) && UpdateUrlPolicy.IsAllowedStore(stu))
                    storeUrl = stu.AbsoluteUri;
                else { GarvavelLog.Write("update.parse", "storeUrl is not an allowed HTTPS link — ignoring it"); storeUrl = null; }
            }
            DateTime? released = null;
            string raw = ExtractString(text, "releaseDate");
            // AssumeUniversal with AdjustToUniversal reads a date without an offset as UTC. An
            // unparseable date is dropped and does not reject the manifest.
            if (!string.IsNullOrEmpty(raw) && DateTime.TryParse(
                    raw, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime d))
                released = d;

            // Optional integrity pin — when present it MUST be a bare 64-hex SHA-256 (case-insensitive,
            // normalized to lower); anything else is dropped.
            string sha256 = NormalizeSha256(ExtractString(text, "downloadSha256"));

            // The stored download URL is the normalised AbsoluteUri that the policy checked, not
            // the raw manifest text.
            return new UpdateInfo(latest, dl.AbsoluteUri, releaseNotes, minimum, released, channel, storeUrl, sha256);
        }

        /// <summary>64 hex chars (A-F/a-f/0-9) → lowercase; anything else (null/short/long/non-hex) → null.</summary>
        private static string NormalizeSha256(string raw)
        {
            string s = (raw ?? "").Trim();
            if (s.Length != 64) return null;
            foreach (char c in s)
            {
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex) return null;
            }
            return s.ToLowerInvariant();
        }

        /// <summary>A minimal JSON string-field reader. The manifest schema is narrow and known, so a tiny
        /// explicit parser is sufficient — it takes the FIRST occurrence of the key, rejects a <c>null</c>
        /// value, and returns null on anything it cannot read, which every caller treats as a clean
        /// rejection.</summary>
        private static string ExtractString(string body, string key)
        {
            // A plain text search, so a matching quoted key nested anywhere, even inside another
            // value, is taken first.
            int k = body.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return null;
            int colon = body.IndexOf(':', k);
            if (colon < 0) return null;
            int i = colon + 1;
            while (i < body.Length && char.IsWhiteSpace(body[i])) i++;
            // Any value starting with 'n' is read as null. A bare number or bool instead falls
            // through to the next quote in the document.
            if (i < body.Length && body[i] == 'n') return null;        // null value
            // The search starts at the colon, so a non-string value makes this pick up the next
            // string in the document.
            int open = body.IndexOf('"', colon);
            if (open < 0) return null;
            int close = FindStringClose(body, open + 1);
            if (close < 0) return null;
            return Unescape(body.Substring(open + 1, close - open - 1));
        }

        /// <summary>Unescape the JSON escapes a manifest can plausibly carry. \u is decoded; surrogate pairs
        /// are NOT recombined (urls/dates only) — a lone surrogate stays as the BMP char, which downstream
        /// validation rejects cleanly rather than corrupting.</summary>
        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\') { sb.Append(c); continue; }
                // A trailing lone backslash is dropped.
                if (i + 1 >= s.Length) break;
                char esc = s[++i];
                switch (esc)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        if (i + 4 < s.Length && int.TryParse(s.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                        {
                            sb.Append((char)code);
                            i += 4;
                        }
                        break;
                    // An unknown escape keeps its character and drops the backslash; \b and \f
                    // come out as 'b' and 'f'.
                    default: sb.Append(esc); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>Index of the unescaped closing <c>"</c> of a JSON string whose content starts at
        /// <paramref name="start"/>, skipping \-escapes; -1 if the string is unterminated. A truncated
        /// manifest therefore caps the string instead of slurping the rest of the document (IndexOf
        /// would match a quote INSIDE a later value and return a bogus substring).</summary>
        private static int FindStringClose(string s, int start)
        {
            for (int i = start; i < s.Length; i++)
            {
                // Skips the escaped character so \" does not close the string.
                if (s[i] == '\\') { i++; continue; }
                if (s[i] == '"') return i;
            }
            return -1;
        }
    }
}
