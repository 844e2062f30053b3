/*
 * Picks text keys for a failed fix from the category that FixErrorClassifier.Classify assigns to
 * the error. SuffixKey gives the remedial line, and Suffix passes that key to L.T. CtbBodyKey
 * gives the body key for the plot-style error dialog; in both mappings, categories without a
 * dedicated key fall back to one generic key.
 */
using Garvavel.Core.Diagnostics;
using Garvavel.Core.I18n;

namespace Garvavel.Core.Dwg
{
    // the remediation hint appended to a failed row, as plain text.
    public static class FixFailureText
    {
        // only the REMEDIAL line.
        public static string SuffixKey(string error)
        {
            // Only the licence, file and engine categories get their own key. DataLossGuard,
            // AccoreMissing and the rest all share "fix.err.fileGeneric".
            switch (FixErrorClassifier.Classify(error))
            {
                case FixErrorCategory.NotLicensed: return "fix.err.notLicensed";
                case FixErrorCategory.FileLocked: return "fix.err.fileLocked";
                case FixErrorCategory.FileReadOnly: return "fix.err.fileReadOnly";
                case FixErrorCategory.FileNoAccess: return "fix.err.fileNoAccess";
                case FixErrorCategory.EngineRefused: return "fix.err.engineRefused";
                case FixErrorCategory.EngineFailed: return "fix.err.engineFailed";
                default: return "fix.err.fileGeneric";
            }
        }

        public static string Suffix(string error)
        {
            return L.T(SuffixKey(error));
        }

        // The text key for the body of the plot-style error dialog.
        public static string CtbBodyKey(string error)
        {
            // FileReadOnly has no dedicated dialog key here, so it falls to the export-failed body
            // like any other unlisted category.
            switch (FixErrorClassifier.Classify(error))
            {
                case FixErrorCategory.NotLicensed: return "ctb.error.notLicensed.body";
                case FixErrorCategory.FileLocked: return "ctb.error.locked.body";
                case FixErrorCategory.FileNoAccess: return "ctb.error.noAccess.body";
                case FixErrorCategory.EngineRefused: return "ctb.error.engineRefused.body";
                case FixErrorCategory.EngineFailed: return "ctb.error.engineFailed.body";
                default: return "ctb.error.exportFailed.body";
            }
        }
    }
}
