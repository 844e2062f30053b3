namespace Garvavel.Core.Dwg
{
    /// <summary>
    /// Reverses an already-converted DWG back to a plain AutoCAD DWG.
    /// </summary>
    public interface IDwgReverser
    {
        /// <summary>
        /// Reverses one converted DWG into a plain AutoCAD file.
        /// </summary>
        DwgReverseResult Reverse(string dwgPath, string tempDir = null);
    }
}
