/*
 * Checks that an ASCII DXF written by the engine is structurally complete before it is used,
 * returning false with a readable reason otherwise. It walks the file as code/value line pairs.
 * The first pair must open a SECTION, with code 999 comment pairs excepted. The file needs at
 * least one SECTION named ENTITIES and an EOF marker, and reading stops at the first pair after
 * EOF. Any exception, such as a locked file, becomes a false result naming the exception type.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Garvavel.Core.Dwg.Engine
{
    public static class EngineDxfCheck
    {
        public static bool IsReadable(string dxfPath, out string reason)
        {
            reason = null;
            try
            {
                FileInfo fi = new FileInfo(dxfPath);
                if (!fi.Exists) { reason = "no DXF was written"; return false; }
                if (fi.Length == 0) { reason = "the DXF is empty"; return false; }

                using (StreamReader sr = new StreamReader(dxfPath, Encoding.GetEncoding(28591), false, 1 << 16))
                {
                    long pair = 0;
                    bool sawSection = false, sawEntities = false, sawEof = false;
                    // True only for the pair right after a 0/SECTION pair, so ENTITIES counts only
                    // as a section's name and not as a value elsewhere in the file.
                    bool expectEntitiesName = false;

                    string codeLine;
                    while ((codeLine = sr.ReadLine()) != null)
                    {
                        if (sawEof) break;

                        string valueLine = sr.ReadLine();
                        if (valueLine == null) { reason = "the DXF ends in the middle of a group (line " + (pair * 2 + 1).ToString() + ")"; return false; }

                        int code;
                        if (!int.TryParse(codeLine.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out code))
                        {
                            // A binary DXF's first line is a text sentinel rather than a number,
                            // so that case is told apart from a generic parse error.
                            reason = pair == 0 && codeLine.StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal)
                                ? "binary DXF (the reader needs ASCII)"
                                : "line " + (pair * 2 + 1).ToString() + " is not a group code";
                            return false;
                        }
                        string value = valueLine.Trim();

                        if (pair == 0 && !(code == 0 && value == "SECTION") && code != 999)
                        {
                            reason = "the DXF does not start with a SECTION"; return false;
                        }

                        if (code == 0 && value == "SECTION") { sawSection = true; expectEntitiesName = true; }
                        else
                        {
                            if (expectEntitiesName && code == 2 && value == "ENTITIES") sawEntities = true;
                            if (code == 0 && value == "EOF") sawEof = true;
                            expectEntitiesName = false;
                        }
                        pair++;
                    }

                    if (!sawSection) { reason = "no SECTION"; return false; }
                    if (!sawEntities) { reason = "no ENTITIES section"; return false; }
                    if (!sawEof) { reason = "no EOF (the DXF is truncated)"; return false; }
                    return true;
                }
            }
            catch (Exception ex) { reason = "the DXF could not be read: " + ex.GetType().Name; return false; }
        }
    }
}
