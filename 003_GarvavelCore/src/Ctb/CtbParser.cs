using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Dwg;

namespace Garvavel.Core.Ctb
{
    /// <summary>
    /// Reads an AutoCAD colour-dependent plot style table. The file starts with 48 ASCII bytes
    /// ("PIAFILEVERSION_2.0,CTBVER1,compress\r\npmzlibcodec") and three little-endian 32-bit
    /// values (Adler-32, decompressed length, compressed length); the zlib stream starts at byte
    /// 60. It holds a text table of nested "name{ ... }" blocks and "key=value" lines; only
    /// plot_style (the 255 pens) and custom_lineweight_table are read.
    /// </summary>
    public static class CtbParser
    {
        private const int HeaderLength = 60;

        // "Use object color" as the CTB editor writes it, besides a plain -1.
        private const int ObjectColor = -1006632961;

        /// <summary>Throws IOException for an unreadable file and InvalidDataException, whose
        /// message is the DiagReason name, for one that is not a CTB.</summary>
        public static CtbFile Parse(string path) => Parse(File.ReadAllBytes(path));

        internal static CtbFile Parse(byte[] bytes)
        {
            if (bytes.Length < HeaderLength) throw Bad(DiagReason.ctb_too_short);
            string head = Encoding.ASCII.GetString(bytes, 0, 48);
            if (!head.StartsWith("PIAFILEVERSION_", StringComparison.Ordinal)) throw Bad(DiagReason.ctb_bad_magic);
            // An .stb (named plot styles) shares the magic but has no colour pens.
            if (head.IndexOf(",CTBVER", StringComparison.Ordinal) < 0 || !head.EndsWith("pmzlibcodec", StringComparison.Ordinal))
                throw Bad(DiagReason.ctb_bad_header);
            // The 2-byte zlib header is skipped; DeflateStream reads the raw deflate data after it.
            if (bytes.Length <= HeaderLength + 2) throw Bad(DiagReason.ctb_payload_missing);

            string text;
            try
            {
                using (var deflate = new DeflateStream(new MemoryStream(bytes, HeaderLength + 2, bytes.Length - HeaderLength - 2), CompressionMode.Decompress))
                using (var reader = new StreamReader(deflate, Encoding.UTF8))
                    text = reader.ReadToEnd();
            }
            // .NET Framework reports bad deflate data as InvalidDataException, Mono as IOException.
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException)
            {
                throw new InvalidDataException(nameof(DiagReason.ctb_decompress_failed), ex);
            }
            return ParseText(text);
        }

        private static CtbFile ParseText(string text)
        {
            var raw = new Dictionary<string, string>[256];
            var weights = new Dictionary<int, double>();
            var section = new List<string>();
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim().TrimEnd('\0');
                if (line.Length == 0) continue;
                int eq = line.IndexOf('=');
                if (eq < 0 && line.EndsWith("{", StringComparison.Ordinal)) { section.Add(line.Substring(0, line.Length - 1).Trim()); continue; }
                if (line == "}") { if (section.Count > 0) section.RemoveAt(section.Count - 1); continue; }
                if (eq < 0) continue;

                string key = line.Substring(0, eq).Trim();
                // Strings are written with an opening quote only (name="Color_1).
                string value = line.Substring(eq + 1).Trim().Trim('"');
                if (section.Count == 2 && section[0] == "plot_style"
                    && int.TryParse(section[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pen) && pen >= 0 && pen < 255)
                {
                    var fields = raw[pen + 1] ?? (raw[pen + 1] = new Dictionary<string, string>(StringComparer.Ordinal));
                    fields[key] = value;
                }
                else if (section.Count == 1 && section[0] == "custom_lineweight_table"
                    && int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int w)
                    && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double mm))
                {
                    weights[w] = mm;
                }
            }

            var pens = new CtbPen[256];
            for (int aci = 1; aci <= 255; aci++)
            {
                if (raw[aci] == null) continue;
                pens[aci] = new CtbPen
                {
                    Rgb = PenRgb(Int(raw[aci], "color"), Int(raw[aci], "mode_color")),
                    // lineweight is an index into custom_lineweight_table; 0.00 mm there (index 0)
                    // means "use object lineweight".
                    LineweightMm = Int(raw[aci], "lineweight") is int lw && weights.TryGetValue(lw, out double mm) && mm > 0 ? mm : (double?)null,
                    Screen = Int(raw[aci], "screen") ?? 100,
                    Grayscale = ((Int(raw[aci], "color_policy") ?? 0) & 2) != 0,
                };
            }
            if (Array.TrueForAll(pens, p => p == null)) throw Bad(DiagReason.ctb_parse_failed);
            return new CtbFile(pens);
        }

        // The top byte says how the rest is meant: 0xC2 = RGB, 0xC3 = ACI in the low byte; the
        // editor keeps the exact colour in mode_color, so that one is read first.
        private static int? PenRgb(int? color, int? modeColor)
        {
            if (color == null || color == -1 || color == ObjectColor) return null;
            int v = modeColor ?? color.Value;
            switch ((v >> 24) & 0xFF)
            {
                case 0xC2: return v & 0xFFFFFF;
                case 0xC3: return (v & 0xFF) >= 1 ? AciPalette.RgbOf(v & 0xFF) : (int?)null;
                default: return null;
            }
        }

        private static int? Int(Dictionary<string, string> fields, string key) =>
            fields.TryGetValue(key, out string s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : (int?)null;

        private static Exception Bad(DiagReason reason) => new InvalidDataException(reason.ToString());
    }
}
