/*
 * Copies solrivel-mcp.exe from a machine directory into a per-user bin folder when the user copy
 * is missing, or differs and is older. The new copy goes to a uniquely named temporary file first
 * and is then moved into place, and leftover old and temporary files are cleared before each copy.
 * An exception anywhere ends in Outcome.Failed instead of propagating.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Garvavel.Core.Mcp {
    /// <summary>
    /// Keeps a per-user copy of the machine-wide MCP executable up to date.
    /// </summary>
    public static class SolrivelMcpProvisioner
    {
        public const string ExeName = "solrivel-mcp.exe";

        /// <summary>
        /// When set and non-empty, it replaces the AppData-based location.
        /// </summary>
        public static string UserDirOverride;
        public static string UserDir =>
            string.IsNullOrEmpty(UserDirOverride)
                ? System.IO.Path.Combine(Garvavel.Core.State.UserDataRoot.AppData(), "Garvavel", "bin")
                : UserDirOverride;

        public enum Outcome { NoMachineCopy, UpToDate, KeptNewerUserCopy, Copied, Failed }

        public static Outcome EnsureUserCopy(string machineDir)
        {
            try
            {
                if (string.IsNullOrEmpty(machineDir)) return Outcome.NoMachineCopy;
                string src = System.IO.Path.Combine(machineDir, ExeName);
                if (!System.IO.File.Exists(src)) return Outcome.NoMachineCopy;

                string dst = System.IO.Path.Combine(UserDir, ExeName);
                // An existing user copy is kept when its bytes match, or when it differs but its
                // write time is not older than the machine copy's.
                if (System.IO.File.Exists(dst))
                {
                    if (SameBytes(src, dst)) return Outcome.UpToDate;
                    if (System.IO.File.GetLastWriteTimeUtc(dst) >= System.IO.File.GetLastWriteTimeUtc(src))
                        return Outcome.KeptNewerUserCopy;
                }

                System.IO.Directory.CreateDirectory(UserDir);
                RetireOld(dst);
                // Eight hex characters from a new GUID keep concurrent runs from sharing one
                // temporary file name.
                string tmp = dst + ".new-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                System.IO.File.Copy(src, tmp, overwrite: true);
                try
                {
                    if (System.IO.File.Exists(dst))
                    {
                        // If the current copy cannot be deleted, it is renamed aside with a tick
                        // suffix so the new copy can still take its name; RetireOld removes that
                        // file on a later copy.
                        try { System.IO.File.Delete(dst); }
                        catch (Exception)
                        {
                            System.IO.File.Move(dst, dst + ".old" + DateTime.UtcNow.Ticks
                                .ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }
                    System.IO.File.Move(tmp, dst);
                }
                finally
                {
                    // Removes the temporary file only if the move did not happen.
                    try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch (Exception) { }
                }
                return Outcome.Copied;
            }
            catch (Exception) { return Outcome.Failed; }
        }

        static void RetireOld(string userCopyPath)
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(userCopyPath);
                foreach (string f in System.IO.Directory.GetFiles(dir, ExeName + ".old*"))
                    try { System.IO.File.Delete(f); } catch (Exception) { }
                // Leftover temp copies from interrupted runs.
                foreach (string f in System.IO.Directory.GetFiles(dir, ExeName + ".new-*"))
                    try { System.IO.File.Delete(f); } catch (Exception) { }
            }
            catch (Exception) { }
        }

        static bool SameBytes(string a, string b)
        {
            // Lengths are compared before hashing; the streams allow shared read, write and delete
            // so that other open handles do not block the comparison.
            if (new System.IO.FileInfo(a).Length != new System.IO.FileInfo(b).Length) return false;
            using (var sha = SHA256.Create())
            {
                byte[] ha, hb;
                using (var sa = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    ha = sha.ComputeHash(sa);
                using (var sb = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    hb = sha.ComputeHash(sb);
                if (ha.Length != hb.Length) return false;
                for (int i = 0; i < ha.Length; i++) if (ha[i] != hb[i]) return false;
                return true;
            }
        }
    }
}
