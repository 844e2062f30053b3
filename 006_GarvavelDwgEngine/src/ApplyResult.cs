/*
 * Carries the outcome of one apply. Skipped, AddedHandles and Rebuilt start empty rather than
 * null, so callers can enumerate them without a check.
 */
using System;
using System.Collections.Generic;

namespace Garvavel.DwgEngine
{
    public sealed class ApplyResult
    {
        public bool Ok;
        public int Applied;
        public string Error;
        public int ExitCode;
        public List<string> Skipped = new List<string>();
        public List<ulong> AddedHandles = new List<ulong>();
        public IReadOnlyList<string> Rebuilt = Array.Empty<string>();
    }
}
