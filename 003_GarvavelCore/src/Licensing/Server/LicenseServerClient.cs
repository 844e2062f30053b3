namespace Garvavel.Core.Licensing.Server
{
    /// <summary>
    /// The licence-key calls to the licence server. Each request carries a fresh nonce that the
    /// signed answer must repeat; the answer to a 200 is the signed entitlement object itself,
    /// any refusal is a non-200 status with {"error":"…"}. The caller verifies what comes back.
    /// </summary>
    public sealed class LicenseServerClient
    {
        private readonly ILeaseTransport _transport;

        /// <summary>Over HTTP to the configured server, or over the given transport.</summary>
        public LicenseServerClient(ILeaseTransport transport = null) { _transport = transport ?? new HttpLeaseTransport(); }

        /// <summary>POST /license/activate. A 5xx counts as unreachable: the server said nothing about the key.</summary>
        public ActivationResponse Activate(string keyHash, string installId, string fingerprint,
            string office, string architectName, string architectEmail, string legacyProof)
        {
            string nonce = MiniJson.NewNonce();
            var r = _transport.Post("/license/activate", "{\"key_hash\":" + MiniJson.Q(keyHash)
                + ",\"install_id\":" + MiniJson.Q(installId)
                + ",\"fingerprint\":" + MiniJson.Q(fingerprint)
                + ",\"office\":" + MiniJson.Q(office)
                + ",\"architect_name\":" + MiniJson.Q(architectName)
                + ",\"architect_email\":" + MiniJson.Q(architectEmail)
                + Legacy(legacyProof)
                + ",\"nonce\":" + MiniJson.Q(nonce) + "}");
            return new ActivationResponse
            {
                Reachable = r.Reachable && r.Status < 500,
                SentNonce = nonce,
                Entitlement = r.Reachable && r.Status == 200 ? SignedEntitlement.FromJson(r.Body) : null,
                ErrorKind = r.Reachable && r.Status != 200 ? MiniJson.String(r.Body, "error") : null,
            };
        }

        /// <summary>POST /license/validate: a fresh signed record for a key already activated here.</summary>
        public ValidationResponse Validate(string keyHash, string installId, string fingerprint, string legacyProof)
        {
            string nonce = MiniJson.NewNonce();
            var r = _transport.Post("/license/validate", "{\"key_hash\":" + MiniJson.Q(keyHash)
                + ",\"install_id\":" + MiniJson.Q(installId)
                + ",\"fingerprint\":" + MiniJson.Q(fingerprint)
                + Legacy(legacyProof)
                + ",\"nonce\":" + MiniJson.Q(nonce) + "}");
            return new ValidationResponse
            {
                Reachable = r.Reachable,
                SentNonce = nonce,
                HttpStatus = r.Status,
                Entitlement = r.Reachable && r.Status == 200 ? SignedEntitlement.FromJson(r.Body) : null,
                Reason = r.Reachable && r.Status != 200 ? MiniJson.String(r.Body, "error") : null,
            };
        }

        /// <summary>POST /offline/validate: the live state of an offline code's device, as a V2 body.</summary>
        public OfflineValidationResponse ValidateOffline(string deviceId, string installId, string fingerprint)
        {
            string nonce = MiniJson.NewNonce();
            var r = _transport.Post("/offline/validate", "{\"device_id\":" + MiniJson.Q(deviceId)
                + ",\"install_id\":" + MiniJson.Q(installId)
                + ",\"fingerprint\":" + MiniJson.Q(fingerprint)
                + ",\"nonce\":" + MiniJson.Q(nonce) + "}");
            return new OfflineValidationResponse { Reachable = r.Reachable, SentNonce = nonce, Body = r.Body ?? "" };
        }

        // The legacy fingerprint goes along only when there is one.
        private static string Legacy(string legacyProof) =>
            string.IsNullOrEmpty(legacyProof) ? "" : ",\"legacy_fingerprint\":" + MiniJson.Q(legacyProof);
    }

    public sealed class ActivationResponse
    {
        public bool Reachable { get; set; }
        public SignedEntitlement Entitlement { get; set; }
        /// <summary>The server's error token when it refused, e.g. invalid_key.</summary>
        public string ErrorKind { get; set; }
        public string SentNonce { get; set; }
    }

    public sealed class ValidationResponse
    {
        public bool Reachable { get; set; }
        public SignedEntitlement Entitlement { get; set; }
        public string SentNonce { get; set; }
        public int HttpStatus { get; set; }
        /// <summary>The server's error token when it refused, e.g. displaced or released.</summary>
        public string Reason { get; set; }
    }

    public sealed class OfflineValidationResponse
    {
        public bool Reachable { get; set; }
        public string Body { get; set; }
        public string SentNonce { get; set; }
    }
}
