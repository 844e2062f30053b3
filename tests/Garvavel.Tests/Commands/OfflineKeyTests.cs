using System;
using System.Text;
using Garvavel.Core.Licensing;
using Garvavel.Revit2024.UI;
using Xunit;

namespace Garvavel.Tests.Commands
{
    /// <summary>
    /// Offline activation takes only a code the licence's public keys verify; everything else is
    /// refused, and the refusal names what was wrong with the pasted text.
    /// </summary>
    public class OfflineKeyTests
    {
        private static readonly byte[][] Keys = { Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef") };

        private static string Code(string nonce = "offline_key")
            => "{\"device_id\":\"dev-1\",\"exp\":1900000000,\"fingerprint\":\"fp-1\",\"iat\":1700000000,\"install_id\":\"inst-1\",\"nonce\":\""
               + nonce + "\",\"plan\":\"pro\",\"status\":\"active\",\"sub\":\"acct-1\",\"sig\":\"" + Convert.ToBase64String(new byte[64]) + "\"}";

        private static OfflineKeyResult Check(string pasted, byte[][] keys = null)
        {
            var r = OfflineKey.Check(pasted, keys ?? Keys, "inst-1", fp => fp == "fp-1", 1800000000, 0, out var ent);
            // Nothing that was refused is ever handed back to be stored.
            Assert.Equal(r.Ok, ent != null);
            return r;
        }

        private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        [Fact]
        public void A_code_bound_to_this_machine_is_refused_unless_its_signature_verifies()
        {
            string b64 = B64(Code());
            foreach (string pasted in new[] { Code(), b64, b64.Replace('+', '-').Replace('/', '_').TrimEnd('='), "  " + b64.Substring(0, 40) + "\r\n" + b64.Substring(40) })
            {
                var r = Check(pasted);
                Assert.False(r.Ok);
                Assert.Equal("sig_invalid", r.Reason);
            }
            Assert.Equal("sig_invalid", Check(Code(), new byte[0][]).Reason);
        }

        [Fact]
        public void Text_that_is_not_a_whole_offline_code_is_named_for_what_went_wrong()
        {
            string json = Code(), b64 = B64(json);
            Assert.Equal("malformed", Check("").Reason);
            Assert.Equal("malformed", Check("paste the code here!").Reason);
            Assert.Equal("malformed", Check(B64("plain text, not a record")).Reason);
            Assert.Equal("malformed", Check(Code("nonce-from-a-sign-in")).Reason);
            Assert.Equal("truncated", Check(json.Substring(0, json.Length - 30)).Reason);
            // Cut inside a base64 group, and cut on a group boundary in the middle of the record.
            Assert.Equal("truncated", Check(b64.Substring(0, 4 * 40 + 1)).Reason);
            Assert.Equal("truncated", Check(b64.Substring(0, 4 * 40)).Reason);
        }

        [Fact]
        public void An_expired_code_is_explained_with_its_date_and_other_refusals_as_on_the_licence_screens()
        {
            Assert.Contains("01.01.2025", OfflineKeyMessages.Body("expired", 1735689600));
            Assert.Equal(LicenseMessages.BlockedBody("key_revoked", null), OfflineKeyMessages.Body("key_revoked", 0));
        }
    }
}
