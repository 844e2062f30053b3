/*
 * Carries a success flag and a warnings list that starts empty.
 */
using System.Collections.Generic;

namespace Garvavel.Revit2024.Solrivel
{
    internal sealed class SolrivelPanelFilesResult
    {
        public bool Ok;
        public List<string> Warnings = new List<string>();
    }
}
