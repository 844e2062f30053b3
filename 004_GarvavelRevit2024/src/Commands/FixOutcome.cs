using System;
using System.Collections.Generic;
using System.Text;

namespace Garvavel.Revit2024.Commands
{
    /// <summary>
    /// Mutable aggregate for a single fix-batch invocation. Built up across N per-instance
    /// operations and rendered in whatever shape the calling command wants.
    ///
    /// Why mutable rather than record: every callsite mutates the same instance through
    /// the loop and the existing pattern is `int x = 0; ...; x++` inside the for body.
    /// A record with `with` expression would force a copy on every iteration which adds
    /// alloc pressure for no clarity gain.
    /// </summary>
    public sealed class FixOutcome
    {
        public int FixedCount;
        public int FailCount;
        public int ReloadOk;
        public int ReloadFail;
        public int EntitiesReversed;
        public string FontMapError;
        public int SkippedAlreadyFixed;
        public StringBuilder Errors { get; } = new StringBuilder();

        public Dictionary<string, int> EntityHistogram { get; }           // block-name → reversed-entity count, OrdinalIgnoreCase
            = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds null until NoteFailure first receives non-blank text.
        /// </summary>
        public string FirstFailureReason;                                  // null = no failure; otherwise first non-empty failure text seen

        public bool AnyBackupSaved;

        public bool AnyDataLoss;

        /// <summary>True when FailCount == 0 AND ReloadFail == 0. ReloadFail being
        /// non-zero (a reload couldn't complete) is treated as partial-success: the user
        /// should know to reload manually, but the file-level fix is intact.</summary>
        public bool IsClean => FailCount == 0 && ReloadFail == 0;

        /// <summary>Block name with the most reversed-entity wins (max count).
        /// OrdinalIgnoreCase comparison so names differing only in case merge.
        /// Returns null when the histogram is empty.</summary>
        public string TopEntityType()
        {
            if (EntityHistogram.Count == 0) return null;
            string top = null;
            // Starting below zero lets a block whose only count is zero still be chosen, so a
            // non-empty histogram always yields a non-null name.
            int best = -1;
            foreach (var kv in EntityHistogram)
            {
                // Strict greater-than means a tie keeps whichever key the dictionary enumerated
                // first, and Dictionary enumeration order is not guaranteed, so ties have no
                // stable winner.
                if (kv.Value > best) { best = kv.Value; top = kv.Key; }
            }
            return top;
        }

        /// <summary>Records a non-empty failure reason — keeps the FIRST seen so the
        /// mono top-line shows "first / total" rather than the last one (which is
        /// usually a downstream cascade of the first). Ignores null/empty/whitespace.</summary>
        public void NoteFailure(string reason)
        {
            // Only the first non-blank reason is kept; later calls never overwrite it, even if the
            // first was vague.
            if (FirstFailureReason == null && !string.IsNullOrWhiteSpace(reason))
            {
                FirstFailureReason = reason;
            }
        }

        /// <summary>Merges the result of one per-file fix into this batch. Handles
        /// null byType gracefully.</summary>
        public void Accumulate(int entitiesReversed, IReadOnlyDictionary<string, int> byType)
        {
            // The total is added before the null check, so a null byType still counts its reversed
            // entities.
            EntitiesReversed += entitiesReversed;
            if (byType == null) return;
            foreach (var kv in byType)
            {
                // Keys merge case-insensitively through the histogram's comparer, so "Door" and
                // "DOOR" from different files add into one entry that keeps the first spelling
                // seen.
                if (!EntityHistogram.TryGetValue(kv.Key, out var existing))
                {
                    EntityHistogram[kv.Key] = kv.Value;
                }
                else
                {
                    // The sum is unchecked, so two very large counts would wrap negative instead
                    // of throwing.
                    EntityHistogram[kv.Key] = existing + kv.Value;
                }
            }
        }
    }
}
