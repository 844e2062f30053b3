/*
 * Picks the DWG reverser to use from the paths given and packages it with its exporter.
 * DwgConverterSelector.Choose decides the kind. For Accore, one DwgReverseService serves as both
 * reverser and exporter. For Engine, an EngineReverseService is built over an engine host, with
 * the accore service, alert-gated when a probe is supplied, as its fallback. Any other kind gives
 * an empty choice with no reverser.
 */
using System;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Dwg;
using Garvavel.Core.State;

namespace Garvavel.Core.Dwg.Engine
{
    public sealed class DwgReverserChoice
    {
        public DwgReverserChoice(DwgConverterKind kind, IDwgReverser reverser, IDwgDxfExporter exporter,
            bool engineHasFallback, AlertGatedFallback fallbackGate = null)
        {
            Kind = kind;
            Reverser = reverser;
            Exporter = exporter;
            EngineHasFallback = engineHasFallback;
            FallbackGate = fallbackGate;
        }

        public DwgConverterKind Kind { get; }

        public IDwgReverser Reverser { get; }

        public IDwgDxfExporter Exporter { get; }

        public bool EngineHasFallback { get; }

        public AlertGatedFallback FallbackGate { get; }

        /// <summary>
        /// True for the Accore and Engine choices; the None choice from Create carries a null
        /// reverser.
        /// </summary>
        public bool CanFixDwg { get { return Reverser != null; } }
    }

    public static class DwgReverserFactory
    {
        public static DwgReverserChoice Create(string accorePath, string engineHostExe, DxfTextReverser reverser,
            IEngineHost engineHostOverride = null, Func<string, bool> fallbackAlertProbe = null)
        {
            if (reverser == null) throw new ArgumentNullException("reverser");
            DwgConverterKind kind = DwgConverterSelector.Choose(accorePath, engineHostExe);

            if (kind == DwgConverterKind.Accore)
            {

                DwgReverseService accore = new DwgReverseService(accorePath, reverser, null, null);
                return new DwgReverserChoice(kind, accore, accore, false);
            }

            if (kind == DwgConverterKind.Engine)
            {

                // A fallback exists only when an accore path was also supplied even though the
                // engine kind was chosen.
                DwgReverseService acadFallback = string.IsNullOrWhiteSpace(accorePath)
                    ? null
                    : new DwgReverseService(accorePath, reverser, null, null);

                AlertGatedFallback gate = null;
                if (acadFallback != null && fallbackAlertProbe != null)
                {
                    // The probe is bound to accorePath so the gate can call it without arguments;
                    // it runs lazily on the gate's first use.
                    gate = new AlertGatedFallback(acadFallback, () => fallbackAlertProbe(accorePath));
                }

                IEngineHost host = engineHostOverride;
                if (host == null) host = new EngineHostClient(engineHostExe);
                // Passes the gate when one was built, otherwise the plain fallback, and null when
                // there is no accore path.
                EngineReverseService engine = new EngineReverseService(host, reverser, (IDwgReverser)gate ?? acadFallback);
                return new DwgReverserChoice(kind, engine, engine, acadFallback != null, gate);
            }

            return new DwgReverserChoice(DwgConverterKind.None, null, null, false);
        }
    }
}
