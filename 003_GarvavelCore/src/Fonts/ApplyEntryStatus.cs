/*
 * Six per-entry apply outcomes: three are changes, three are skips.
 */
using System.Runtime.Serialization.Json;

namespace Garvavel.Core.Fonts
{
    public enum ApplyEntryStatus
    {
        Added,
        SkippedAlreadyMapped,
        UpdatedManaged,
        SkippedNoRecommendation,
        Removed,
        SkippedNotManaged,
    }
}
