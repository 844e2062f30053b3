namespace Garvavel.Core.Ui
{
    /// <summary>
    /// Why a repaint needs RefreshDrawing().
    ///
    /// <c>Editor.Regen()</c> only marks a <b>style sheet</b> for re-render; it does NOT invalidate the
    /// geometry raster. <c>Editor.Invalidate()</c> only marks the screen dirty. The call that actually
    /// re-rasterises geometry to screen is <c>Editor.RefreshDrawing()</c>.
    ///
    /// Gated on the recorder's real output rather than unconditional, so the common 0-edit case (e.g. the
    /// export confirm dialog) does not pay for a full regen.
    ///
    /// Pure + dependency-free so it is unit-testable.
    /// </summary>
    public static class DisplayRefreshRule
    {
        /// <summary>True when a full regen is required to paint the recorded writes.</summary>
        public static bool NeedsRegenerate(int styleWrites) => styleWrites > 0;
    }
}
