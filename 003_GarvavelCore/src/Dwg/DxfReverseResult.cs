/*
 * Carries the outcome of one reverse batch over a single drawing path as an immutable record:
 * counts, an optional backup path, an optional error, and per-entity details keyed by entity type
 * or handle. All state is set once in the constructor and exposed through get-only properties, and
 * success is derived from whether an error string is present.
 */
using System;
using System.Collections.Generic;

namespace Garvavel.Core.Dwg {
    /// <summary>Outcome of one reverse batch.</summary>
    public sealed class DxfReverseResult {
        /// <summary>
        /// Optional collections passed as null are replaced with empty ones, so readers of the five
        /// collection properties never need a null check.
        /// </summary>
        public DxfReverseResult(
            string path,
            int entitiesFound,
            int reversed,
            string? backupPath,
            string? error,
            IReadOnlyDictionary<string, int>? reversedByEntityType = null,
            IReadOnlyCollection<string>? transliteratedHandles = null,
            IReadOnlyDictionary<string, double>? rightPinX10ByHandle = null,
            IReadOnlyCollection<string>? hebrewEvidenceFontStems = null,
            IReadOnlyCollection<string>? englishRestyleHandles = null) {
            Path = path;
            EntitiesFound = entitiesFound;
            Reversed = reversed;
            BackupPath = backupPath;
            Error = error;
            ReversedByEntityType = reversedByEntityType ?? new Dictionary<string, int>();
            TransliteratedHandles = transliteratedHandles ?? Array.Empty<string>();
            RightPinX10ByHandle = rightPinX10ByHandle ?? new Dictionary<string, double>();
            HebrewEvidenceFontStems = hebrewEvidenceFontStems ?? Array.Empty<string>();
            EnglishRestyleHandles = englishRestyleHandles ?? Array.Empty<string>();
        }

        public string Path {
            get;
        }

        public int EntitiesFound {
            get;
        }

        public int Reversed {
            get;
        }

        /// <summary>Backup copy path, or null when none was made.</summary>
        public string? BackupPath {
            get;
        }

        /// <summary>
        /// Null means the batch succeeded; Success is computed from this value alone, so a non-null
        /// message always makes the result a failure whatever the counts say.
        /// </summary>
        public string? Error {
            get;
        }

        /// <summary>
        /// Derived on every read rather than stored, so it cannot disagree with Error.
        /// </summary>
        public bool Success => Error == null;

        /// <summary>Entity type → count reversed.</summary>
        public IReadOnlyDictionary<string, int> ReversedByEntityType {
            get;
        }

        /// <summary>Handles of entities rewritten in English letters.</summary>
        public IReadOnlyCollection<string> TransliteratedHandles {
            get;
        }

        /// <summary>
        /// Values keyed by entity handle, empty when the constructor received null.
        /// </summary>
        public IReadOnlyDictionary<string, double> RightPinX10ByHandle {
            get;
        }

        /// <summary>Font stems whose text in this drawing is evidenced as Hebrew.</summary>
        public IReadOnlyCollection<string> HebrewEvidenceFontStems {
            get;
        }

        /// <summary>Handles of entities restyled as English.</summary>
        public IReadOnlyCollection<string> EnglishRestyleHandles {
            get;
        }
    }
}
