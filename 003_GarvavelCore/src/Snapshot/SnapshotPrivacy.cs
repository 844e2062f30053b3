using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Garvavel.Core.Snapshot
{
    /// <summary>
    /// What does not belong in a snapshot: a user name and the user's profile folders are not
    /// data to pin to a project. Other project paths survive: they carry information and carry
    /// nobody.
    /// </summary>
    public static class SnapshotPrivacy
    {
        public sealed class Context
        {
            // Roots, most specific first, so an AppData path is not matched as its parent profile.
            public List<KeyValuePair<string, string>> Roots { get; } = new List<KeyValuePair<string, string>>();
            public string UserName { get; set; }

            public static Context Current()
            {
                var ctx = new Context();
                // Added before USERPROFILE because these folders usually lie inside it, and the
                // first matching root wins.
                Add(ctx, "%LOCALAPPDATA%", Environment.GetEnvironmentVariable("LOCALAPPDATA"));
                Add(ctx, "%APPDATA%", Environment.GetEnvironmentVariable("APPDATA"));
                Add(ctx, "%USERPROFILE%", Environment.GetEnvironmentVariable("USERPROFILE"));
                try { ctx.UserName = Environment.UserName; } catch (Exception) { }
                return ctx;
            }

            public static void Add(Context c, string token, string root)
            {
                if (!string.IsNullOrWhiteSpace(root))
                {
                    // A trailing backslash is dropped so the boundary check in Path sees
                    // "C:\Users\x" and "C:\Users\x\" alike.
                    c.Roots.Add(new KeyValuePair<string, string>(token, root.TrimEnd('\\')));
                }
            }
        }

        /// <summary>
        /// Catches profile folders of other users and UNC shares that the environment roots miss,
        /// e.g. "C:\Users\someone\..." or "\\host\share\Users\someone\...".
        /// </summary>
        private static readonly Regex UsersRx = new Regex(
            @"^(?:[A-Za-z]:|\\{1,2}[^\\]+\\(?:[^\\]+\\)?)\\?Users\\[^\\]+(\\|$)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static void Apply(SnapshotDocument d, Context ctx = null)
        {
            ctx = ctx ?? Context.Current();
            SnapshotIdentity id = d.Identity;
            // Workshared: Path may point at a LOCAL copy whose name embeds a person; CentralPath
            // is the shared model and is what the consumer keys on.
            if (id.Workshared && !string.IsNullOrEmpty(id.CentralPath))
            {
                // Dropped before the path rules run, so the local-copy path is never written at
                // all.
                id.Path = null;
            }
            id.Title = StripUser(id.Title, ctx, false) ?? "";
            id.Path = Path(id.Path, ctx);
            id.CentralPath = Path(id.CentralPath, ctx);
            foreach (SnapshotLink link in d.Links)
            {
                link.Path = Path(link.Path, ctx) ?? "";
                link.Name = StripUser(link.Name, ctx, true) ?? "";
            }
        }

        public static string Path(string path, Context ctx)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            string p = path, slashed = p.Replace('/', '\\');
            string token = null;
            foreach (KeyValuePair<string, string> root in ctx.Roots)
            {
                string r = root.Value.Replace('/', '\\');
                // The boundary check stops root "C:\Users\ann" from matching "C:\Users\anna\...".
                if (slashed.Length >= r.Length
                    && slashed.StartsWith(r, StringComparison.OrdinalIgnoreCase)
                    && (slashed.Length == r.Length || slashed[r.Length] == '\\'))
                {
                    token = root.Key;
                    break;
                }
            }
            if (token == null && UsersRx.IsMatch(slashed))
            {
                token = "%USERPROFILE%";
            }
            string fileName = FileNameOf(p);
            string clean = StripUser(fileName, ctx, true) ?? fileName;
            if (token != null)
            {
                // Everything inside the profile is as useless to a consumer as the profile
                // itself; the file name is what is left of the project.
                return token + "\\…\\" + clean;
            }
            // Outside a profile the folder is kept, with the user name replaced only where it is a
            // whole path segment.
            return StripUserFromDir(p.Substring(0, p.Length - fileName.Length), ctx) + clean;
        }

        private static string StripUserFromDir(string dir, Context ctx)
        {
            if (dir.Length == 0 || string.IsNullOrWhiteSpace(ctx.UserName))
            {
                return dir;
            }
            string u = Regex.Escape(ctx.UserName.Trim());
            dir = Regex.Replace(dir,
                @"(?<=^|[\\/:])" + u + @"(?=[\\/]|$)", "%USERNAME%",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            return RemoveToken(dir, ctx);
        }

        /// <summary>
        /// Only a recognised user name is removed, and only as a whole token, optionally with a
        /// leading `_` or `-`, so other words and the extension are left alone.
        /// </summary>
        private static string RemoveToken(string s, Context ctx)
        {
            if (string.IsNullOrWhiteSpace(ctx.UserName))
            {
                return s;
            }
            string u = ctx.UserName.Trim();
            // A name this short matches words it has no business touching.
            if (u.Length < 3)
            {
                return s;
            }
            string esc = Regex.Escape(u);
            // Whole token only: without a boundary the match would reach INTO an unrelated
            // word — "Mary" in "Library", "Ann" in "Annual" — and take its letters with it.
            return Regex.Replace(s, @"[_\-]?(?<![\p{L}\p{N}])" + esc + @"(?![\p{L}\p{N}])", "",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }

        private static string FileNameOf(string p)
        {
            int cut = Math.Max(p.LastIndexOf('\\'), p.LastIndexOf('/'));
            return cut < 0 ? p : p.Substring(cut + 1);
        }

        /// <summary>
        /// <paramref name="hasExtension"/> says the input still has one (a file name); the
        /// title has none.
        /// </summary>
        public static string StripUser(string name, Context ctx, bool hasExtension)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrWhiteSpace(ctx.UserName))
            {
                return name;
            }
            // `_name` at the end of the stem is the tell of a person's "working file" copy.
            string suffix = "_" + ctx.UserName;
            string stem = name, ext = "";
            int dot = hasExtension ? name.LastIndexOf('.') : -1;
            // dot > 0 keeps a name starting with '.' as all stem.
            if (dot > 0)
            {
                stem = name.Substring(0, dot);
                ext = name.Substring(dot);
            }
            // The stem must be longer than the suffix, so a name made only of "_user" is left for
            // RemoveToken rather than becoming empty.
            if (stem.Length > suffix.Length && stem.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                stem = stem.Substring(0, stem.Length - suffix.Length);
            }
            return RemoveToken(stem, ctx) + ext;
        }
    }
}
