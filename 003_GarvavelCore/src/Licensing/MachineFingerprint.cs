using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Licensing
{
    /// <summary>
    /// Stable per user-on-machine fingerprint (sha256 of MachineGuid|user@domain),
    /// independent of IP/OS session.
    ///
    /// Match accepts the canonical hash and, until LegacyAcceptedUntilUtc, also the
    /// legacy hash seeded with "no-machine-guid". Match reports WHICH hash matched.
    /// </summary>
    public static class MachineFingerprint
    {
        /// <summary>
        /// Seeds both the canonical value when no GUID can be read and the legacy value. On a
        /// machine with no readable GUID, Compute and ComputeLegacy therefore return the same hash.
        /// </summary>
        public const string LegacyMachineGuidToken = "no-machine-guid";

        // Remembers WHICH method read the GUID, without ever storing the GUID itself.
        private static string _guidSource;

        /// <summary>
        /// The CANONICAL value of this build:
        /// the read result if there is one, otherwise the fixed null-token.
        /// </summary>
        public static string Compute()
        {
            // Reading the GUID fresh on each call means a GUID that becomes readable later changes
            // the canonical value. Stored records made before that can then match only as Legacy,
            // and only inside the window.
            return Sha256Hex(Seed(ReadMachineGuid() ?? LegacyMachineGuidToken));
        }

        /// <summary>
        /// The legacy value — always seeds with the null-token, ignoring any
        /// MachineGuid that may be present.
        /// </summary>
        public static string ComputeLegacy()
        {
            // Deliberately does NOT read the GUID.
            return Sha256Hex(Seed(LegacyMachineGuidToken));
        }

        private static string Seed(string machineGuid)
        {
            // The user name and domain are part of the seed, so two users on one machine get
            // different fingerprints. If either one can't be read, "?" takes its place rather than
            // throwing.
            return machineGuid + "|" + SafeUserName() + "@" + SafeUserDomain();
        }

        /// <summary>
        /// Anything other than an exact match of a freshly recomputed value is
        /// rejected. Nothing is accepted on the strength of the record alone.
        /// </summary>
        public static FingerprintMatch Match(string stored)
        {
            // The clock is read here so the pure overload can be tested with a fixed time.
            return Match(stored, Compute(), ComputeLegacy(), DateTime.UtcNow);
        }

        /// <summary>Pure overload for tests. <paramref name="canonical"/> and
        /// <paramref name="legacy"/> are the two machine-computed values.</summary>
        public static FingerprintMatch Match(string stored,
            string canonical, string legacy, DateTime nowUtc)
        {
            // Null or empty is never accepted, even if a computed value were somehow empty.
            if (string.IsNullOrEmpty(stored)) return FingerprintMatch.None;

            // The canonical check comes first, so a value equal to both hashes reports Canonical.
            if (string.Equals(stored, canonical, StringComparison.Ordinal))
                return FingerprintMatch.Canonical;

            // The window ends exclusively: at exactly LegacyAcceptedUntilUtc the legacy hash is
            // already refused.
            if (nowUtc < LegacyAcceptedUntilUtc &&
                string.Equals(stored, legacy, StringComparison.Ordinal))
                return FingerprintMatch.Legacy;

            return FingerprintMatch.None;
        }

        /// <summary>
        /// A short PREFIX (12 characters) of the fingerprint, for display.
        /// </summary>
        public static string ShortLabel(string fingerprint)
        {
            // Shorter input is returned unchanged, and null becomes "", so callers always get a
            // non-null string.
            if (!string.IsNullOrEmpty(fingerprint) && fingerprint.Length >= 12)
                return fingerprint.Substring(0, 12);
            return fingerprint ?? "";
        }

        /// <summary>
        /// Reports only whether ANY method reads the GUID.
        /// </summary>
        public static bool CanReadMachineGuid() { return ReadMachineGuid() != null; }

        /// <summary>
        /// How the GUID was obtained on this machine — "direct", "mscorlib(...)", or
        /// "MISSING(...)"; "unknown" if nothing was recorded.
        /// </summary>
        public static string GuidSource { get { ReadMachineGuid(); return _guidSource ?? "unknown"; } }

        /// <summary>
        /// This runs on every call with no caching, and each call overwrites _guidSource.
        /// GuidSource therefore reflects the latest read, and every failed read logs again.
        /// </summary>
        private static string ReadMachineGuid()
        {
            string direct = null, dErr = null, mErr = null;
            // Only the exception type name is kept, for the source label. The exception itself is
            // discarded.
            try { direct = ReadMachineGuidDirect(); } catch (Exception ex) { dErr = ex.GetType().Name; }
            if (direct != null) { _guidSource = "direct"; return direct; }

            string m = null;
            try { m = ReadMachineGuidViaMscorlib(); } catch (Exception ex) { mErr = ex.GetType().Name; }
            // The label records why the direct read failed. "null" means it returned no value
            // rather than throwing.
            if (m != null) { _guidSource = "mscorlib(direct:" + (dErr ?? "null") + ")"; return m; }

            _guidSource = "MISSING(direct:" + (dErr ?? "null") + " mscorlib:" + (mErr ?? "null") + ")";
            // This logs only when both methods yield nothing. It then returns null, and callers
            // fall back to the null-token.
            LicDiag.Err("licence_check", "fingerprint",
                Garvavel.Core.Diagnostics.DiagReason.fp_guid_missing, null);
            return null;
        }

        /// <summary>
        /// NoInlining keeps a failure to load Microsoft.Win32.Registry confined to this call, where
        /// ReadMachineGuid's catch can see it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string ReadMachineGuidDirect()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                return key?.GetValue("MachineGuid") as string;
        }

        /// <summary>
        /// Reads the GUID through the mscorlib copy of Microsoft.Win32.Registry, via
        /// REFLECTION. An absent mscorlib type or method yields null.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string ReadMachineGuidViaMscorlib()
        {
            const string mscorlib =
                ", mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";

            // The false argument means a missing type yields null rather than throwing.
            var registryType = Type.GetType(
                "Microsoft.Win32.Registry" + mscorlib, false);
            if (registryType == null) return null;

            // HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography, MachineGuid
            var getValue = registryType.GetMethod("GetValue",
                new Type[] { typeof(string), typeof(string), typeof(object) });
            if (getValue == null) return null;

            const string fullKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography";
            // A non-string value or a missing value both come back as null through "as string".
            return getValue.Invoke(null, new object[] { fullKey, "MachineGuid", null }) as string;
        }

        private static string SafeUserName()
        {
            try { return Environment.UserName ?? "?"; } catch { return "?"; }
        }

        private static string SafeUserDomain()
        {
            try { return Environment.UserDomainName ?? "?"; } catch { return "?"; }
        }

        internal static string Sha256Hex(string s)
        {
            using (var sha = SHA256.Create())
            {
                // UTF-8 fixes the byte form of non-ASCII user or domain names, so the hash is
                // stable across code pages.
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                var sb = new StringBuilder(bytes.Length * 2);
                // Lowercase hex gives 64 characters. Because Match compares ordinally, stored
                // values must use the same case.
                foreach (byte b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Legacy-hash window: 2027-09-30 UTC.</summary>
        public static readonly DateTime LegacyAcceptedUntilUtc =
            new DateTime(2027, 9, 30, 0, 0, 0, DateTimeKind.Utc);
    }
}
