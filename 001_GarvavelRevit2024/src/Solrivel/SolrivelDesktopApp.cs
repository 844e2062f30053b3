using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Garvavel.Revit2024.Solrivel
{
    /// Locates the desktop companion (`Solrivel.Desktop.exe`) and builds its start info.
    internal static class SolrivelDesktopApp
    {
        public const string ExeName = "Solrivel.Desktop.exe";
        public const string ProcessName = "Solrivel.Desktop";
        /// Opens the companion straight at the engine-key entry.
        public const string ConnectEngineArg = "--connect-engine";
        public const string MissingCode = "solrivel.host.desktop_missing";
        public const string ReasonArg = "--reason";

        /// Locations tried in order: `Solrivel\Desktop\` under the add-in folder, then `Solrivel\`.
        public static IReadOnlyList<string> Candidates(string addinDir)
        {
            // A null folder gives paths relative to the current directory.
            var a = addinDir ?? "";
            return new[]
            {
                System.IO.Path.Combine(a, "Solrivel", "Desktop", ExeName),
                System.IO.Path.Combine(a, "Solrivel", ExeName),
            };
        }

        /// The only reasons passed on; anything else opens plain.
        public static bool IsKnownReason(string reason) =>
            reason == "key_rejected"
            || reason == "quota"
            || reason == "model_gone";

        /// The argument string, plus ` --reason X` ONLY for a known reason.
        public static string ConnectEngineArguments(string reason) =>
            IsKnownReason(reason)
                ? ConnectEngineArg + " " + ReasonArg + " " + reason
                : ConnectEngineArg;

        public static System.Diagnostics.ProcessStartInfo EngineSetupStart(string addinDir, string reason, Func<string, bool> exists = null)
        {
            var exe = Find(addinDir, exists);
            if (exe == null) return null;                                  // not installed
            // UseShellExecute is off, so the EXE is started directly rather than through the
            // shell.
            return new System.Diagnostics.ProcessStartInfo(exe, ConnectEngineArguments(reason)) { UseShellExecute = false };
        }

        /// The model-link hand-off; null when the EXE is not found or no model is given.
        public static System.Diagnostics.ProcessStartInfo LinkModelStart(
            string addinDir, RevitModelIdentity model, string projectFolder, Func<string, bool> exists = null)
        {
            var exe = Find(addinDir, exists);
            if (exe == null || model == null) return null;
            return new System.Diagnostics.ProcessStartInfo(exe, model.LaunchArguments(projectFolder))
            { UseShellExecute = false };
        }

        /// The first candidate that EXISTS, or null.
        public static string Find(string addinDir, Func<string, bool> exists = null)
        {
            var e = exists ?? File.Exists;
            try
            {
                foreach (var c in Candidates(addinDir))
                {
                    bool hit;
                    // A throwing probe counts as absent, and the search moves on to the next
                    // candidate.
                    try { hit = e(c); } catch (Exception) { hit = false; }
                    if (hit) return c;
                }
            }
            catch (Exception) { }
            return null;
        }
    }
}
