using System;

namespace Garvavel.Core.Licensing.Server
{
    /// <summary>
    /// Test seams of the licence-server paths. Each one left null means the real thing: the
    /// machine's fingerprints and install id, a fresh random nonce, the system clock, the
    /// configured public keys, the HTTP transport and client.
    /// </summary>
    public static class AccountRefreshHooks
    {
        public static Func<string> Fingerprint;
        public static Func<string> LegacyFingerprint;
        public static Func<string> InstallId;
        public static Func<string> Nonce;
        public static Func<long> Now;
        public static byte[][] PublicKeys;
        public static Func<ILeaseTransport> Transport;
        public static Func<LicenseServerClient> KeyClient;
    }
}
