/*
 * Decides from a DWG file's six-byte header and its size whether the engine path can handle it
 * without the accore tool. ReadVersion extracts the header tag. NeedsNoAutocad checks that tag
 * against a per-use whitelist and the DxfOutMaxBytes cap, and CountNeedingNoAutocad tallies the
 * result over many paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Garvavel.Core.Dwg.Engine
{
    public static class EngineCoverage
    {
        /// <summary>
        /// 36 MiB (36 × 1,048,576 bytes); a file larger than this is not counted as engine-capable,
        /// even when its version is whitelisted.
        /// </summary>
        public const long DxfOutMaxBytes = 37748736L;

        public const long ApplyMaxBytes = 201326592L;

        private static readonly string[] FixVersions = { "AC1018", "AC1024", "AC1027", "AC1032" };

        /// <summary>
        /// Differs from FixVersions only by the extra AC1021 tag, so that version qualifies for CTB
        /// use but not for fixing.
        /// </summary>
        private static readonly string[] CtbVersions = { "AC1018", "AC1021", "AC1024", "AC1027", "AC1032" };

        public static string ReadVersion(string dwgPath)
        {
            if (string.IsNullOrWhiteSpace(dwgPath)) return null;
            try
            {
                using (FileStream fs = new FileStream(dwgPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    byte[] head = new byte[6];
                    int at = 0;
                    // Loops because FileStream.Read may return fewer bytes than asked for; a file
                    // shorter than six bytes yields null.
                    while (at < 6)
                    {
                        int n = fs.Read(head, at, 6 - at);
                        if (n <= 0) break;
                        at += n;
                    }
                    if (at < 6) return null;
                    string v = Encoding.ASCII.GetString(head);
                    // Any six bytes not starting with AC10 are treated as not a DWG; for example,
                    // an ASCII DXF beginning with "  0" gives null.
                    return v.StartsWith("AC10", StringComparison.Ordinal) ? v : null;
                }
            }
            catch { return null; }
        }

        public static bool NeedsNoAutocad(string dwgPath, EngineUse use = EngineUse.Fix)
        {
            string v = ReadVersion(dwgPath);
            if (v == null) return false;
            string[] whitelist = use == EngineUse.Fix ? FixVersions : CtbVersions;
            if (Array.IndexOf(whitelist, v) < 0) return false;
            try
            {
                return new FileInfo(dwgPath).Length <= DxfOutMaxBytes;
            }
            catch { return false; }
        }

        public static int CountNeedingNoAutocad(IEnumerable<string> dwgPaths, EngineUse use = EngineUse.Fix)
        {
            int n = 0;
            foreach (string p in dwgPaths) if (NeedsNoAutocad(p, use)) n++;
            return n;
        }
    }
}
