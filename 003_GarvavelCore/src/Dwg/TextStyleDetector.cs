/*
 * Reads the text styles of a DXF drawing and collects the SHX font files they reference. TryDetect
 * rejects unreadable files, binary DWG files and other formats with a short reason code, then
 * loads the DXF with IxMilia.Dxf. BuildScan records each style's name, primary font and big font,
 * and adds SHX names to a case-insensitive set. TrueType fonts and the blocklisted file are left
 * out of that set, and a font name without an extension is treated as SHX.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garvavel.Core.Diagnostics;
using IxMilia.Dxf;

namespace Garvavel.Core.Dwg
{
    public sealed class TextStyleDetector
    {
        private static readonly HashSet<string> NonFontShxBlocklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ltypeshp.shx"
        };

        private static readonly HashSet<string> TrueTypeExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".ttf", ".otf", ".ttc"
        };

        static TextStyleDetector()
        {

            // Forces the GarvavelEncodings static constructor, and so its provider registration,
            // to run before DxfFile.Load is used.
            GarvavelEncodings.EnsureRegistered();
        }

        public TextStyleScan Detect(DwgScanResult scan)
        {
            return TryDetect(scan, out _);
        }

        public TextStyleScan TryDetect(DwgScanResult scan, out string failureReason)
        {
            failureReason = null;
            if (scan == null) throw new ArgumentNullException("scan");

            if (!scan.IsReadable)
            {
                // Splits unreadable sources into a missing file and a file that exists but has an
                // unknown format.
                failureReason = scan.SourceExists ? "format_unknown" : "source_missing";
                return null;
            }

            // DWG input is not parsed here; it is refused with "dwg_binary_deferred".
            if (scan.Format == DwgFileFormat.Dwg) { failureReason = "dwg_binary_deferred"; return null; }
            if (scan.Format != DwgFileFormat.Dxf) { failureReason = "format_unsupported"; return null; }

            string path = scan.Link.SourcePath;
            // Failures come back as reason strings prefixed io:, access: or parse: and are logged
            // to Diag; none are rethrown.
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return BuildScan(DxfFile.Load(fs));
                }
            }
            catch (IOException x) { failureReason = "io:" + x.GetType().Name + ":" + x.Message;     Diag.Error("fix_text", "scan", DiagReason.read_io,     x); return null; }
            catch (UnauthorizedAccessException x) { failureReason = "access:" + x.Message;
                                                    Diag.Error("fix_text", "scan", DiagReason.read_access, x); return null; }
            catch (Exception x) { failureReason = "parse:" + x.GetType().Name + ":" + x.Message;
                                                    Diag.Error("fix_text", "scan", DiagReason.read_parse, x); return null; }
        }

        private static TextStyleScan BuildScan(DxfFile file)
        {
            List<TextStyleEntry> entries = new List<TextStyleEntry>();
            HashSet<string> shxSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < file.Styles.Count; i++)
            {
                DxfStyle s = file.Styles[i];
                if (s == null) continue;

                string name = s.Name ?? string.Empty;
                string primary = NullIfEmpty(s.PrimaryFontFileName);


                string big = NullIfEmpty(s.BigFontFileName);

                TextStyleEntry entry = new TextStyleEntry(name, primary, big);
                entries.Add(entry);

                AddIfShx(shxSet, entry.PrimaryFont);
                AddIfShx(shxSet, entry.BigFont);
            }

            // HashSet enumeration order is unspecified, so the order of the SHX list carries no
            // meaning.
            return new TextStyleScan(entries, new List<string>(shxSet));
        }

        private static void AddIfShx(HashSet<string> set, string font)
        {
            string normalized = NormalizeShxName(font);
            if (normalized == null) return;
            // Checked after normalization, so a bare "ltypeshp" without an extension is excluded
            // too.
            if (NonFontShxBlocklist.Contains(normalized)) return;
            set.Add(normalized);
        }

        /// <summary>
        /// Examples: "txt" becomes "txt.shx", "arial.ttf" becomes null, "romans.shx" stays
        /// unchanged, and a name with any other extension, such as ".fnt", is also kept unchanged.
        /// </summary>
        private static string NormalizeShxName(string font)
        {
            if (string.IsNullOrEmpty(font)) return null;
            string ext = Path.GetExtension(font);
            if (!string.IsNullOrEmpty(ext) && TrueTypeExtensions.Contains(ext)) return null;
            if (!string.IsNullOrEmpty(ext)) return font;
            return font + ".shx";
        }

        private static string NullIfEmpty(string s) { return string.IsNullOrEmpty(s) ? null : s; }
    }
}
