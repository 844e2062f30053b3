/*
 * Builds the stable identifier for a model's snapshot: a cloud model keys on its model GUID, a
 * workshared model on its central path, and any other saved model on its own path. Each path key
 * is a prefix, a readable file-name stem and a short hash of the normalised path. SnapshotPaths
 * uses the key as the file name, and SnapshotWriter stores it in the document.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Garvavel.Core.Snapshot
{
    /// <summary>
    /// The file key. The file name is for humans; the key is what identifies the model, because
    /// two projects can each have a "Central Model.rvt".
    /// </summary>
    public static class SnapshotKey
    {
        public const string FileSuffix = ".solrivel.json";
        private const int MaxNameChars = 60;

        public static string For(SnapshotIdentity identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException("identity");
            }
            Guid cloud;
            // A cloud kind with a missing, unparsable or all-zero GUID falls through to the path
            // rules instead of failing.
            if (identity.Kind == "cloud"
                && Guid.TryParse(identity.CloudModelGuid, out cloud)
                && cloud != Guid.Empty)
            {
                return "cloud-" + cloud.ToString("D");
            }
            if (identity.Workshared && !string.IsNullOrWhiteSpace(identity.CentralPath))
            {
                return ForPath("central", identity.CentralPath);
            }
            if (!string.IsNullOrWhiteSpace(identity.Path))
            {
                return ForPath("file", identity.Path);
            }
            // Nothing identifies the model; SnapshotPaths.Resolve turns this empty key into a
            // "no_key" skip.
            return "";
        }

        public static string For(string cloudModelGuid, bool workshared, string centralPath,
            string filePath)
        {
            return For(new SnapshotIdentity
            {
                Kind = string.IsNullOrWhiteSpace(cloudModelGuid) ? "file" : "cloud",
                CloudModelGuid = cloudModelGuid, Workshared = workshared,
                CentralPath = centralPath, Path = filePath
            });
        }

        public static string ForPath(string prefix, string path)
        {
            // The hash is taken over the normalised path, so "C:/Proj/Central Model.rvt" and
            // "c:\proj\central model.rvt\" give the same key: "file-central_model-" followed by
            // ten hex digits.
            string normalized = Normalize(path);
            string name = SafeName(StemOf(normalized));
            return prefix + "-" + name + "-" + Hash(normalized);
        }

        public static string Normalize(string path)
        {
            // Null becomes empty, and case is folded so a key does not depend on how the path was
            // typed.
            return (path ?? "").Trim().Replace('/', '\\').TrimEnd('\\').ToLowerInvariant();
        }

        public static string SafeName(string s)
        {
            var sb = new StringBuilder();
            char[] bad = Path.GetInvalidFileNameChars();
            s = s ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // The limit is checked before appending, so at most MaxNameChars characters are
                // kept before the trim.
                if (sb.Length >= MaxNameChars)
                {
                    break;
                }
                if (c < 32 || Array.IndexOf(bad, c) >= 0 || c == ' ' || c == '.')
                {
                    sb.Append('_');
                }
                else
                {
                    sb.Append(c);
                }
            }
            string name = sb.ToString().Trim('_');
            // A name made only of replaced characters trims to empty and falls back to "model".
            return name.Length == 0 ? "model" : name;
        }

        private static string StemOf(string normalizedPath)
        {
            int sep = normalizedPath.LastIndexOf('\\');
            string file = sep >= 0 ? normalizedPath.Substring(sep + 1) : normalizedPath;
            int dot = file.LastIndexOf('.');
            // dot <= 0 leaves a name whose only dot is its first character, such as ".rvt", whole.
            return dot <= 0 ? file : file.Substring(0, dot);
        }

        private static string Hash(string s)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] h = sha1.ComputeHash(Encoding.UTF8.GetBytes(s));
                var sb = new StringBuilder();
                // Only the first five bytes of the SHA-1 digest are used, giving ten lowercase hex
                // characters.
                for (int i = 0; i < 5; i++)
                {
                    sb.Append(h[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
