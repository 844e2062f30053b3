/*
 * Collects the self-check outcome: a pass flag, the version match, counts of each kind of
 * difference, unexpectedly added handles and detail lines. Both lists start empty.
 */
using System.Collections.Generic;

namespace Garvavel.DwgEngine
{
    public sealed class SelfCheckReport
    {
        public bool Pass;
        public bool VersionSame;
        public int LostHandles;
        public int ChangedUntouchedRecords;
        public int ChangedUntouchedSections;
        public int EditMismatches;
        public int ChecksumFailures;
        public int VanillaReaderDiffs;
        public List<ulong> UnexpectedAdded = new List<ulong>();
        public List<string> Details = new List<string>();
    }
}
