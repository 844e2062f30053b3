using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Dwg.Engine;
using Garvavel.Core.I18n;

namespace Garvavel.Core.Dwg
{
    public static class DwgConverterSelector
    {
        /// <summary>
        /// A host executable that exists on disk always wins over accore; an accore path is not
        /// checked for existence.
        /// </summary>
        public static DwgConverterKind Choose(string accorePath, string engineHostExe)
        {
            if (!string.IsNullOrWhiteSpace(engineHostExe) && File.Exists(engineHostExe))
                return DwgConverterKind.Engine;
            if (string.IsNullOrWhiteSpace(accorePath))
                return DwgConverterKind.None;
            return DwgConverterKind.Accore;
        }
    }

    // Layers in an engine-written DXF that carry a true color (420) but sit at ACI 7 get group 62 set to the nearest index color.
    public static class LayerTrueColorFixup
    {
        /// <summary>
        /// The 420 value is read as blue in the high byte, so its bytes are swapped before the
        /// palette lookup.
        /// </summary>
        public const bool EngineWrites420AsBgr = true;

        // Streams a copy of the DXF in which every layer whose 62 is 7 or -7 and that carries a 420 has its 62 replaced by the
        // nearest ACI index of that color, keeping the sign; all other bytes are the source verbatim.
        public static Stream Open(string dxfPath, bool engineDxf, out int corrected)
        {
            corrected = 0;
            // A non-engine DXF is returned unchanged and corrected stays 0.
            if (!engineDxf) return new FileStream(dxfPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // Code page 28591 maps each byte to one char and back, so offsets in the string equal
            // byte offsets and unpatched bytes survive exactly.
            Encoding latin1 = Encoding.GetEncoding(28591);
            using (FileStream src = new FileStream(dxfPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The layer table is found with a forward scan from the START of the text.
                // Start with a bounded head; when that head holds no terminating ENDTAB, the layer table may sit BEYOND it on a very large drawing.
                long total = src.Length;
                // First read is at most 4 MiB, e.g. a 20 MiB file is read as 4 MiB, then 16, then
                // all 20 until the layer ENDTAB is found.
                long head = Math.Min(total, 4 * 1024 * 1024L);
                string t = null;
                List<Patch> patches;
                int n;
                byte[] raw;
                bool tableDone;
                while (true)
                {
                    src.Position = 0;
                    raw = new byte[head];
                    n = 0;
                    while (n < raw.Length)
                    {
                        int read = src.Read(raw, n, raw.Length - n);
                        if (read <= 0) break;
                        n += read;
                    }
                    // The binary DXF sentinel starts with "AutoCAD Binary DXF"; such a file gets
                    // no patches.
                    if (n >= 18 && raw[0] == (byte)'A' && raw[1] == (byte)'u' && raw[2] == (byte)'t' && raw[8] == (byte)'B' && raw[9] == (byte)'i')
                    {
                        // binary DXF is not text, so it is passed through unchanged
                        patches = new List<Patch>();
                        break;
                    }
                    t = latin1.GetString(raw, 0, n);
                    patches = FindPatches(t, out tableDone);
                    // Stops when the layer table closed inside the head or the whole file has been
                    // read.
                    if (tableDone || head >= total) break;
                    head = Math.Min(total, head * 4);
                }
                if (patches.Count > 0)
                {
                    // The patched copy lives in a temp file that DeleteOnClose removes when the
                    // caller disposes the returned stream.
                    string tmp = Path.Combine(Path.GetTempPath(), "vitctb_tc_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".dxf");
                    FileStream o = new FileStream(tmp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose);
                    try
                    {
                        StringBuilder rest = new StringBuilder(t.Length);
                        int pos = 0;
                        foreach (Patch p in patches)
                        {
                            // Patches are in ascending file order from a forward scan, so copying
                            // the gaps between them rebuilds the text.
                            rest.Append(t, pos, p.Start - pos).Append(p.Text);
                            pos = p.End;
                        }
                        rest.Append(t, pos, t.Length - pos);
                        byte[] patched = latin1.GetBytes(rest.ToString());
                        o.Write(patched, 0, patched.Length);
                        // latin-1 maps each byte to one character, so the bytes past what was read follow unchanged
                        src.Position = n;
                        src.CopyTo(o, 81920);
                        o.Position = 0;
                        corrected = patches.Count;
                        // The caller owns the returned stream and must dispose it.
                        return o;
                    }
                    catch
                    {
                        o.Dispose();
                        throw;
                    }
                }
            }

            // With no patch, the source file is reopened as it is.
            return new FileStream(dxfPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        // The TABLES section is text: `0/LAYER` followed by its group codes, terminated by `0/ENDTAB`.
        // Code/value lines are read as PAIRS in stream order. `tableDone` is true once the layer ENDTAB has been seen.
        internal struct Patch
        {
            public readonly int Start;    // [Start,End): raw slice of group-62's VALUE LINE
            public readonly int End;
            public readonly string Text;
            public Patch(int s, int e, string t) { Start = s; End = e; Text = t; }
        }

        /// <summary>
        /// Collects one patch per layer entry whose first 62 is ±7 and whose first 420 maps to some
        /// other index.
        /// </summary>
        private static List<Patch> FindPatches(string t, out bool tableDone)
        {
            tableDone = false;
            var patches = new List<Patch>();
            int pos = 0;
            int n = t.Length;
            bool inTables = false;
            bool inLayer = false;
            // group-62 value span [v62Start, v62End) of the current LAYER entry, which a patch replaces
            int v62Start = -1, v62End = -1;
            int v62 = 0;
            bool has62 = false, has420 = false;
            int v420 = 0;

            void Flush()
            {
                if (!has62 || !has420) return;
                int abs = Math.Abs(v62);
                // only a layer left at ACI 7 is rewritten; the sign (layer off) is kept
                if (abs != 7) return;
                int bgr = v420 & 0xFFFFFF;
                // Swaps red and blue, e.g. 0x0000FF as BGR becomes 0xFF0000 as ARGB red.
                int argb = ((bgr & 0xFF) << 16) | (bgr & 0xFF00) | ((bgr >> 16) & 0xFF);
                int target = AciPalette.NearestIndex(argb);
                // A colour nearest to 7 needs no rewrite.
                if (target == 7) return;
                // Keeps the sign, e.g. 62 of -7 with a red 420 becomes -1 if index 1 is nearest.
                patches.Add(new Patch(v62Start, v62End, (v62 < 0 ? "-" : "") + target.ToString(CultureInfo.InvariantCulture)));
            }

            while (pos < n)
            {
                // read the code line and the value line before the tag decides anything
                int codeStart = pos;
                int codeEnd = LineEnd(t, codeStart, n);
                int valStart = NextLine(t, codeEnd, n);
                // A code line with no value line after it ends the scan.
                if (valStart >= n) break;                       // unpaired trailing code - nothing following it
                int valEnd = LineEnd(t, valStart, n);
                pos = NextLine(t, valEnd, n);

                string codeTok = t.Substring(codeStart, codeEnd - codeStart).Trim();
                if (codeTok == "0")
                {
                    String val = t.Substring(valStart, valEnd - valStart).Trim();
                    // A layer entry is only judged when the next 0 code closes it, since 62 and
                    // 420 may come in either order.
                    if (inLayer) Flush();                       // the next 0 closes the LAYER entry
                    inLayer = false;
                    if (inTables && val == "LAYER") { inLayer = true; has62 = false; has420 = false; v62Start = -1; }
                    else if (inTables && val == "ENDTAB") { tableDone = true; break; }
                    else if (val == "TABLE")
                    {
                        int vStart = pos;
                        int vEnd = LineEnd(t, vStart, n);
                        int nxt = NextLine(t, vEnd, n);
                        if (nxt < n && t.Substring(vStart, vEnd - vStart).Trim() == "2")
                        {
                            int v2End = LineEnd(t, nxt, n);
                            inTables = t.Substring(nxt, v2End - nxt).Trim() == "LAYER";
                        }
                    }
                }
                else if (inLayer)
                {
                    // Only the first 62 and 420 of an entry count; unparsable values are ignored.
                    if (codeTok == "62" && !has62)
                    {
                        int v;
                        if (int.TryParse(t.Substring(valStart, valEnd - valStart).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                        {
                            has62 = true; v62 = v; v62Start = valStart; v62End = valEnd;
                        }
                    }
                    else if (codeTok == "420" && !has420)
                    {
                        int v;
                        if (int.TryParse(t.Substring(valStart, valEnd - valStart).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                        { has420 = true; v420 = v; }
                    }
                }
            }
            return patches;
        }

        // A line is its run of characters up to CR or LF.
        // These scan until they hit the terminator themselves ("to EOF if none").
        private static int LineEnd(string t, int from, int n)
        {
            int i = from;
            while (i < n && t[i] != '\n' && t[i] != '\r') i++;
            return i;
        }
        // The position right after a terminator: CRLF is one break, and so is a lone CR.
        private static int NextLine(string t, int lineEnd, int n)
        {
            int j = lineEnd;
            if (j < n && t[j] == '\r') j++;
            if (j < n && t[j] == '\n') j++;
            return j;
        }
    }

    public enum DwgFixPassTarget
    {
        ReverseCandidates,
        ShxArchive,
        TextRepair
    }

    public enum DwgFixPassState
    {
        Pending,
        Running,
        Done,
        Skipped,
        Failed
    }
}
