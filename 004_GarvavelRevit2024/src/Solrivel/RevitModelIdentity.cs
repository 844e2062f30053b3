/*
 * Identifies a Revit model as either a cloud model, keyed by region, project GUID and model GUID,
 * or a local file, keyed by its creation GUID, and turns that identity into a command-line
 * argument string for launching a window. Instances come only from the Cloud and File factories.
 * Both factories return null when a required GUID is empty. Title and path are stored trimmed and
 * never null.
 */
using System;
using System.Text;

namespace Garvavel.Revit2024.Solrivel
{
    /// The Revit document a pane window is opened for, as a cloud or a local model, and the
    /// arguments that launch a window for it.
    internal sealed class RevitModelIdentity
    {
        public const string KindCloud = "cloud";
        public const string KindFile = "file";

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

        public bool IsCloud => Kind == KindCloud;

        public static RevitModelIdentity Cloud(string region, Guid projectGuid, Guid modelGuid,
            string title)
        {
            // Either GUID being empty yields null instead of an identity, so callers must check
            // the result before using it.
            if (projectGuid == Guid.Empty || modelGuid == Guid.Empty)
            {
                return null;
            }
            // A null region becomes empty, so the Id reads "cloud::" followed by the two GUIDs in
            // hyphenated "D" form.
            var r = (region ?? "").Trim();
            return new RevitModelIdentity(
                "cloud:" + r + ":" + projectGuid.ToString("D") + ":" + modelGuid.ToString("D"),
                KindCloud, "", Clean(title));
        }

        public static RevitModelIdentity File(Guid creationGuid, string path, string title)
        {
            if (creationGuid == Guid.Empty)
            {
                return null;
            }
            return new RevitModelIdentity(
                "local:" + creationGuid.ToString("D"), KindFile, (path ?? "").Trim(), Clean(title));
        }

        public string LaunchArguments(string projectFolder = null)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(projectFolder))
            {
                // Trailing backslashes are trimmed so the closing quote does not follow a
                // backslash, which Windows argument parsing would read as an escaped quote.
                sb.Append("--project ").Append(Quote(projectFolder.TrimEnd('\\'))).Append(' ');
            }
            sb.Append(IdArg).Append(' ').Append(Quote(Id));
            sb.Append(' ').Append(KindArg).Append(' ').Append(Kind);
            // A path is only passed for a local model that has one, since a cloud identity stores
            // an empty path.
            if (!IsCloud && Path.Length > 0)
            {
                sb.Append(' ').Append(PathArg).Append(' ').Append(Quote(Path));
            }
            if (Title.Length > 0)
            {
                sb.Append(' ').Append(TitleArg).Append(' ').Append(Quote(Title));
            }
            // The link flag is always appended last, as a bare switch with no value.
            sb.Append(' ').Append(LinkArg);
            return sb.ToString();
        }

        private static string Clean(string s)
        {
            return (s ?? "").Trim();
        }

        private static string Quote(string s)
        {
            // Embedded double quotes are removed rather than escaped, so a"b becomes "ab".
            return "\"" + (s ?? "").Replace("\"", "") + "\"";
        }
    }
}
