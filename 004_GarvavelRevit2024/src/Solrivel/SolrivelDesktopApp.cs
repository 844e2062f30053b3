/*
 * Locates the Solrivel desktop executable next to the add-in and builds the process start
 * information for launching it, either to connect the engine or to link a Revit model. Find tries
 * the candidate paths in order and returns the first one that the existence check accepts. Both
 * start builders return null when no executable is found, so callers must handle a null start. The
 * existence check can be passed in, and any exception it throws counts as a miss.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Garvavel.Revit2024.Solrivel
{
    internal static class SolrivelDesktopApp
    {
        public const string ExeName = "Solrivel.Desktop.exe";
        public const string ProcessName = "Solrivel.Desktop";
        public const string MissingCode = "solrivel.host.desktop_missing";
        /// <summary>
        /// Checked in order: the Desktop subfolder first, then the plain Solrivel folder. A null
        /// addinDir gives paths relative to the working directory.
        /// </summary>
        public static IReadOnlyList<string> Candidates(string? addinDir)
        {
            string root = addinDir ?? "";
            return new[] { Path.Combine(root, "Solrivel", "Desktop", ExeName),
                           Path.Combine(root, "Solrivel", ExeName) };
        }
        /// <summary>
        /// Only these three reasons are forwarded to the command line; any other value, null
        /// included, is dropped.
        /// </summary>
        public static bool IsKnownReason(string? reason) =>
            reason == "key_rejected" || reason == "quota" || reason == "model_gone";
        public const string ConnectEngineArg = "--connect-engine";
        public static string ConnectEngineArguments(string? reason)
        {
            // Example: the reason "quota" gives "--connect-engine --reason quota", while the
            // reason "other" gives just "--connect-engine".
            return IsKnownReason(reason) ? ConnectEngineArg + " --reason " + reason : ConnectEngineArg;
        }
        public static ProcessStartInfo? EngineSetupStart(string? addinDir, string? reason,
            Func<string, bool>? exists = null)
        {
            string? exe = Find(addinDir, exists);
            if (exe is null) return null;
            return new ProcessStartInfo(exe, ConnectEngineArguments(reason)) { UseShellExecute = false };
        }
        public const string ReasonArg = "--reason";
        public static ProcessStartInfo? LinkModelStart(string? addinDir, RevitModelIdentity? model,
            string? projectFolder, Func<string, bool>? exists = null)
        {
            string? exe = Find(addinDir, exists);
            // A null model also yields null, because the arguments come from the model.
            if (exe is null || model is null) return null;
            return new ProcessStartInfo(exe, model.LaunchArguments(projectFolder)) { UseShellExecute = false };
        }
        public static string? Find(string? addinDir, Func<string, bool>? exists = null)
        {
            Func<string, bool> check = exists ?? File.Exists;
            try
            {
                foreach (var path in Candidates(addinDir))
                {
                    bool hit;
                    // A check that throws is treated as a miss, so the next candidate is still
                    // tried.
                    try { hit = check(path); }
                    catch (Exception) { hit = false; }
                    if (hit) return path;
                }
            }
            catch (Exception) { }
            return null;
        }
    }
}
