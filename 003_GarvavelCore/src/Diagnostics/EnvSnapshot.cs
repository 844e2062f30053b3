using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Garvavel.Core.Dwg;
using Garvavel.Core.State;

namespace Garvavel.Core.Diagnostics
{
    /// <summary>
    /// The env_snapshot telemetry event: the machine facts that explain most support cases
    /// (Windows build and language, .NET, AutoCAD found or not), every value a short token that
    /// passes the telemetry allow-list, sizes as tiers.
    /// </summary>
    public static class EnvSnapshot
    {
        private static readonly Regex NotToken = new Regex(@"[^A-Za-z0-9._-]+", RegexOptions.CultureInvariant);

        /// <summary>A value as a telemetry token: letters, digits, '.', '_' and '-' only, at most 40
        /// characters; null or empty gives "unknown".</summary>
        public static string Tok(string value)
        {
            string t = NotToken.Replace((value ?? "").Trim(), "_").Trim('_');
            if (t.Length > 40) t = t.Substring(0, 40);
            return t.Length == 0 ? "unknown" : t;
        }

        /// <summary>Reads the machine facts; never throws (a fact that can't be read stays out).</summary>
        public static Dictionary<string, object> Probe(string pluginBuild, string revitBuild, string revitLang,
            string license, string consentMode, string channel, string accoreOverride)
        {
            var p = new Dictionary<string, object>
            {
                ["plugin_build"] = pluginBuild, ["revit_build"] = revitBuild, ["revit_lang"] = revitLang,
                ["license_state"] = license, ["consent_mode"] = consentMode, ["channel"] = channel,
            };
            Try(p, "win_build", () => Environment.OSVersion.Version.ToString());
            Try(p, "win_ui_lang", () => CultureInfo.CurrentUICulture.Name);
            Try(p, "win_locale", () => CultureInfo.CurrentCulture.Name);
            Try(p, "codepage", () => CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
            Try(p, "dotnet", () => Environment.Version.ToString());
            Try(p, "bitness", () => Environment.Is64BitProcess ? 64 : 32);
            Try(p, "cpu_count", () => Environment.ProcessorCount);
            Try(p, "disk_free", () => new DriveInfo(Path.GetPathRoot(GarvavelConfig.DataDir())).AvailableFreeSpace);
            Try(p, "acad_path", () => DwgReverseService.ResolveAccoreConsole(accoreOverride) ?? "");
            Try(p, "acad_choice", () => DwgReverseService.LastResolution?.Code);
            return p;
        }

        /// <summary>The event's properties from <see cref="Probe"/>'s facts: strings as tokens, the
        /// free disk space as a tier, the AutoCAD path reduced to found/none, its year and TrueView.</summary>
        public static IReadOnlyDictionary<string, object> Build(Dictionary<string, object> inputs)
        {
            var e = new Dictionary<string, object> { ["session_id"] = DiagSession.Id };
            foreach (var kv in inputs)
            {
                if (kv.Value == null) continue;
                if (kv.Key == "disk_free") e["disk_tier"] = DiagTiers.Memory((long)kv.Value);
                else if (kv.Key == "acad_path")
                {
                    string path = (string)kv.Value;
                    e["acad_state"] = path.Length > 0 ? "found" : "none";
                    if (path.Length == 0) continue;
                    e["acad_trueview"] = AccoreResolver.IsTrueView(path);
                    var year = Regex.Match(path, @"\b(20\d\d)\b");
                    if (year.Success) e["acad_year"] = year.Groups[1].Value;
                }
                else e[kv.Key] = kv.Value is string s ? Tok(s) : kv.Value;
            }
            return e;
        }

        private static void Try(Dictionary<string, object> p, string key, Func<object> read)
        {
            try { p[key] = read(); } catch { }
        }
    }
}
