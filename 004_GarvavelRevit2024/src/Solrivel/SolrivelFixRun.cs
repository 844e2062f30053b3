/*
 * Holds the plain result fields of a silent fix run, with counts at zero, flags false and
 * FirstFailedFile empty until set.
 */
namespace Garvavel.Revit2024.Solrivel
{
    /// What a silent fix run reported.
    internal sealed class SolrivelFixRun
    {
        public bool NoDocument;
        public bool NoLinks;
        public bool Blocked;
        public int Requested;
        public int Fixed;
        public int Failed;
        public int TrialUsesConsumed;
        public bool BackupSaved;
        public string FirstFailedFile = "";
    }
}
