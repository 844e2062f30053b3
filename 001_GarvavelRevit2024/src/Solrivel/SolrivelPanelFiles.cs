using System;
using System.IO;
using System.Linq;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// Classifies the panel bundle: <c>Ok</c> means index.html exists, so there is
    /// something to show. <c>Warnings</c> names what is missing beside it, so a
    /// Notice can flag it without refusing to show the UI.
    /// Kept apart from WebView2 so the decision is testable without a WebView.
    /// </summary>
    internal static class SolrivelPanelFiles
    {
        /// <summary>
        /// Any exception while probing the folder reports Ok false rather than throwing, so a
        /// caller only has to check the result.
        /// </summary>
        public static SolrivelPanelFilesResult Check(string webDir)
        {
            var result = new SolrivelPanelFilesResult();
            try
            {
                // A null, empty or absent folder returns the default result, with Ok false and no
                // warnings.
                if (string.IsNullOrEmpty(webDir) || !Directory.Exists(webDir))
                {
                    return result;
                }
                result.Ok = File.Exists(Path.Combine(webDir, "index.html"));
                // Without index.html there is nothing to show, so the other files are not checked
                // and no warnings are added.
                if (!result.Ok)
                {
                    return result;
                }
                if (!File.Exists(Path.Combine(webDir, "panel.js")))
                {
                    result.Warnings.Add("panel.js");
                }
                if (!File.Exists(Path.Combine(webDir, "panel.css")))
                {
                    result.Warnings.Add("panel.css");
                }
                var fonts = Path.Combine(webDir, "fonts");
                // A fonts folder with no .woff2 file counts as missing fonts, the same as having
                // no fonts folder at all.
                if (!Directory.Exists(fonts) || !Directory.EnumerateFiles(fonts, "*.woff2").Any())
                {
                    result.Warnings.Add("fonts");
                }
            }
            catch (Exception)
            {
                result.Ok = false;
            }
            return result;
        }
    }
}
