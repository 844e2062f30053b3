/*
 * Builds a string identity for a Revit model and turns it into the argument tail for relaunching
 * Revit on that model. Cloud models are keyed by region plus project and model GUIDs, and local
 * files by their creation GUID. The two factory methods are the only way to create one, and each
 * returns null when a required GUID is empty, so callers must check for null before calling
 * LaunchArguments.
 */
using System;
using System.Text;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// Stable Revit model identity for one opened document.
    /// </summary>
    internal sealed class RevitModelIdentity
    {
        /// <summary>
        /// IsCloud and LaunchArguments compare Kind against these exact strings.
        /// </summary>
        public const string KindCloud = "cloud";
        public const string KindFile = "file";

        /// <summary>
        /// Flag names written by LaunchArguments; whatever reads the relaunch arguments must use
        /// the same spellings.
        /// </summary>
        public const string IdArg = "--model-id";
        public const string KindArg = "--model-kind";
        public const string PathArg = "--model-path";
        public const string TitleArg = "--model-title";
        public const string LinkArg = "--link-model";
        public const string LinkModelReason = "link-model";

        public string Id { get; }
        public string Kind { get; }
        public string Path { get; }
        public string Title { get; }

        private RevitModelIdentity(string id, string kind, string path, string title)
        {
            Id = id;
            Kind = kind;
            Path = path;
            Title = title;
        }

        public bool IsCloud
        {
            get { return Kind == KindCloud; }
        }

        public static RevitModelIdentity Cloud(string region, Guid projectGuid,
            Guid modelGuid, string title)
        {
            if (projectGuid == Guid.Empty || modelGuid == Guid.Empty)
            {
                return null;
            }
            // A null region becomes empty, giving an id of the form "cloud::" followed by both
            // GUIDs in hyphenated D form. Path is always empty for cloud models.
            var reg = (region ?? "").Trim();
            return new RevitModelIdentity(
                "cloud:" + reg + ":" + projectGuid.ToString("D") + ":" +
                modelGuid.ToString("D"), KindCloud, "", Clean(title));
        }

        public static RevitModelIdentity File(Guid creationGuid, string path,
            string title)
        {
            if (creationGuid == Guid.Empty)
            {
                return null;
            }
            // The id keys on the creation GUID alone, so the same file opened from two paths gets
            // the same Id while Path differs.
            return new RevitModelIdentity("local:" + creationGuid.ToString("D"),
                KindFile, (path ?? "").Trim(), Clean(title));
        }

        /// <summary>
        /// The Revit.exe argument tail that launches this identity.
        /// <paramref name="projectFolder"/>, when given, is passed as --project.
        /// </summary>
        public string LaunchArguments(string projectFolder = null)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(projectFolder))
            {
                // Trailing backslashes are trimmed because, under the usual Windows argument
                // rules, one just before the closing quote would escape it.
                sb.Append("--project ").Append(Quote(projectFolder.TrimEnd('\\'))).Append(' ');
            }
            sb.Append(IdArg).Append(' ').Append(Quote(Id));
            sb.Append(' ').Append(KindArg).Append(' ').Append(Kind);
            if (!IsCloud && Path.Length > 0)
            {
                sb.Append(' ').Append(PathArg).Append(' ').Append(Quote(Path));
            }
            if (Title.Length > 0)
            {
                sb.Append(' ').Append(TitleArg).Append(' ').Append(Quote(Title));
            }
            sb.Append(' ').Append(LinkArg);
            return sb.ToString();
        }

        private static string Clean(string s)
        {
            return (s ?? "").Trim();
        }

        private static string Quote(string s)
        {
            // Embedded double quotes are dropped rather than escaped, so a title a"b is passed as
            // "ab".
            return "\"" + (s ?? "").Replace("\"", "") + "\"";
        }
    }
}
