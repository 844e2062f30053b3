using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Garvavel.Core.Licensing.Server
{
    /// <summary>Ed25519 signature check (BouncyCastle) against the server's public keys.</summary>
    public static class Ed25519Verifier
    {
        /// <summary>
        /// True when any of the 32-byte public keys verifies the signature over the message. More
        /// than one key lets the server rotate its key. No keys, or a malformed key, verify nothing.
        /// </summary>
        public static bool VerifyWithAny(byte[][] keys, byte[] msg, byte[] sig)
        {
            if (keys == null || msg == null || sig == null || sig.Length != 64) return false;
            foreach (byte[] key in keys)
            {
                if (key == null || key.Length != 32) continue;
                try
                {
                    var signer = new Ed25519Signer();
                    signer.Init(false, new Ed25519PublicKeyParameters(key, 0));
                    signer.BlockUpdate(msg, 0, msg.Length);
                    if (signer.VerifySignature(sig)) return true;
                }
                catch { /* a key that is not a curve point verifies nothing */ }
            }
            return false;
        }
    }
}
