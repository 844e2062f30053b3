namespace Garvavel.Core.Licensing.Server
{
    /// <summary>What the entitlement store holds: a V1 key record or a V2 account record, never both.</summary>
    public sealed class StoredEntitlement
    {
        public StoredEntitlement(SignedEntitlement v1) { V1 = v1; }
        public StoredEntitlement(SignedEntitlementV2 v2) { V2 = v2; }

        public SignedEntitlement V1 { get; }
        public SignedEntitlementV2 V2 { get; }
        public bool IsV2 => V2 != null;

        public bool IsActive => IsV2 ? V2.IsActive : V1.IsActive;
        public long Exp => IsV2 ? V2.Exp : V1.Exp;
        public string Fingerprint => IsV2 ? V2.Fingerprint : V1.Fingerprint;
    }
}
