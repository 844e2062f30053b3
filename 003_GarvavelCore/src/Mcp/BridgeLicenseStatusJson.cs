using System.Collections.Generic;
using System.Text;
using Garvavel.Core.Solrivel;

namespace Garvavel.Core.Mcp
{
    /// <summary>The license_status answer: one row per tool, read-only.</summary>
    public static class BridgeLicenseStatusJson
    {
        private const string PurchaseUrl = "https://vendor.example/pricing";

        /// <summary>
        /// <c>{"id","ok":true,"tool":"license_status","data":{"tools":[{"tool","state",…}]}}</c>: a trial
        /// row carries trialRemaining and trialLimit, a used-up trial the purchaseUrl, a tool not
        /// shipped yet the state "coming" and no link.
        /// </summary>
        public static string Build(string id, IReadOnlyList<KeyValuePair<string, SolrivelLicenseSnapshot>> rows)
        {
            var sb = new StringBuilder();
            sb.Append("{\"id\":\"").Append(BridgeQueue.Esc(id ?? "")).Append("\",\"ok\":true,\"tool\":\"license_status\",\"data\":{\"tools\":[");
            for (int i = 0; i < rows.Count; i++)
            {
                var snap = rows[i].Value ?? new SolrivelLicenseSnapshot();
                string state = snap.State == SolrivelLicenseSnapshot.NotInstalled ? "coming" : snap.State ?? SolrivelLicenseSnapshot.Unknown;
                if (i > 0) sb.Append(',');
                sb.Append("{\"tool\":\"").Append(BridgeQueue.Esc(rows[i].Key ?? "")).Append("\",\"state\":\"").Append(BridgeQueue.Esc(state)).Append('"');
                if (state == SolrivelLicenseSnapshot.Trial)
                    sb.Append(",\"trialRemaining\":").Append(snap.TrialRemaining).Append(",\"trialLimit\":").Append(snap.TrialLimit);
                if (state == SolrivelLicenseSnapshot.TrialExhausted)
                    sb.Append(",\"purchaseUrl\":\"").Append(PurchaseUrl).Append('"');
                sb.Append('}');
            }
            return sb.Append("]}}").ToString();
        }
    }
}
