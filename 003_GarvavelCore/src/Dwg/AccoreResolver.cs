/*
 * Picks the AutoCAD console executable to run. The single-string Resolve and Find work on the live
 * machine: an environment switch can force "not found", an existing non-TrueView override path
 * wins, and otherwise the first matching file under the Program Files Autodesk roots is returned.
 * The staged Resolve decides from injected registry entries, filesystem hits and an existence
 * predicate. It tries the override, then registry installs ranked by product kind and release,
 * then filesystem hits, and returns an AccoreResolution whose code says where the path came from
 * or why none was found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Dwg
{
    /// <summary>
    /// Result of the staged Resolve; OverrideInvalid can be true even when Path is set from a later
    /// stage.
    /// </summary>
    public sealed class AccoreResolution
    {
        public string Path { get; }           // null == no usable AutoCAD console
        public string Code { get; }           // provenance code
        /// <summary>True when an override was supplied but wasn't usable.</summary>
        public bool OverrideInvalid { get; }

        public AccoreResolution(string path, string code, bool overrideInvalid)
        {
            Path = path; Code = code; OverrideInvalid = overrideInvalid;
        }
    }

    /// <summary>Resolves AutoCAD's accoreconsole.exe.</summary>
    public static class AccoreResolver
    {
        public const string EnvNoAutocad = "VIT_NO_AUTOCAD";
        private const string ExeName = "accoreconsole.exe";

        /// <summary>%ProgramFiles%\Autodesk and (x86)/W6432 variants, de-duplicated.</summary>
        internal static string[] DefaultRoots()
        {
            // Collects roots in order and skips repeats ignoring case. For example, if
            // ProgramFiles and ProgramW6432 are both C:\Program Files, the Autodesk root appears
            // only once.
            var seen = new List<string>();
            foreach (string v in new[] { "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432" })
            {
                string pf = Environment.GetEnvironmentVariable(v);
                if (string.IsNullOrEmpty(pf)) continue;
                string root = System.IO.Path.Combine(pf, "Autodesk");
                if (!seen.Exists(s => string.Equals(s, root, StringComparison.OrdinalIgnoreCase))) seen.Add(root);
            }
            return seen.ToArray();
        }

        /// <summary>The "AutoCAD not found" mode VIT_NO_AUTOCAD simulates
        /// ("1" / "true"; anything else — unset, 0, false — resolves normally).</summary>
        public static bool AutocadHidden(Func<string, string> getEnv = null)
        {
            // getEnv is injectable; without it the process environment is read.
            string v = (getEnv ?? Environment.GetEnvironmentVariable)(EnvNoAutocad);
            // The value is trimmed before comparing, so " TRUE " hides AutoCAD, while "yes" or "0"
            // do not.
            return v != null && (v.Trim() == "1" || v.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Any directory segment named "…TrueView…" — the viewer-only install.</summary>
        public static bool IsTrueView(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // The walk starts at the containing directory, so the file name itself is never
            // tested; each ancestor segment is checked with spaces removed, so a folder named "DWG
            // True View" matches.
            string dir = System.IO.Path.GetDirectoryName(path);
            while (!string.IsNullOrEmpty(dir))
            {
                string seg = System.IO.Path.GetFileName(dir) ?? "";
                if (seg.Replace(" ", "").IndexOf("TrueView", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                dir = System.IO.Path.GetDirectoryName(dir);
            }
            return false;
        }

        /// <summary>A present, non-TrueView override file wins; otherwise falls back to Find.</summary>
        public static string Resolve(string overridePath, Func<string, string> getEnv = null,
                                     IEnumerable<string> roots = null)
        {
            // The switch is checked first, so even an existing override is ignored while AutoCAD
            // is hidden.
            if (AutocadHidden(getEnv)) return null;
            // An override that is missing or TrueView-shaped is dropped without any signal, and
            // the search continues with Find.
            if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath) && !IsTrueView(overridePath))
                return overridePath;
            return Find(getEnv, roots);
        }

        /// <summary>Filesystem search for accoreconsole.exe under the roots,
        /// TrueView-shaped paths excluded.</summary>
        public static string Find(Func<string, string> getEnv = null, IEnumerable<string> roots = null)
        {
            // Checked again because Find can be called on its own.
            if (AutocadHidden(getEnv)) return null;
            foreach (string root in roots ?? DefaultRoots())
            {
                try
                {
                    if (!Directory.Exists(root)) continue;
                    // Returns the first non-TrueView file in enumeration order, not the newest
                    // install.
                    foreach (string hit in Directory.EnumerateFiles(root, ExeName, SearchOption.AllDirectories))
                        if (!IsTrueView(hit)) return hit;
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }
            return null;
        }

        /// <summary>Staged resolver core (override -> registry -> filesystem hits), decided
        /// on injected inputs. Registry entries must be non-TrueView, non-LT AutoCAD products
        /// with Location\accoreconsole.exe present; plain AutoCAD is preferred, then the
        /// highest release. Without a hit, the code explains why.</summary>
        public static AccoreResolution Resolve(IEnumerable<AccoreInstall> registry, IEnumerable<string> filesystemHits,
                                               Func<string, bool> exists, string overridePath)
        {
            bool overrideInvalid = false;
            // Here the override is judged only by the injected existence predicate; the
            // environment switch and the TrueView check are not applied in this overload.
            if (!string.IsNullOrWhiteSpace(overridePath))
            {
                if (SafeExists(exists, overridePath))
                    return new AccoreResolution(overridePath, "override", false);
                overrideInvalid = true;   // supplied but unusable → rejected path wins
            }

            // These two facts only shape the failure code when no stage yields a path.
            bool trueViewOccupied = false;
            int registryMisses = 0;
            var regCandidates = new List<Tuple<AccoreInstall, Kind, string>>();
            foreach (AccoreInstall inst in registry ?? Enumerable.Empty<AccoreInstall>())
            {
                Kind kind = Classify(inst.ProductName);
                if (kind == Kind.TrueView) { trueViewOccupied = true; continue; }
                if (kind == Kind.Other) continue;
                // A blank location is skipped without counting as a stale entry.
                if (string.IsNullOrWhiteSpace(inst.Location)) continue;
                string console;
                // Path.Combine can throw ArgumentException on invalid path characters; such an
                // entry counts as a registry miss.
                try { console = System.IO.Path.Combine(inst.Location, ExeName); }
                catch (ArgumentException) { registryMisses++; continue; }
                if (SafeExists(exists, console))
                    regCandidates.Add(Tuple.Create(inst, kind, console));
                else registryMisses++;        // stale registry entry
            }
            if (regCandidates.Count > 0)
            {
                // Plain AutoCAD sorts before Vertical, then the higher ReleaseRank wins. For
                // example, Plain R23.1 (23001) beats Vertical R24.0 (24000). OrderBy is stable, so
                // full ties keep registry order.
                var best = regCandidates.OrderBy(t => t.Item2 == Kind.Plain ? 0 : 1)
                                        .ThenByDescending(t => ReleaseRank(t.Item1.Release)).First();
                return new AccoreResolution(best.Item3, "registry", overrideInvalid);
            }

            var fsCandidates = new List<string>();
            foreach (string hit in filesystemHits ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(hit)) continue;
                // This check is a plain substring test on the whole path, with no space stripping,
                // unlike IsTrueView.
                if (hit.IndexOf("TrueView", StringComparison.OrdinalIgnoreCase) >= 0)
                    trueViewOccupied = true;
                else if (SafeExists(exists, hit))
                    fsCandidates.Add(hit);
            }
            // The choice among the existing filesystem hits is delegated; null means nothing was
            // picked.
            string chosen = AccoreChoice.Pick(fsCandidates);
            if (chosen != null)
                return new AccoreResolution(chosen, "filesystem", overrideInvalid);

            // Precedence is fixed. For example, a missing override plus a stale registry entry
            // yields "override_invalid", not "stale_registry".
            string code = overrideInvalid ? "override_invalid"
                       : registryMisses > 0 ? "stale_registry"
                       : trueViewOccupied ? "trueview_only"
                       : "none";
            return new AccoreResolution(null, code, overrideInvalid);
        }

        private static bool SafeExists(Func<string, bool> exists, string p)
        {
            // Any exception from the predicate counts as "does not exist".
            try { return exists(p); } catch { return false; }
        }

        private enum Kind { Plain, Vertical, TrueView, Other }

        // Empty name -> Vertical; TrueView/Viewer -> TrueView; non-AutoCAD or AutoCAD LT -> Other;
        // "AutoCAD <year|number>" -> Plain; any other AutoCAD product -> Vertical.
        private static Kind Classify(string productName)
        {
            // A blank product name still qualifies, but as Vertical, so it ranks below any Plain
            // install.
            if (string.IsNullOrWhiteSpace(productName)) return Kind.Vertical;
            string p = productName.Trim();
            // "Viewer" anywhere in the name also counts as TrueView.
            if (p.IndexOf("TrueView", StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.IndexOf("Viewer", StringComparison.OrdinalIgnoreCase) >= 0)
                return Kind.TrueView;
            if (!p.StartsWith("AutoCAD", StringComparison.OrdinalIgnoreCase)) return Kind.Other;
            // "AutoCAD LT 2024" becomes Other; the LT pattern needs whitespace after "AutoCAD".
            if (Regex.IsMatch(p, @"^AutoCAD\s+LT\b", RegexOptions.IgnoreCase)) return Kind.Other;
            // "AutoCAD 2024" or "AutoCAD 2024 - English" is Plain; "AutoCAD Architecture 2024" or
            // "AutoCAD2024" falls through to Vertical.
            if (Regex.IsMatch(p, @"^AutoCAD\s+(20\d{2}|\d+)(\s|-|$)", RegexOptions.IgnoreCase)) return Kind.Plain;
            return Kind.Vertical;
        }

        private static int ReleaseRank(string release)
        {
            // The match is unanchored and the R is optional. "R24.0" gives 24 × 1000 + 0 = 24000
            // and "R23.1" gives 23001; no match gives 0, which ranks lowest.
            Match m = Regex.Match(release ?? "", @"R?(\d+)\.(\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value) * 1000 + int.Parse(m.Groups[2].Value) : 0;
        }
    }
}
