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
    /// <summary>
    /// The session secret.
    ///
    /// <para>A client holding only the token could forge approvals for destructive
    /// actions. The secret is the missing unguessable half: it lives in the bridge
    /// directory next to the token, and the CLI signs every envelope with it.</para>
    /// </summary>
    internal static class BridgeSecret
    {
        /// <summary>
        /// The file name is fixed, so the CLI finds the secret by looking in the bridge directory
        /// alone.
        /// </summary>
        public const string FileName = "bridge.secret";

        /// <summary>
        /// 32 random bytes, stored as 64 lowercase hex characters.
        /// </summary>
        public const int Bytes = 32;

        /// <summary>
        /// The secret's path is a pure function of the directory.
        /// </summary>
        public static string PathIn(string bridgeDir) =>
            Path.Combine(bridgeDir, FileName);

        /// <summary>
        /// Create a fresh secret and RETURN it. The caller keeps it live;
        /// Revit never parses it back out of the file it just wrote.
        /// </summary>
        public static byte[] CreateAndStore(string bridgeDir)
        {
            var bytes = new byte[Bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);

            Directory.CreateDirectory(bridgeDir);
            var path = PathIn(bridgeDir);
            // Removing any old file first lets CreateNew below succeed, and the new file starts
            // with no ACL carried over.
            if (File.Exists(path)) File.Delete(path);

            // Open exclusively and lock BEFORE any secret byte is written, so a
            // concurrent reader can never observe this user's secret under the
            // machine's default inheritable ACL.
            using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
            }
            // The file is still empty here, so the owner-only ACL is in place before the secret
            // reaches disk.
            RestrictToCurrentUser(path);

            // Truncate needs the file to exist already, so this open never recreates it under an
            // inherited ACL.
            using (var fs = new FileStream(path, FileMode.Truncate, FileAccess.Write, FileShare.None))
            {
                var data = Encoding.ASCII.GetBytes(Hex(bytes));
                fs.Write(data, 0, data.Length);
            }
            // The raw bytes are returned, not the hex, so callers key the MAC with exactly what
            // was generated.
            return bytes;
        }

        /// <summary>Null when the file is missing, protected, or malformed.</summary>
        public static byte[] Read(string bridgeDir)
        {
            try
            {
                // Trim drops a trailing newline an editor may add, and FromHex turns any length
                // other than 64 hex characters into null.
                return FromHex(File.ReadAllText(PathIn(bridgeDir), Encoding.ASCII).Trim(), Bytes);
            }
            catch (Exception) { return null; }
        }

        public static void Delete(string bridgeDir)
        {
            try
            {
                var path = PathIn(bridgeDir);
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception) { }
        }

        /// <summary>A fresh ACL holding ONE allow ACE: the current user, who is
        /// also made the owner. Inherited ACEs are dropped via a protected DACL.</summary>
        internal static void RestrictToCurrentUser(string path)
        {
            SecurityIdentifier me;
            using (var id = WindowsIdentity.GetCurrent()) me = id.User;
            // A null SID would give an ACL with no usable owner, so the method throws before
            // touching the file.
            if (me == null) throw new InvalidOperationException("no user sid");
            var acl = new FileSecurity();
            // Protecting the DACL stops the parent directory's ACEs from flowing back onto the
            // file.
            acl.SetAccessRuleProtection(true, preserveInheritance: false);
            acl.SetOwner(me);
            acl.AddAccessRule(new FileSystemAccessRule(
                me, FileSystemRights.FullControl, AccessControlType.Allow));
            new FileInfo(path).SetAccessControl(acl);
        }

        /// <summary>The SIDs with an Allow ACE on the file, read back from
        /// disk.</summary>
        internal static List<string> AllowedSids(string path)
        {
            var sids = new List<string>();
            var acl = new FileInfo(path).GetAccessControl();
            // Inherited rules are included, so a leftover inherited Allow still shows up in the
            // returned list.
            foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (rule.AccessControlType == AccessControlType.Allow)
                    sids.Add(rule.IdentityReference.Value);
            return sids;
        }

        /// <summary>True when the file's DACL no longer inherits — the anti-
        /// inheritance step of <see cref="RestrictToCurrentUser"/> succeeded.</summary>
        internal static bool InheritanceCut(string path) =>
            new FileInfo(path).GetAccessControl().AreAccessRulesProtected;

        internal static string Hex(byte[] bytes)
        {
            // Two characters per byte, so 32 bytes give a 64-character string.
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        internal static byte[] FromHex(string hex, int expectedBytes)
        {
            // The length is checked before parsing, so odd or short input is rejected, not partly
            // decoded.
            if (hex == null || hex.Length != expectedBytes * 2) return null;
            var output = new byte[expectedBytes];
            for (var i = 0; i < expectedBytes; i++)
                if (!byte.TryParse(hex.Substring(i * 2, 2),
                        NumberStyles.HexNumber, CultureInfo.InvariantCulture, out output[i]))
                    return null;
            return output;
        }
    }
}
