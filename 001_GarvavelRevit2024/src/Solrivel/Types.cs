using System;
using VitSchedules.Core.Ai.Frozen;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// One link row as read off the document. IsDwg is null when the type
    /// could not be classified.
    /// </summary>
    internal sealed class SolrivelLinkRow
    {
        public string Path = "";
        public bool Exists;
        public bool Readable;
        public bool? IsDwg;
    }

    /// <summary>
    /// What a silent run did.
    /// </summary>
    internal sealed class SolrivelFixRun
    {
        /// <summary>
        /// Requested, Fixed and Failed are file counts. TrialUsesConsumed is how much of the trial
        /// allowance the run spent.
        /// </summary>
        public int Requested;
        public int Fixed;
        public int Failed;
        public string FirstFailedFile = "";
        public int TrialUsesConsumed;
        public bool BackupSaved;
        /// <summary>
        /// NoDocument, NoLinks and Blocked each make FixText answer with a failure instead of these
        /// counts.
        /// </summary>
        public bool NoDocument;
        public bool NoLinks;
        public bool Blocked;
    }

    /// <summary>
    /// Raised when Revit's API context is busy; a caller seeing this knows to
    /// try again later.
    /// </summary>
    internal sealed class SolrivelRevitBusyException : InvalidOperationException
    {
        public SolrivelRevitBusyException()
            : base("revit_busy")
        {
        }
    }
}
