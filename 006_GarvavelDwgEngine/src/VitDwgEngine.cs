using System;
using System.Collections.Generic;
using System.IO;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Dwg;
using Garvavel.DwgEngine.Container;
using Garvavel.DwgEngine.ContainerLegacy;
using Garvavel.DwgEngine.Dxf;
using Garvavel.DwgEngine.Edits;

namespace Garvavel.DwgEngine
{
    public sealed class DwgUnsupportedException : Exception
    {
        public DwgUnsupportedException(string message) : base(message) { }
    }

    public static class DwgContainer
    {
        /// <summary>Open a .dwg container. Version chosen by the 6-byte magic.</summary>
        public static IDwgContainer Open(string path)
        {
            // The first 6 bytes are read as ASCII and matched exactly; a file under 6 bytes throws
            // DwgUnsupportedException.
            string ver = ReadVersion(path);
            switch (ver)
            {
                case "AC1018":
                case "AC1024":
                case "AC1027":
                case "AC1032":
                    return Ac18Container.Open(path);
                case "AC1021":
                case "AC1015":
                    return LegacyContainer.Open(path);
                default:
                    throw new DwgUnsupportedException(
                        "unsupported DWG version " + ver);
            }
        }

        public static string ReadVersion(string path)
        {
            var head = new byte[6];
            using (var fs = new FileStream(path, FileMode.Open,
                                           FileAccess.Read, FileShare.Read))
            {
                if (fs.Read(head, 0, 6) != 6)
                    throw new DwgUnsupportedException("file shorter than 6 bytes");
            }
            return System.Text.Encoding.ASCII.GetString(head);
        }
    }

    /// <summary>
    /// Public entry points of the from-scratch engine: DWG → DXF export and
    /// DWG text-edit commits.
    /// </summary>
    public static class VitDwgEngine
    {
        /// <summary>
        /// Translate a DWG into a text-view DXF. The reader runs fail-safe, so a
        /// damaged record does not abort the whole read; a read that still fails
        /// surfaces as <see cref="DwgUnsupportedException"/>.
        /// </summary>
        // A read of a malformed object can throw anything (NullReferenceException,
        // IndexOutOfRange, ...); anything unexpected is re-thrown as DwgUnsupportedException.
        public static void ExportDxf(string srcDwg, string dstDxf)
        {
            if (string.IsNullOrEmpty(srcDwg)) throw new ArgumentException("srcDwg", nameof(srcDwg));
            if (string.IsNullOrEmpty(dstDxf)) throw new ArgumentException("dstDxf", nameof(dstDxf));
            if (!File.Exists(srcDwg)) throw new FileNotFoundException("DWG not found", srcDwg);

            ACadSharp.CadDocument doc;
            try
            {
                // Failsafe: a damaged or unhandled record does not abort the whole read.
                var cfg = new ACadSharp.IO.DwgReaderConfiguration
                {
                    Failsafe = true,
                    KeepUnknownEntities = false
                };
                using (var fs = new FileStream(srcDwg, FileMode.Open,
                                               FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new ACadSharp.IO.DwgReader(fs, null)
                                    { Configuration = cfg }
                                   )
                {
                    doc = reader.Read();
                }
            }
            catch (Exception ex)
            {
                // An unsupported DWG/object must surface as a managed exception for
                // the caller to fail cleanly.
                throw new DwgUnsupportedException("DwgReader failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            // The DXF is written to a temporary file first, so a failed export never leaves a
            // half-written file at dstDxf.
            string tmp = dstDxf + ".vit-tmp";
            try
            {
                using (var fs = new FileStream(tmp, FileMode.Create,
                                               FileAccess.Write, FileShare.None))
                    TextViewDxfExporter.Write(doc, fs);
                // File.Move on this framework will not overwrite, so the old file is deleted
                // first; a failure between the two leaves no output.
                if (File.Exists(dstDxf)) File.Delete(dstDxf);
                File.Move(tmp, dstDxf);
            }
            finally
            {
                // Cleanup failures are swallowed so they cannot hide the exception of the write.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// Commit DWG text edits from <paramref name="plan"/> to <paramref name="dstDwg"/>
        /// without an AutoCAD-side save.
        /// </summary>
        public static ApplyResult ApplyPlan(string srcDwg, IReadOnlyList<DwgTextEdit> plan, string dstDwg)
        {
            return PlanApplier.Apply(srcDwg, plan, dstDwg, forceRebuild: false);
        }

        public static ApplyResult ApplyPlan(string srcDwg, IReadOnlyList<DwgTextEdit> plan, string dstDwg,
                                            bool forceRebuild)
        {
            return PlanApplier.Apply(srcDwg, plan, dstDwg, forceRebuild);
        }

        /// <summary>Object classes exempted from the full self-check's "changed
        /// elsewhere" rule; empty when the last apply did not run that check.</summary>
        public static IReadOnlyList<string> LastExempt
        {
            // A null list is reported as empty.
            get { return PlanApplier.LastExempt ?? Array.Empty<string>(); }
        }

        public static string LastFullRead { get { return PlanApplier.LastFullRead; } }

        public static SelfCheckReport LastSelfCheck { get { return PlanApplier.LastReport; } }

        /// <summary>Builds the self-check report on demand.</summary>
        public static SelfCheckReport SelfCheck(string srcDwg, string dstDwg,
                                                IReadOnlyList<DwgTextEdit> plan)
        {
            return Garvavel.DwgEngine.SelfCheck.SelfChecker.Run(srcDwg, dstDwg, plan);
        }
    }
}
