namespace Garvavel.Core.Dwg
{
    /// <summary>Per-file outcome of the SHX archive move.</summary>
    public enum ShxArchiveStatus
    {
        /// <summary>The file was copied to the shared archive and deleted from the batch.</summary>
        Moved,

        /// <summary>Restore re-landed the file from the archive.</summary>
        Restored,

        /// <summary>A same-named file already sits in the archive - left untouched.</summary>
        SkippedAlreadyArchived,

        /// <summary>The shape file is named by a drawing but missing from disk - nothing to move.</summary>
        SkippedNoFile,

        /// <summary>
        /// A shape file that is actually a linetype shape definition - left in place.
        /// </summary>
        SkippedLineTypeShape,

        /// <summary>The move or copy threw - the file stays where it is.</summary>
        Error,
    }
}
