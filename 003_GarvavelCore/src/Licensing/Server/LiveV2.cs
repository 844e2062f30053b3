namespace Garvavel.Core.Licensing.Server
{
    /// <summary>
    /// The verdict on a V2 entitlement fresh from the server: Accepted with the record, or a
    /// reason token (malformed, sig_invalid, nonce_mismatch, stale, binding_mismatch, subject_changed).
    /// </summary>
    public sealed class LiveV2
    {
        public bool Accepted { get; set; }
        public string Reason { get; set; }
        public SignedEntitlementV2 Entitlement { get; set; }
    }
}
