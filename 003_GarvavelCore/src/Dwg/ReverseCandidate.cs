using System;

namespace Garvavel.Core.Dwg
{
    // One operand position, and whether reversing it is the proposed fix
    // What the text would become if accepted
    public sealed class ReverseCandidate
    {
        /// <summary>
        /// Null texts become empty strings, so Original and Reversed are never null.
        /// </summary>
        public ReverseCandidate(int index, string original, string reversed, bool proposedReverse)
        {
            Index = index;
            Original = original ?? String.Empty;
            Reversed = reversed ?? String.Empty;
            ProposedReverse = proposedReverse;
        }

        public int Index { get; }
        public string Original { get; }
        public string Reversed { get; }
        public bool ProposedReverse { get; }
    }
}
