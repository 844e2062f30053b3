using System.Collections.Generic;

namespace Garvavel.DwgEngine.SelfCheck;

/// <summary>Where a record's bits sit, and which spans the editor is allowed to write.</summary>
internal sealed class RecordLayout
{
    public string? Error;
    public int Type;
    public long Total, HandleStart, MainEnd;
    public bool StrFlag;
    public long StrStart, StrEnd;
    public int StringCount;
    /// <summary>
    /// Offsets are -1 while the value or text span has not been located.
    /// </summary>
    public long ValS = -1, ValE = -1, TextEnd = -1;
    public int TextFlags = -1;
    /// <summary>(span bits [start,end), role) — what the writer may and what it must never touch.</summary>
    public readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, long[]>> Spans = new();
}
