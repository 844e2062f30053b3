/*
 * Scans the drawing links a provider returns, checks that each file exists, and classifies it as
 * DWG, DXF or unknown from its first bytes. If the header gives no answer, or the file can't be
 * read, it falls back to the file extension. Scan calls DetectFormat only for paths that exist. IO
 * and access errors are passed to Diag.Error and then handled by the extension check. The file
 * also defines a read-only result type for a reverse operation, whose list properties are never
 * null.
 */
using System.Collections.Generic;
using System;
using System.IO;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Dwg
{
    /// <summary>
    /// Scans external AutoCAD drawings referenced from a document without opening them.
    /// The DWG binary/DXF detection lives in <see cref="DwgLinkScanner.DetectFormat"/>.
    /// </summary>
    public sealed class DwgLinkScanner
    {
        /// <summary>
        /// Source of links, asked again on each Scan call; the constructor rejects null, so it is
        /// never null afterwards.
        /// </summary>
        private readonly IDwgLinkProvider _provider;

        public DwgLinkScanner(IDwgLinkProvider provider)
        {
            _provider = provider ?? throw new System.ArgumentNullException(nameof(provider));
        }

        /// <summary>
        /// Resolves each DWG reference, checks that its file exists on disk and detects
        /// whether it is a real DWG binary or a DXF.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<DwgScanResult> Scan()
        {
            System.Collections.Generic.IReadOnlyList<DwgLink> links = _provider.GetDwgLinks();
            // One result per link, in provider order, including links whose file is missing.
            System.Collections.Generic.List<DwgScanResult> results = new System.Collections.Generic.List<DwgScanResult>(links.Count);
            foreach (DwgLink link in links)
            {
                // Blank or whitespace paths count as missing without touching the file system, so
                // DetectFormat never receives them.
                bool exists = !string.IsNullOrWhiteSpace(link.SourcePath) && System.IO.File.Exists(link.SourcePath);
                // The null-forgiving operator holds because exists is false whenever SourcePath is
                // null.
                DwgFileFormat format = exists ? DetectFormat(link.SourcePath!) : DwgFileFormat.Unknown;
                results.Add(new DwgScanResult(link, exists, format));
            }

            return results;
        }

        /// <summary>
        /// Detects from the file header whether a drawing is a DXF or a real DWG binary,
        /// falling back to the file extension.
        /// </summary>
        internal static DwgFileFormat DetectFormat(string path)
        {
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Stream.Read may return fewer bytes than asked for, so each check below is
                    // guarded by the count actually read.
                    byte[] header = new byte[22];
                    int read = stream.Read(header, 0, header.Length);
                    // StartsWithAscii looks at the whole buffer, not the bytes read, so the read
                    // >= 18 guard keeps zero-filled tail bytes out of the match.
                    if (read >= 18 && StartsWithAscii(header, "AutoCAD Binary DXF"))
                    {
                        return DwgFileFormat.Dxf;
                    }

                    // Matches "AC" followed by four digits, e.g. "AC1032" gives Dwg, while "ACAD"
                    // fails the digit checks.
                    if (read >= 6 && header[0] == (byte)'A' && header[1] == (byte)'C' && IsDigit(header[2]) && IsDigit(header[3]) && IsDigit(header[4]) && IsDigit(header[5]))
                    {
                        return DwgFileFormat.Dwg;
                    }

                    // Tried last, because a leading '0' is the weakest sign.
                    if (LooksLikeAsciiDxf(header, read))
                    {
                        return DwgFileFormat.Dxf;
                    }
                }
            }
            catch (System.IO.IOException ex)
            {
                // Only IO and access errors are caught here; any other exception from opening or
                // reading propagates to the caller.
                Diag.Error("fix_text", "scan", DiagReason.scan_io, ex, null);
            }
            catch (System.UnauthorizedAccessException ex)
            {
                Diag.Error("fix_text", "scan", DiagReason.scan_io, ex, null);
            }

            // Reached when no header check matched or reading failed; a path with no extension
            // ends at Unknown.
            string extension = System.IO.Path.GetExtension(path);
            if (extension.Equals(".dxf", StringComparison.OrdinalIgnoreCase))
            {
                return DwgFileFormat.Dxf;
            }

            if (extension.Equals(".dwg", StringComparison.OrdinalIgnoreCase))
            {
                return DwgFileFormat.Dwg;
            }

            return DwgFileFormat.Unknown;
        }

        private static bool StartsWithAscii(byte[] buffer, string ascii)
        {
            // With the 22-byte header and the 18-character signature, this guard never trips.
            if (buffer.Length < ascii.Length)
            {
                return false;
            }

            for (int i = 0; i < ascii.Length; i++)
            {
                if (buffer[i] != (byte)ascii[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsDigit(byte b)
        {
            return b >= (byte)'0' && b <= (byte)'9';
        }

        private static bool LooksLikeAsciiDxf(byte[] buffer, int length)
        {
            int i = 0;
            // Skips spaces, tabs, CR and LF. For example, "  0\r\n" stops at i=2 on '0' and
            // returns true, while an empty or all-whitespace read returns false.
            while (i < length && (buffer[i] == 0x20 || buffer[i] == 0x09 || buffer[i] == 0x0D || buffer[i] == 0x0A))
            {
                i++;
            }

            return i < length && buffer[i] == (byte)'0';
        }
    }

    public sealed class DwgReverseResult
    {
        /// <summary>
        /// Null collection arguments become empty arrays, so consumers can enumerate them without
        /// null checks.
        /// </summary>
        public DwgReverseResult(string dwgPath, int entitiesFound, int reversed, string? backupPath, string? error, IReadOnlyList<string>? xrefPaths = null, IReadOnlyList<string>? shxFonts = null, bool dataLossDetected = false, IReadOnlyCollection<string>? hebrewEvidenceFontStems = null)
        {
            DwgPath = dwgPath;
            EntitiesFound = entitiesFound;
            Reversed = reversed;
            BackupPath = backupPath;
            Error = error;
            XrefPaths = xrefPaths ?? Array.Empty<string>();
            ShxFonts = shxFonts ?? Array.Empty<string>();
            DataLossDetected = dataLossDetected;
            HebrewEvidenceFontStems = hebrewEvidenceFontStems ?? Array.Empty<string>();
        }

        public string DwgPath { get; }

        public int EntitiesFound { get; }

        public int Reversed { get; }

        public string? BackupPath { get; }

        public string? Error { get; }

        /// <summary>
        /// Depends only on Error, so a result with zero entities reversed still counts as a
        /// success.
        /// </summary>
        public bool Success => Error == null;

        public IReadOnlyList<string> ShxFonts { get; }

        public bool DataLossDetected { get; }

        public IReadOnlyList<string> XrefPaths { get; }

        public IReadOnlyCollection<string> HebrewEvidenceFontStems { get; }
    }
}
