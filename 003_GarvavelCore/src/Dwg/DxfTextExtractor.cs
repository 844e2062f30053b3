/*
 * Reads the text-bearing entities of a DXF file into a flat list of entries, together with the
 * drawing's unit setting and a factor for converting those units to feet. TryExtract first rejects
 * unreadable, binary DWG or other non-DXF inputs with a short reason code, then opens the file for
 * shared reading, parses it, and hands the parsed file to Build. Build walks the top-level
 * entities and then every block's entities, and AppendIfText keeps TEXT, MTEXT, attribute and
 * attribute-definition entities with non-blank text. Any I/O, access or parse failure is logged
 * and turned into a null result with a reason instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IxMilia.Dxf;
using IxMilia.Dxf.Blocks;
using IxMilia.Dxf.Entities;
using DxfEntity = IxMilia.Dxf.Entities.DxfEntity;

namespace Garvavel.Core.Dwg {
    /// <summary>TEXT/MTEXT/attribute entries extracted from a DXF, with the drawing's units.</summary>
    public sealed class DxfTextScan {
        public DxfTextScan(IReadOnlyList<DxfTextEntry> entries, DxfUnits drawingUnits) {
            Entries = entries;
            DrawingUnits = drawingUnits;
        }

        public IReadOnlyList<DxfTextEntry> Entries {
            get;
        }

        public DxfUnits DrawingUnits {
            get;
        }

        /// <summary>Multiplier from this drawing's units to feet.</summary>
        public double UnitsToFeet => UnitsToFeetFactor(DrawingUnits);

        /// <summary>
        /// For example, Millimeters gives 1/304.8, so 3048 drawing units become 10 feet; Meters
        /// gives about 3.2808. Any unit not listed, including unitless drawings, falls to the
        /// default and is treated as feet.
        /// </summary>
        private static double UnitsToFeetFactor(DxfUnits u) {
            switch (u) {
                case DxfUnits.Inches: return 1.0 / 12.0;
                case DxfUnits.Feet: return 1.0;
                case DxfUnits.Miles: return 5280.0;
                case DxfUnits.Millimeters: return 1.0 / 304.8;
                case DxfUnits.Centimeters: return 1.0 / 30.48;
                case DxfUnits.Meters: return 1.0 / 0.3048;
                case DxfUnits.Kilometers: return 1000.0 / 0.3048;
                case DxfUnits.Microinches: return 1.0 / (12.0 * 1_000_000.0);
                case DxfUnits.Mils: return 1.0 / (12.0 * 1000.0);
                case DxfUnits.Yards: return 3.0;
                case DxfUnits.Angstroms: return 1e-10 / 0.3048;
                case DxfUnits.Nanometers: return 1e-9 / 0.3048;
                case DxfUnits.Microns: return 0.000001 / 0.3048;
                case DxfUnits.Decimeters: return 0.1 / 0.3048;
                case DxfUnits.Decameters: return 10.0 / 0.3048;
                case DxfUnits.Hectometers: return 100.0 / 0.3048;
                case DxfUnits.Gigameters: return 1_000_000_000.0 / 0.3048;
                case DxfUnits.AstronomicalUnits: return 149_597_870_700.0 / 0.3048;
                case DxfUnits.LightYears: return 9_460_730_472_580_800.0 / 0.3048;
                case DxfUnits.Parsecs: return 30_860_000_000_000_000.0 / 0.3048;
                default: return 1.0;
            }
        }
    }

    /// <summary>
    /// IxMilia.Dxf parses the DXF into managed objects whose
    /// <c>Value</c>/<c>Text</c> are already Unicode, so extraction simply reads
    /// them. The parse is TOLERANT: malformed/unsupported files come
    /// back as a null scan with a reason, never a throw.
    /// </summary>
    public sealed class DxfTextExtractor {
        /// <summary>
        /// Runs once before the first use of the class, so the encoding registration is done before
        /// any DXF is loaded.
        /// </summary>
        static DxfTextExtractor() {
            GarvavelEncodings.EnsureRegistered();
        }

        /// <summary>Wrapper over <see cref="TryExtract(DwgScanResult, out string)"/> that discards the failure reason.</summary>
        public DxfTextScan Extract(DwgScanResult scan) => this.TryExtract(scan, out _);

        /// <summary>
        /// TOLERANT extraction. Never throws for a malformed/unsupported file: returns
        /// null with a concrete <paramref name="failureReason"/>. Reads may be shared with
        /// a live AutoCAD, so FileNotFound is absorbed into the tolerant error-out path.
        /// </summary>
        public DxfTextScan? TryExtract(DwgScanResult scan, out string? failureReason) {
            // Cleared first so that a successful parse returns with a null reason.
            failureReason = null;
            // A null scan is treated as a caller error and throws, unlike every file-level problem
            // below, which returns null.
            if (scan == null) {
                throw new ArgumentNullException(nameof(scan));
            }
            // An unreadable scan reports "source_missing" when the file is absent and
            // "format_unknown" when it exists but could not be identified.
            if (!scan.IsReadable) {
                failureReason = scan.SourceExists ? "format_unknown" : "source_missing";
                return null;
            }

            // Binary DWG is not read here; this text reader handles DXF only.
            if (scan.Format == DwgFileFormat.Dwg) {
                failureReason = "dwg_binary_deferred";
                return null;
            }
            if (scan.Format != DwgFileFormat.Dxf) {
                failureReason = "format_unsupported";
                return null;
            }

            var path = scan.Link.SourcePath;
            try {
                // FileShare.ReadWrite lets the open succeed while another process holds the file
                // open for writing; the stream is disposed as soon as Build returns or the load
                // throws.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    return Build(DxfFile.Load(fs));
                }
            }
            catch (IOException ioEx) {
                failureReason = "io:" + ioEx.GetType().Name + ":" + ioEx.Message;
                Garvavel.Core.Diagnostics.Diag.Error("fix_text", "scan", Garvavel.Core.Diagnostics.DiagReason.read_io, ioEx);
                return null;
            }
            catch (UnauthorizedAccessException uEx) {
                failureReason = "access:" + uEx.Message;
                Garvavel.Core.Diagnostics.Diag.Error("fix_text", "scan", Garvavel.Core.Diagnostics.DiagReason.read_access, uEx);
                return null;
            }
            catch (Exception ex) {
                // Malformed / secured / unsupported-version / corrupt-section DXF.
                failureReason = "parse:" + ex.GetType().Name + ":" + ex.Message;
                Garvavel.Core.Diagnostics.Diag.Error("fix_text", "scan", Garvavel.Core.Diagnostics.DiagReason.read_parse, ex);
                return null;
            }
        }

        /// <summary>
        /// Entries come out in a fixed order: top-level entities first, then each block's entities
        /// in block order. Text defined inside a block appears once per block definition, not once
        /// per insert of that block.
        /// </summary>
        private static DxfTextScan Build(DxfFile file) {
            var entries = new List<DxfTextEntry>();

            foreach (var entity in file.Entities) {
                AppendIfText(entries, entity);
            }
            foreach (var block in file.Blocks) {
                foreach (var entity in block.Entities) {
                    AppendIfText(entries, entity);
                }
            }

            // Units come from the header's default drawing units, which feed UnitsToFeet.
            return new DxfTextScan(entries, file.Header.DefaultDrawingUnits);
        }

        /// <summary>
        /// Entity types with no matching case are silently skipped, as is any text entity whose
        /// value is null, empty or whitespace only. Rotations are stored in degrees and converted
        /// here to radians, e.g. 90 becomes π/2 ≈ 1.5708.
        /// </summary>
        private static void AppendIfText(List<DxfTextEntry> sink, DxfEntity entity) {
            switch (entity) {
                case DxfText t when !string.IsNullOrWhiteSpace(t.Value):
                    sink.Add(new DxfTextEntry(
                        t.Value,
                        t.Location.X,
                        t.Location.Y,
                        t.Location.Z,
                        t.TextHeight,
                        t.Rotation * Math.PI / 180.0,
                        t.Layer,
                        t.TextStyleName));
                    break;
                // An insert contributes no entry of its own; each attached attribute is passed
                // back through this method and lands in the DxfAttribute case.
                case DxfInsert ins:
                    foreach (var att in ins.Attributes) {
                        AppendIfText(sink, att);
                    }
                    break;
                case DxfMText m when !string.IsNullOrWhiteSpace(m.Text):
                    // MTEXT uses its insertion point and initial text height where the other types
                    // use location and text height.
                    sink.Add(new DxfTextEntry(
                        m.Text,
                        m.InsertionPoint.X,
                        m.InsertionPoint.Y,
                        m.InsertionPoint.Z,
                        m.InitialTextHeight,
                        m.RotationAngle * Math.PI / 180.0,
                        m.Layer,
                        m.TextStyleName));
                    break;
                case DxfAttribute a when !string.IsNullOrWhiteSpace(a.Value):
                    sink.Add(new DxfTextEntry(
                        a.Value,
                        a.Location.X,
                        a.Location.Y,
                        a.Location.Z,
                        a.TextHeight,
                        a.Rotation * Math.PI / 180.0,
                        a.Layer,
                        a.TextStyleName));
                    break;
                // Attribute definitions are kept too, with their default value as the text.
                case DxfAttributeDefinition ad when !string.IsNullOrWhiteSpace(ad.Value):
                    sink.Add(new DxfTextEntry(
                        ad.Value,
                        ad.Location.X,
                        ad.Location.Y,
                        ad.Location.Z,
                        ad.TextHeight,
                        ad.Rotation * Math.PI / 180.0,
                        ad.Layer,
                        ad.TextStyleName));
                    break;
            }
        }
    }
}
