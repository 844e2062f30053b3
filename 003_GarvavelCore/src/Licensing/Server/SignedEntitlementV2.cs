using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Garvavel.Core.Licensing.Server
{
    /// <summary>
    /// An account entitlement (V2) as the server signs it: the account (sub), the device, the
    /// plan and its tools, status, install id and fingerprint it is bound to, issue and expiry
    /// times (unix seconds) and the request's nonce ("offline_key" for an offline code), plus
    /// "sig", the base64 Ed25519 signature over <see cref="CanonicalBytes"/>.
    /// </summary>
    public sealed class SignedEntitlementV2
    {
        public long Iat { get; private set; }
        public long Exp { get; private set; }
        public string Fingerprint { get; private set; }
        public string InstallId { get; private set; }
        public string Nonce { get; private set; }
        public string Status { get; private set; }
        public string Plan { get; private set; }
        public string DeviceId { get; private set; }
        public string Subject { get; private set; }
        private List<string> _tools;
        private string _sig;

        /// <summary>The JSON object this record was read from; the store keeps it as it came.</summary>
        internal string Json { get; private set; }

        public bool IsActive => string.Equals(Status, "active", StringComparison.Ordinal);

        /// <summary>Null when the text is not an entitlement object (no iat, exp or status).</summary>
        public static SignedEntitlementV2 FromJson(string json)
        {
            long? iat = MiniJson.Long(json, "iat"), exp = MiniJson.Long(json, "exp");
            string status = MiniJson.String(json, "status");
            if (iat == null || exp == null || status == null) return null;
            return new SignedEntitlementV2
            {
                Iat = iat.Value, Exp = exp.Value, Status = status,
                Fingerprint = MiniJson.String(json, "fingerprint") ?? "",
                InstallId = MiniJson.String(json, "install_id") ?? "",
                Nonce = MiniJson.String(json, "nonce") ?? "",
                Plan = MiniJson.String(json, "plan") ?? "",
                DeviceId = MiniJson.String(json, "device_id") ?? "",
                Subject = MiniJson.String(json, "sub") ?? "",
                _tools = MiniJson.Strings(json, "tools"),
                _sig = MiniJson.String(json, "sig"),
                Json = json,
            };
        }

        /// <summary>The plan's tool ids; null when the record carries no tool list.</summary>
        public IReadOnlyCollection<string> ToolList() => _tools?.AsReadOnly();

        /// <summary>The 64 signature bytes; null when "sig" is missing or not a base64 Ed25519 signature.</summary>
        public byte[] SignatureBytes() => EntitlementSig.Decode(_sig);

        /// <summary>
        /// The signed message: the signed fields as compact JSON with the keys in sorted order,
        /// UTF-8; "tools" only when the record has a list. "sig" itself is not part of it.
        /// </summary>
        public byte[] CanonicalBytes()
        {
            var sb = new StringBuilder("{\"device_id\":").Append(MiniJson.Q(DeviceId))
                .Append(",\"exp\":").Append(Exp.ToString(CultureInfo.InvariantCulture))
                .Append(",\"fingerprint\":").Append(MiniJson.Q(Fingerprint))
                .Append(",\"iat\":").Append(Iat.ToString(CultureInfo.InvariantCulture))
                .Append(",\"install_id\":").Append(MiniJson.Q(InstallId))
                .Append(",\"nonce\":").Append(MiniJson.Q(Nonce))
                .Append(",\"plan\":").Append(MiniJson.Q(Plan))
                .Append(",\"status\":").Append(MiniJson.Q(Status))
                .Append(",\"sub\":").Append(MiniJson.Q(Subject));
            if (_tools != null)
            {
                sb.Append(",\"tools\":[");
                for (int i = 0; i < _tools.Count; i++) sb.Append(i == 0 ? "" : ",").Append(MiniJson.Q(_tools[i]));
                sb.Append(']');
            }
            return Encoding.UTF8.GetBytes(sb.Append('}').ToString());
        }
    }
}
