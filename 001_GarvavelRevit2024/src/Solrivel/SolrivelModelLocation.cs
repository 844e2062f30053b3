using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>What the open document is, where its files live, and what we call it — an immutable snapshot that gives the model folder or says why there is none.</summary>
    internal sealed class SolrivelModelLocation
    {
        public const string NotLocalPrefix = "solrivel-not-local:";

        public SolrivelModelKind Kind { get; }
        public string Folder { get; }
        public string Title { get; }

        /// <summary>Document-derived identity, when the caller has one.</summary>
        public RevitModelIdentity Identity { get; private set; }

        /// <summary>Attach identity to an already-classified snapshot.
        /// NoDocument passes through unchanged: no document, no identity.</summary>
        public SolrivelModelLocation WithIdentity(RevitModelIdentity identity)
        {
            if (identity == null || Kind == SolrivelModelKind.None) return this;
            // The copy keeps kind, folder and title; only the identity is added.
            return new SolrivelModelLocation(Kind, Folder, Title) { Identity = identity };
        }

        private SolrivelModelLocation(SolrivelModelKind kind, string folder, string title)
        {
            Kind = kind;
            Folder = folder;
            Title = title ?? "";
        }

        public static SolrivelModelLocation Local(string folder) =>
            new SolrivelModelLocation(SolrivelModelKind.Local, folder, "");

        /// <summary>Pure, testable: the Revit-free facts about the document (whether a
        /// document is open at all, its PathName, whether Revit counted it as cloud, its
        /// Title) in, the snapshot out.
        /// <para/>Whatever the inputs, this never throws: a failure reads as a cloud model
        /// without a title.</summary>
        public static SolrivelModelLocation Classify(bool hasDocument, string pathName, bool isCloud, string title) {
            try {
                if (!hasDocument) return NoDocument;
                // Surrounding whitespace is removed before the local-path check, so " C:\a.rvt"
                // still counts as local.
                var path = (pathName ?? "").Trim();
                var safe = SafeTitle(title);
                if (!isCloud && IsLocalPath(path)) {
                    // A root path such as "C:\" has no directory name and falls through to the
                    // cloud branch.
                    var folder = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(folder)) return new SolrivelModelLocation(SolrivelModelKind.Local, folder, safe);
                }
                // cloud flag OR a path the local shape rule rejects = cloud card, no path ever.
                if (isCloud || path.Length > 0) return new SolrivelModelLocation(SolrivelModelKind.Cloud, null, safe);
                return new SolrivelModelLocation(SolrivelModelKind.Unsaved, null, safe);
            }
            catch (Exception) { return new SolrivelModelLocation(SolrivelModelKind.Cloud, null, ""); }
        }

        /// <summary>Drive-letter or UNC path — everything else is treated as cloud.</summary>
        internal static bool IsLocalPath(string path) {
            if (string.IsNullOrEmpty(path) || path.Length < 3) return false;
            // Only the first two characters are checked, so any string starting with two
            // backslashes counts as local.
            if (path.StartsWith("\\\\", StringComparison.Ordinal)) return true; // UNC — local file, real path
            // Both separators are accepted after the drive letter, so "C:/x" is local and "C:x" is
            // not.
            return char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
        }

        /// <summary>The pane's model folder: the local model folder for a saved local file, or
        /// the not-local prefix + safe title for a cloud or unsaved document; null without a
        /// document. IsNotLocalFolder recognizes that prefix.</summary>
        public string PaneFolder {
            get {
                switch (Kind) {
                    case SolrivelModelKind.Local:
                        return Folder;
                    case SolrivelModelKind.Cloud:
                    case SolrivelModelKind.Unsaved:
                        // A title cut to nothing falls back to "model", giving
                        // "solrivel-not-local:model".
                        return NotLocalPrefix + (Title.Length > 0 ? Title : "model");
                    default:
                        return null;
                }
            }
        }

        public static bool IsNotLocalFolder(string folder) => folder != null && folder.StartsWith(NotLocalPrefix, StringComparison.Ordinal);

        public static readonly SolrivelModelLocation NoDocument = new SolrivelModelLocation(SolrivelModelKind.None, null, "");

        /// <summary>Display-safe model title: Unicode letters and digits plus space . - _,
        /// 80-char cap, trimmed of spaces and dots. Keeps HTML metacharacters and control
        /// characters out of the pane state; IsLetterOrDigit keeps non-Latin names intact.</summary>
        internal static string SafeTitle(string title) {
            var sb = new StringBuilder();
            var raw = (title ?? "").Trim();
            for (int i = 0; i < raw.Length; i++) {
                char c = raw[i];
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == '-' || c == '_') sb.Append(c);
                // The cap counts kept characters, so a long title full of dropped symbols still
                // yields up to 80.
                if (sb.Length >= 80) break;
            }
            // Trimming runs after the cap, so the result may be shorter than 80; a title of dots
            // alone becomes "".
            return sb.ToString().Trim(' ', '.');
        }
    }
}
