using Garvavel.Core.Dwg;

namespace Garvavel.DwgEngine.Edits
{
    /// <summary>
    /// MTEXT drawing direction (group 72): the accepted values are 1 (left-to-right),
    /// 3 (top-to-bottom) and 5 (by style). Other values are not written.
    /// </summary>
    public static class MTextRuling
    {
        /// <summary>
        /// Only 1, 3 and 5 are accepted; any other value is not written.
        /// </summary>
        public static bool IsValidDirection(int v) => v == 1 || v == 3 || v == 5;
    }

    /// <summary>
    /// TEXT alignment: true when a text with a non-default alignment is set back to the
    /// default (both horizontal and vertical alignment zero), so its alignment point may change.
    /// </summary>
    public static class AlignmentRule
    {
        /// <summary>
        /// True only when a non-default alignment becomes horizontal 0 and vertical 0.
        /// </summary>
        public static bool AlignmentPointMayChange(int oldHoriz, int oldVert,
            int newHoriz, int newVert)
            => (oldHoriz != 0 || oldVert != 0) && newHoriz == 0 && newVert == 0;
    }
}
