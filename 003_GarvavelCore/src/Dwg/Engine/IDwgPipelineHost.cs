namespace Garvavel.Core.Dwg.Engine
{
    /// <summary>The DWG pipeline steps a host performs.</summary>
    public interface IDwgPipelineHost
    {
        /// <summary>Converts a DWG to DXF.</summary>
        bool DwgToDxf(string dwgPath, string dxfPath, out string error);

        /// <summary>Applies an edit plan to a DWG and saves the result.</summary>
        bool ApplyEdits(string dwgPath, string planPath, string outDwgPath, out string error);
    }
}
