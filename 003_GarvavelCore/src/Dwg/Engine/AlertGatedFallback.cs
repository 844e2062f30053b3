/*
 * Wraps another reverser so that reversing and DXF export both first run a one-time probe. If the
 * probe reports the alert condition, every call returns AlertError instead of reaching the inner
 * reverser. The probe result is cached in AlertSeen after the first Gate call, so later calls
 * never probe again.
 */
using System;
using Garvavel.Core.Dwg;

namespace Garvavel.Core.Dwg.Engine
{
    public sealed class AlertGatedFallback : IDwgReverser, IDwgDxfExporter
    {
        private readonly IDwgReverser _inner;
        private readonly Func<bool> _probeIsAlert;
        /// <summary>
        /// Set before the probe runs, so a probe that throws still counts as done and is never
        /// retried; its failure is treated as no alert.
        /// </summary>
        private bool _probed;

        public AlertGatedFallback(IDwgReverser inner, Func<bool> probeIsAlert)
        {
            _inner = inner ?? throw new ArgumentNullException("inner");
            _probeIsAlert = probeIsAlert ?? throw new ArgumentNullException("probeIsAlert");
        }

        public bool AlertSeen { get; private set; }

        public bool Probed { get { return _probed; } }

        public static string AlertError
        {
            get
            {
                return "AutoCAD נמצא במחשב אבל עוד לא הופעל. פתח את AutoCAD פעם אחת, התחבר "
                     + "או התחל ניסיון עד שנפתח שרטוט ריק, ואז הרץ שוב תיקון טקסט. [acad_alert]";
            }
        }

        public DwgReverseResult Reverse(string dwgPath, string tempDir = null)
        {
            // The zero counts and false flag mark a result that did no work; it carries only the
            // path and AlertError.
            if (Gate()) return new DwgReverseResult(dwgPath, 0, 0, null, AlertError, null, null, false, null);
            return _inner.Reverse(dwgPath, tempDir);
        }

        public string ExportToDxf(string dwgPath, out string error)
        {
            if (Gate()) { error = AlertError; return null; }
            // Export is forwarded only when the inner reverser also implements IDwgDxfExporter;
            // otherwise a fixed error is returned.
            IDwgDxfExporter ex = _inner as IDwgDxfExporter;
            if (ex != null) return ex.ExportToDxf(dwgPath, out error);
            error = "DWG to DXF export is not available on this path";
            return null;
        }

        private bool Gate()
        {
            if (!_probed)
            {
                _probed = true;
                try { AlertSeen = _probeIsAlert(); }
                catch { AlertSeen = false; }
            }
            return AlertSeen;
        }
    }
}
