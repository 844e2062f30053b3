using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Garvavel.Core.Mcp;

namespace Garvavel.Revit2024.Bridge
{
    /// <summary>
    /// Computes and verifies the HMAC-SHA256 message authentication code
    /// of a bridge request. The MAC is taken over a fixed-order, domain-separated
    /// text of the id, the raw tool, the source, the timestamp and the args JSON,
    /// keyed by the session secret. The CLI builds the same text; any character
    /// mismatch fails verification.
    /// </summary>
    internal static class BridgeMac
    {
        // The top-level request field that carries the MAC.
        public const string Field = "mac";

        // Domain-separation tag.
        // Fixed order: domain | id | rawTool | source | ts | argsJson, one per line.
        // The raw tool is signed, as sent.
        public const string Domain = "solrivel-bridge-v2";

        /// <summary>The exact text both signers sign; <c>ts</c> as a plain
        /// integer.</summary>
        public static string Canonical(string id, string tool, string source, long ts, string argsJson) =>
            Domain + "\n" + id + "\n" + tool + "\n" + source + "\n" +
            ts.ToString(CultureInfo.InvariantCulture) + "\n" + argsJson;

        /// <summary>Lowercase hex of the keyed digest.</summary>
        public static string Compute(byte[] secret, string id, string tool, string source, long ts, string argsJson)
        {
            // An empty key would still yield a digest, so it is refused outright instead of
            // signing with no secret.
            if (secret == null || secret.Length == 0)
                throw new ArgumentException("secret");
            using (var h = new HMACSHA256(secret))
                return BridgeSecret.Hex(h.ComputeHash(Encoding.UTF8.GetBytes(
                    Canonical(id, tool, source, ts, argsJson))));
        }

        /// <summary>What to expect, given a request's verbatim fields.</summary>
        public static string For(byte[] secret, BridgeRequest r) =>
            Compute(secret, r.Id, r.RawTool, r.Source, r.Ts, r.ArgsJson);

        /// <summary>
        /// True when <paramref name="mac"/> authenticates the request under
        /// <paramref name="secret"/>. Compared in constant time over equal-length hex.
        /// </summary>
        public static bool Verify(byte[] secret, BridgeRequest r, string mac)
        {
            if (secret == null || secret.Length == 0 || r == null || string.IsNullOrEmpty(mac)) return false;
            var expected = For(secret, r);
            // Trim and lowercase let a CLI that sends uppercase hex or padding still match.
            var given = mac.Trim().ToLowerInvariant();
            // The length check may exit early, but the length is the fixed 64 characters and
            // reveals nothing secret.
            if (given.Length != expected.Length) return false;
            int diff = 0;
            // Every character is folded into diff with no early exit, so timing does not show
            // where the first mismatch is.
            for (var i = 0; i < expected.Length; i++) diff |= expected[i] ^ given[i];
            return diff == 0;
        }

        // Reads the MAC field from the raw request text. Fail closed on
        // anything unexpected.
        public static string ReadFrom(string requestText)
        {
            try
            {
                // A leading byte-order mark or whitespace is stripped so that a strict parser does
                // not reject an otherwise valid file.
                var root = StrictJson.TryParseObject((requestText ?? "").TrimStart('\uFEFF', ' ', '\t', '\r', '\n'));
                if (root == null) return null;
                object value;
                // A mac that is not a JSON string reads as null, which is treated the same as no
                // MAC at all.
                return root.TryGetValue(Field, out value) ? value as string : null;
            }
            catch (Exception) { return null; }
        }
    }
}
