using System.Collections.Generic;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>Outcome of a panel-files operation: a success flag and any warnings.</summary>
    internal sealed class SolrivelPanelFilesResult
    {
        public bool Ok;
        public List<string> Warnings = new List<string>();
    }
}
