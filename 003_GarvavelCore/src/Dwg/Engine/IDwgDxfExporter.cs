namespace Garvavel.Core.Dwg.Engine
{
    /// <summary>Exports a DWG to DXF.</summary>
    public interface IDwgDxfExporter
    {
        /// <summary>Exports the DWG and returns the DXF path; <paramref name="error"/> describes a failure.</summary>
        string ExportToDxf(string dwgPath, out string error);
    }
}
