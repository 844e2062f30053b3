using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Garvavel.Core.Mcp;

namespace Garvavel.Revit2024.Bridge
{
    /// <summary>
    /// The HMAC over a bridge request, and where it is read from.
    /// </summary>
    internal static class BridgeMac
    {
        /// <summary>The top-level field the MAC travels in.</summary>
        public const string Field = "mac";

        /// <summary>Domain tag — see <see cref="Canonical"/>.</summary>
        public const string Domain = "solrivel-bridge-v2";

        /// <summary>The exact bytes that get signed.</summary>
        public static string Canonical(string id, string tool, string source, long ts,
                                       string argsJson)
        {
            // Newline-joined in fixed order, so moving a value between fields changes the signed
            // text; the invariant-culture timestamp keeps digits identical on any locale.
            return Domain + "\n" + id + "\n" + tool + "\n" + source + "\n"
                   + ts.ToString(CultureInfo.InvariantCulture) + "\n" + argsJson;
        }

        /// <summary>HMAC-SHA256 of the canonical string under <paramref name="secret"/>, as lowercase hex.</summary>
        public static string Compute(byte[] secret, string id, string tool, string source,
                                     long ts, string argsJson)
        {
            if (secret == null || secret.Length == 0) throw new ArgumentException("secret");
            // UTF-8 so both sides hash the same bytes for non-ASCII ids or arguments.
            byte[] bytes = Encoding.UTF8.GetBytes(Canonical(id, tool, source, ts, argsJson));
            using (var mac = new HMACSHA256(secret)) return BridgeSecret.Hex(mac.ComputeHash(bytes));
        }

        public static string For(byte[] secret, BridgeRequest r)
        {
            return Compute(secret, r.Id, r.RawTool, r.Source, r.Ts, r.ArgsJson);
        }

        /// <summary>True only with a secret to check against, a MAC of the right length, and exact equality.</summary>
        public static bool Verify(byte[] secret, BridgeRequest r, string mac)
        {
            if (secret == null || secret.Length == 0 || r == null || string.IsNullOrEmpty(mac)) return false;

            string want = For(secret, r);
            // Accepts uppercase or padded hex, since Compute always produces lowercase.
            string given = mac.Trim().ToLowerInvariant();
            if (given.Length != want.Length) return false;

            // Length is not secret (it is always 64), so only the bytes are compared in constant time.
            int diff = 0;
            // ORs every character difference without stopping early, so the time taken does not
            // show where the first mismatch is.
            for (int i = 0; i < want.Length; i++) diff |= want[i] ^ given[i];
            return diff == 0;
        }

        /// <summary>
        /// The MAC value on a raw request line, or null.
        /// </summary>
        /// <remarks>
        /// Read straight off the wire object rather than through <see cref="BridgeRequest"/>.
        /// A value that is not a string reads as null.
        /// </remarks>
        public static string ReadFrom(string requestText)
        {
            try
            {
                // A BOM or leading whitespace would otherwise make the strict parser reject the
                // line.
                var obj = StrictJson.TryParseObject((requestText ?? "").TrimStart('\uFEFF', ' ', '\t', '\r', '\n'));
                if (obj == null) return null;
                // A numeric or object mac reads as null, and the gate treats that the same as an
                // unsigned request.
                return obj.TryGetValue(Field, out object raw) ? raw as string : null;
            }
            catch (Exception) { return null; }
        }
    }
}
