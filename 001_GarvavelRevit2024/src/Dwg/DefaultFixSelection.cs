/*
 * Produces the default list of link paths to fix for a document. It hands the document's link
 * rows, a per-path is-fixed check and the optional cached-verdict function to
 * SolrivelLinkSelection.DefaultFixPaths. Any failure yields an empty list.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Garvavel.Core.State;
using Garvavel.Revit2024.Solrivel;

namespace Garvavel.Revit2024.Dwg
{
    /// <summary>Single source of truth for the default fix selection — Revit bindings here.</summary>
    internal static class DefaultFixSelection
    {
        /// <summary>
        /// Set by Attach and passed through unchanged to DefaultFixPaths; it stays null until
        /// Attach is called.
        /// </summary>
        private static Func<string, string> _cached;

        internal static void Attach(Func<string, string> cachedVerdict) => _cached = cachedVerdict;

        public static List<string> Paths(Document doc)
        {
            try
            {
                if (doc == null) return new List<string>();
                GarvavelStateCache cache = new GarvavelStateCache();
                BackupDiscoveryService backups = new BackupDiscoveryService();
                return SolrivelLinkSelection.DefaultFixPaths(
                    SolrivelRevitOps.RowsOf(doc),
                    p => FixStatusEvaluator.IsCurrentlyFixed(p, cache, backups),
                    _cached);
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }
    }
}
