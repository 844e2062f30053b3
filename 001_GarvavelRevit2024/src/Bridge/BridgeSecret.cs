using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Garvavel.Revit2024.Bridge
{
    /// <summary>The bridge's shared HMAC secret, stored in the bridge directory.</summary>
    /// <remarks>The file is readable by the current user only; holding it is what lets a caller
    /// sign a gated request.</remarks>
    internal static class BridgeSecret
    {
        public const string FileName = "bridge.secret";

        /// <summary>Bytes of entropy. Hex on the wire, so 32 bytes = 64 characters each way.</summary>
        public const int Bytes = 32;

        /// <summary>Where the secret lives — beside the discovery file.</summary>
        public static string PathIn(string bridgeDir)
        {
            return Path.Combine(bridgeDir, FileName);
        }

        /// <summary>
        /// Generate a fresh secret, write it owner-only, and return it.
        /// </summary>
        public static byte[] CreateAndStore(string bridgeDir)
        {
            // Fresh random bytes on every call, so each session writes a new secret and any MAC
            // made under the previous one stops verifying.
            var secret = new byte[Bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(secret);

            Directory.CreateDirectory(bridgeDir);
            string path = PathIn(bridgeDir);

            // CreateNew below throws when the file exists, so a previous session's file is removed
            // first; its old ACL is never reused.
            if (File.Exists(path)) File.Delete(path);

            // Create the file empty and lock it down before any bytes land in it, so the
            // secret is never written into a file with an inherited ACL.
            using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
            // Protected with inheritance cut and only the current user's SID allowed, set while
            // the file is still empty.
            RestrictToCurrentUser(path);

            // Truncate reopens the already-locked file, keeping the ACL just set; a create mode
            // could replace it.
            using (var stream = new FileStream(path, FileMode.Truncate, FileAccess.Write, FileShare.None))
            {
                // Stored as lowercase ASCII hex, 64 characters for 32 bytes, the shape Read
                // expects back.
                byte[] hex = Encoding.ASCII.GetBytes(Hex(secret));
                stream.Write(hex, 0, hex.Length);
            }

            return secret;
        }

        /// <summary>Read the secret, or null if it is missing or not the expected shape.</summary>
        public static byte[] Read(string bridgeDir)
        {
            try
            {
                // Trim drops a trailing newline an editor may add; any other length or a non-hex
                // pair makes FromHex return null.
                string text = File.ReadAllText(PathIn(bridgeDir), Encoding.ASCII).Trim();
                return FromHex(text, Bytes);
            }
            catch (Exception) { return null; }
        }

        /// <summary>Remove the secret file. Best-effort.</summary>
        public static void Delete(string bridgeDir)
        {
            try
            {
                string path = PathIn(bridgeDir);
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception) { /* already gone, or cannot be removed */ }
        }

        /// <summary>ACL the file so only the logged-on user can read it.</summary>
        internal static void RestrictToCurrentUser(string path)
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                var sid = identity.User ?? throw new InvalidOperationException("no user sid");
                var acl = new FileSecurity();
                // True cuts inheritance, and false drops the inherited rules rather than copying
                // them, so only the rule added below remains.
                acl.SetAccessRuleProtection(true, false);
                acl.SetOwner(sid);
                acl.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));
                new FileInfo(path).SetAccessControl(acl);
            }
        }

        /// <summary>Every principal the file's ACL allows.</summary>
        internal static List<string> AllowedSids(string path)
        {
            var info = new FileInfo(path);
            FileSecurity acl = info.GetAccessControl();
            var sids = new List<string>();
            foreach (FileSystemAccessRule rule in
                acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                // Deny rules are skipped, so this lists who may get in, not every principal named
                // in the ACL.
                if (rule.AccessControlType == AccessControlType.Allow) sids.Add(rule.IdentityReference.Value);
            }
            return sids;
        }

        internal static bool InheritanceCut(string path)
        {
            // True once SetAccessRuleProtection(true, …) has been applied, meaning no parent rule
            // reaches the file.
            return new FileInfo(path).GetAccessControl().AreAccessRulesProtected;
        }

        internal static string Hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            // Two lowercase digits per byte, for example 0x0A becomes "0a", so the string is
            // always twice the byte count.
            foreach (byte b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        internal static byte[] FromHex(string hex, int expectedBytes)
        {
            // Length is checked first, so a 63- or 65-character string is refused without parsing
            // anything.
            if (hex == null || hex.Length != expectedBytes * 2) return null;
            var bytes = new byte[expectedBytes];
            for (int i = 0; i < expectedBytes; i++)
            {
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.HexNumber,
                                   CultureInfo.InvariantCulture, out bytes[i]))
                    return null;
            }
            return bytes;
        }
    }
}
