using System;
using System.Globalization;
using System.Text;

namespace Garvavel.Core.Licensing.Server
{
    /// <summary>
    /// A licence-key entitlement (V1) as the server signs it: key hash, key index, install id,
    /// fingerprint, status, issue and expiry times (unix seconds) and the nonce of the request it
    /// answers, plus "sig", the base64 Ed25519 signature over <see cref="CanonicalBytes"/>.
    /// </summary>
    public sealed class SignedEntitlement
    {
        public long Iat { get; private set; }
        public long Exp { get; private set; }
        public string Fingerprint { get; private set; }
        public int KeyId { get; private set; }
        public string KeyHash { get; private set; }
        public string InstallId { get; private set; }
        public string Nonce { get; private set; }
        public string Status { get; private set; }
        private string _sig;

        /// <summary>The JSON object this record was read from; the store keeps it as it came.</summary>
        internal string Json { get; private set; }

        public bool IsActive => string.Equals(Status, "active", StringComparison.Ordinal);
        public bool IsRevoked => string.Equals(Status, "revoked", StringComparison.Ordinal);

        /// <summary>Null when the text is not an entitlement object (no iat, exp or status).</summary>
        internal static SignedEntitlement FromJson(string json)
        {
            long? iat = MiniJson.Long(json, "iat"), exp = MiniJson.Long(json, "exp"), keyId = MiniJson.Long(json, "key_id");
            string status = MiniJson.String(json, "status");
            if (iat == null || exp == null || status == null || keyId == null || keyId < int.MinValue || keyId > int.MaxValue) return null;
            return new SignedEntitlement
            {
                Iat = iat.Value, Exp = exp.Value, KeyId = (int)keyId.Value, Status = status,
                Fingerprint = MiniJson.String(json, "fingerprint") ?? "",
                KeyHash = MiniJson.String(json, "key_hash") ?? "",
                InstallId = MiniJson.String(json, "install_id") ?? "",
                Nonce = MiniJson.String(json, "nonce") ?? "",
                _sig = MiniJson.String(json, "sig"),
                Json = json,
            };
        }

        /// <summary>The 64 signature bytes; null when "sig" is missing or not a base64 Ed25519 signature.</summary>
        public byte[] SignatureBytes() => EntitlementSig.Decode(_sig);

        /// <summary>
        /// The signed message: the signed fields as compact JSON with the keys in sorted order,
        /// UTF-8. "sig" itself is not part of it.
        /// </summary>
        public byte[] CanonicalBytes()
        {
            return Encoding.UTF8.GetBytes("{\"exp\":" + Exp.ToString(CultureInfo.InvariantCulture)
                + ",\"fingerprint\":" + MiniJson.Q(Fingerprint)
                + ",\"iat\":" + Iat.ToString(CultureInfo.InvariantCulture)
                + ",\"install_id\":" + MiniJson.Q(InstallId)
                + ",\"key_hash\":" + MiniJson.Q(KeyHash)
                + ",\"key_id\":" + KeyId.ToString(CultureInfo.InvariantCulture)
                + ",\"nonce\":" + MiniJson.Q(Nonce)
                + ",\"status\":" + MiniJson.Q(Status) + "}");
        }
    }

    internal static class EntitlementSig
    {
        internal static byte[] Decode(string sig)
        {
            if (string.IsNullOrEmpty(sig)) return null;
            try
            {
                byte[] b = Convert.FromBase64String(sig);
                return b.Length == 64 ? b : null;
            }
            catch (FormatException) { return null; }
        }
    }
}
