using System;

namespace Garvavel.Core.Dwg.Engine
{
    /// <summary>
    /// Every dxf-reading caller must close its
    /// world - the closed-world rules
    /// converted THREE useful drawings to failures the day a lost engine meant a live
    /// AutoCAD was being driven. Only the engine export REPORTS it HAPPENED (engineDxf);
    /// a service without the out-channel keeps the old contract and reports false.
    /// </summary>
    public static class DxfExport
    {
        /// <summary>One transaction, one world: the exporter's closed flag and the run's.</summary>
        public static string Export(IDwgDxfExporter exporter, string dwgPath, out string error,
            out bool engineDxf)
        {
            if (exporter == null) throw new ArgumentNullException(nameof(exporter));
            // Only the engine service can say where its DXF came from; every other exporter is
            // reported as non-engine.
            if (exporter is EngineReverseService eng)
                return eng.ExportToDxf(dwgPath, out error, out engineDxf);
            engineDxf = false; // unknown provenance -> not reported as an engine export
            return exporter.ExportToDxf(dwgPath, out error);
        }
    }
}
