/*
 * Checks whether the web panel's folder is deployed. Ok is true only when the folder exists and
 * contains index.html. A missing panel.js, a missing panel.css, or a fonts folder without any
 * .woff2 file each adds a warning name but leaves Ok unchanged. Any exception during the checks
 * sets Ok to false, while keeping warnings already added.
 */
using System;
using System.IO;
using System.Linq;

namespace Garvavel.Revit2024.Solrivel
{
    internal static class SolrivelPanelFiles
    {
        public static SolrivelPanelFilesResult Check(string webDir)
        {
            var result = new SolrivelPanelFilesResult();
            try
            {
                if (string.IsNullOrEmpty(webDir) || !Directory.Exists(webDir))
                {
                    return result;                      // Ok == false => not deployed
                }

                result.Ok = File.Exists(Path.Combine(webDir, "index.html"));
                if (!result.Ok)
                {
                    return result;
                }

                // Warnings are collected only after index.html is found, so a result that is not
                // deployed carries none.
                if (!File.Exists(Path.Combine(webDir, "panel.js")))
                {
                    result.Warnings.Add("panel.js");
                }
                if (!File.Exists(Path.Combine(webDir, "panel.css")))
                {
                    result.Warnings.Add("panel.css");
                }

                var fonts = Path.Combine(webDir, "fonts");
                // One "fonts" warning covers both a missing fonts folder and a folder that holds
                // no .woff2 file.
                if (!Directory.Exists(fonts) ||
                    !Directory.EnumerateFiles(fonts, "*.woff2").Any())
                {
                    result.Warnings.Add("fonts");
                }
            }
            catch (Exception)
            {
                result.Ok = false;                      // unreadable directory is not proof of a good panel
            }
            return result;
        }
    }
}
