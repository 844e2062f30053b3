/*
 * Classifies the active document as local, cloud, unsaved or absent, using its path, cloud flag
 * and title, and gives the pane a folder for it. Local models report their real directory. Cloud
 * and unsaved models get a pseudo-folder built from a sanitised title and a fixed prefix, which
 * IsNotLocalFolder recognises. Instances never change; WithIdentity returns a copy that carries
 * the model identity.
 */
using System;
using System.Text;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>Where the active model lives: local folder, cloud, unsaved or no document.</summary>
    internal sealed class SolrivelModelLocation
    {
        public const string NotLocalPrefix = "solrivel-not-local:";

        public static readonly SolrivelModelLocation NoDocument = new SolrivelModelLocation(SolrivelModelKind.None, null, "");

        public SolrivelModelKind Kind { get; }
        public string Folder { get; }
        public string Title { get; }
        public RevitModelIdentity Identity { get; private set; }

        private SolrivelModelLocation(SolrivelModelKind kind, string folder, string title)
        {
            Kind = kind;
            Folder = folder;
            Title = title ?? "";
        }

        public SolrivelModelLocation WithIdentity(RevitModelIdentity identity)
        {
            // For NoDocument or a null identity this returns the same instance, so the shared
            // NoDocument never gains an identity.
            if (identity == null || Kind == SolrivelModelKind.None) return this;
            return new SolrivelModelLocation(Kind, Folder, Title) { Identity = identity };
        }

        public static SolrivelModelLocation Local(string folder) =>
            new SolrivelModelLocation(SolrivelModelKind.Local, folder, "");

        public static SolrivelModelLocation Classify(bool hasDocument, string pathName, bool isCloud, string title)
        {
            try
            {
                if (!hasDocument) return NoDocument;

                string path = (pathName ?? "").Trim();
                string safeTitle = SafeTitle(title);
                // Example: D:\proj\tower.rvt with isCloud false becomes Local with folder D:\proj.
                if (!isCloud && IsLocalPath(path))
                {
                    string folder = System.IO.Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(folder))
                        return new SolrivelModelLocation(SolrivelModelKind.Local, folder, safeTitle);
                }
                // Any non-empty path that is not local, a relative one for instance, is treated as
                // Cloud. Only an empty path means Unsaved.
                if (isCloud || path.Length > 0)
                    return new SolrivelModelLocation(SolrivelModelKind.Cloud, null, safeTitle);
                return new SolrivelModelLocation(SolrivelModelKind.Unsaved, null, safeTitle);
            }
            catch (Exception)
            {
                // A failure during classification falls back to Cloud with no title, so the pane
                // gets no local folder.
                return new SolrivelModelLocation(SolrivelModelKind.Cloud, null, "");
            }
        }

        internal static bool IsLocalPath(string path)
        {
            // Accepts a UNC prefix, or a drive letter followed by a colon and a slash. "C:x" and
            // any path under three characters are not local.
            if (string.IsNullOrEmpty(path) || path.Length < 3) return false;
            if (path.StartsWith("\\\\", StringComparison.Ordinal)) return true;
            return char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
        }

        public string PaneFolder
        {
            get
            {
                switch (Kind)
                {
                    case SolrivelModelKind.Local:
                        return Folder;
                    case SolrivelModelKind.Cloud:
                    case SolrivelModelKind.Unsaved:
                        // Example: Cloud with empty Title gives "solrivel-not-local:model".
                        return NotLocalPrefix + (Title.Length > 0 ? Title : "model");
                    default:
                        return null;
                }
            }
        }

        public static bool IsNotLocalFolder(string folder) =>
            folder != null && folder.StartsWith(NotLocalPrefix, StringComparison.Ordinal);

        internal static string SafeTitle(string title)
        {
            var safe = new StringBuilder();
            foreach (char ch in (title ?? "").Trim())
            {
                if (char.IsLetterOrDigit(ch) || ch == ' ' || ch == '.' || ch == '-' || ch == '_')
                    safe.Append(ch);
                // The 80-character cap counts kept characters only.
                if (safe.Length >= 80) break;
            }
            // Example: " My:Model?.rvt " becomes "MyModel.rvt". Spaces and dots at either end are
            // then trimmed.
            return safe.ToString().Trim(' ', '.');
        }
    }
}
