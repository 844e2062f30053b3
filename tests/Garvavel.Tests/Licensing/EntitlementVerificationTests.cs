/*
 * Checks that an entitlement signed by a key other than the ones passed in is refused. Through
 * AcceptLiveV2 and CheckV2 a record signed with a different fresh Ed25519 key gives "sig_invalid",
 * and a server error body gives "malformed". A key pair the user makes, names in the settings and
 * signs a "pro" record with still leaves LicenseManager unactivated, with the trial count
 * unchanged. Signing appends a base64 "sig" field to the unsigned JSON.
 */
using System;
using System.IO;
using Garvavel.Core.Licensing;
using Garvavel.Core.Licensing.Server;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace Garvavel.Tests.Licensing
{
    [Collection("licensing")]
    public sealed class EntitlementVerificationTests
    {
        /// <summary>
        /// Now equals the record's iat, and exp is 86400 seconds later, so the record is inside its
        /// time window and only the signature decides the outcome.
        /// </summary>
        private const long Now = 1_800_000_000;

        private static (byte[] pub, Ed25519PrivateKeyParameters priv) NewKey()
        {
            var priv = new Ed25519PrivateKeyParameters(new SecureRandom());
            return (priv.GeneratePublicKey().GetEncoded(), priv);
        }

        // Signs the record's canonical bytes and adds "sig", the way the server answers.
        private static string Signed(string unsignedJson, byte[] canonical, Ed25519PrivateKeyParameters priv)
        {
            var s = new Ed25519Signer();
            s.Init(true, priv);
            s.BlockUpdate(canonical, 0, canonical.Length);
            // TrimEnd('}') removes the closing brace so the sig field lands inside the object.
            // AccountJson ends with exactly one brace after the tools array, so only that brace
            // goes.
            return unsignedJson.TrimEnd('}') + ",\"sig\":\"" + Convert.ToBase64String(s.GenerateSignature()) + "\"}";
        }

        private const string AccountJson = "{\"iat\":1800000000,\"exp\":1800086400,\"fingerprint\":\"fp\",\"install_id\":\"inst\",\"nonce\":\"n1\","
            + "\"status\":\"active\",\"plan\":\"pro\",\"device_id\":\"d1\",\"sub\":\"user-1\",\"tools\":[\"dwg_editor\"]}";

        [Fact]
        public void Account_entitlement_signed_by_a_key_the_setting_does_not_name_is_refused()
        {
            var (pub, _) = NewKey();            // the configured key; its private half is thrown away
            var (_, otherPriv) = NewKey();
            // The signature covers the record's canonical bytes, taken from the record without
            // sig, rather than its raw text.
            byte[] canonical = SignedEntitlementV2.FromJson(AccountJson).CanonicalBytes();
            string foreign = Signed(AccountJson, canonical, otherPriv);

            // n1, inst and fp match the record's nonce, install_id and fingerprint, so the key is
            // the only mismatch left.
            Assert.Equal("sig_invalid", ServerLicenseSource.AcceptLiveV2(foreign, "n1", "inst", "fp", null, Now, new[] { pub }).Reason);
            Assert.Equal("malformed", ServerLicenseSource.AcceptLiveV2("{\"error\":\"invalid_key\"}", "n1", "inst", "fp", null, Now, new[] { pub }).Reason);

            var check = ServerLicenseSource.CheckV2(SignedEntitlementV2.FromJson(foreign), new[] { pub }, "inst", fp => fp == "fp", Now);
            Assert.False(check.Activated);
            Assert.Equal("sig_invalid", check.Reason);
        }

        [Fact]
        public void A_key_written_into_the_settings_file_is_not_trusted_and_the_trial_stays_in_force()
        {
            using (var box = new LicensingSandbox())
            {
                TrialStore.PlacesOverride = new ITrialPlace[] { new TrialMemoryPlace("appdata"), new TrialMemoryPlace("hkcu"), new TrialMemoryPlace("programdata") };
                try
                {
                    // A user makes a key pair, names its public half in the setting and signs a "pro" entitlement with it.
                    var (pub, priv) = NewKey();
                    // Names the freshly generated public key in the sandbox's settings.
                    box.Configure("http://127.0.0.1:9", pub);
                    AccountRefreshHooks.Fingerprint = () => "fp";
                    AccountRefreshHooks.InstallId = () => "inst";
                    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // Moves iat to a minute ago and exp to a day ahead of the real clock, so the
                    // record is current when LicenseManager.Check runs now.
                    string json = AccountJson.Replace("1800000000", (now - 60).ToString()).Replace("1800086400", (now + 86400).ToString());
                    File.WriteAllText(EntitlementStore.PathOverride, "{\"v\":2,\"entitlement\":"
                        + Signed(json, SignedEntitlementV2.FromJson(json).CanonicalBytes(), priv) + "}");
                    TrialStore.Increment();

                    // The cache is cleared so Check reads the planted file; it is cleared again in
                    // finally so this result does not carry into other tests.
                    LicenseManager.InvalidateCache();
                    var check = LicenseManager.Check();
                    Assert.False(check.Activated);
                    Assert.Equal("sig_invalid", check.Reason);
                    Assert.Equal(1, TrialStore.Load());
                }
                finally
                {
                    LicenseManager.InvalidateCache();
                    TrialStore.PlacesOverride = null;
                }
            }
        }
    }
}
