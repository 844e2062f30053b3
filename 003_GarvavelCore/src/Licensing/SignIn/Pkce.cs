/*
 * Builds a PKCE state, verifier and challenge: New draws fresh random bytes and base64url-encodes
 * them without padding, and the challenge is the base64url SHA-256 of the verifier's ASCII bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Garvavel.Core.Licensing.SignIn
{
    public sealed class Pkce
    {
        public string State { get; set; } = "";
        public string Verifier { get; set; } = "";
        public string Challenge { get; set; } = "";

        public static Pkce New()
        {
            // 48 random bytes encode to exactly 64 characters; the 32 state bytes encode to 44
            // with one '=' that is trimmed, leaving 43.
            var verifier = B64Url(Random(48));
            return new Pkce { State = B64Url(Random(32)), Verifier = verifier, Challenge = ChallengeOf(verifier) };
        }

        public static string ChallengeOf(string verifier)
        {
            using (var s = SHA256.Create()) return B64Url(s.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }

        private static byte[] Random(int n) { var b = new byte[n]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }
        private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
