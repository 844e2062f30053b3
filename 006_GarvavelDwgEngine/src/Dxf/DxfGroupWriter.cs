/*
 * Writes DXF tag/value pairs as text. Each writer method emits a group code line, then a formatted
 * value line. The code is right-aligned to three columns, integers are padded to six and handles
 * are uppercase hex. Text values have their control characters and carets escaped. Doubles are
 * formatted by building their exact decimal expansion with big integers and rounding it to sixteen
 * significant digits. A static cache of powers of five is shared by all instances and guarded by a
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Garvavel.DwgEngine.Dxf
{
    /// <summary>
    /// DXF group writer: group codes right-aligned to three columns, doubles in
    /// "%.16g" style with a trailing ".0", and control characters and carets
    /// escaped with <c>&#94;</c>.
    /// </summary>
    internal sealed class DxfGroupWriter : IDisposable
    {
        /// <summary>
        /// The owned text writer; every line ends in CRLF, both through its NewLine setting and
        /// through the explicit "\r\n" writes.
        /// </summary>
        private readonly TextWriter _w;
        /// <summary>When set, literal backslash-U+XXXX sequences in text values are decoded before writing.</summary>
        public bool DecodeUnicodeEscapes;
        public DxfGroupWriter(Stream output)
        {
            // UTF-8 without a byte-order mark, a 64 KiB buffer and CRLF line endings.
            _w = new StreamWriter(output, new UTF8Encoding(false), 1 << 16) { NewLine = "\r\n" };
        }
        /// <summary>
        /// Dispose only flushes, so the underlying stream stays open and belongs to the caller.
        /// </summary>
        public void Dispose() => _w.Flush();
        public void Flush() => _w.Flush();

        /// <summary>
        /// PadLeft pads but never truncates: code 8 becomes "  8", while 1001 stays "1001".
        /// </summary>
        private void Code(int code)
        {
            var s = code.ToString(CultureInfo.InvariantCulture);
            _w.Write(s.PadLeft(3));
            _w.Write("\r\n");
        }

        /// <summary>
        /// Matches exactly four hex digits after the literal backslash-U+ prefix; for example, the
        /// sequence with 0041 becomes "A".
        /// </summary>
        private static readonly Regex UnicodeEscape = new Regex(@"\\U\+([0-9A-Fa-f]{4})", RegexOptions.CultureInvariant);
        /// <summary>
        /// Caches 5^n keyed by n, because FormatDouble needs the same large powers again and again.
        /// </summary>
        private static readonly Dictionary<int, System.Numerics.BigInteger> Pow5 = new Dictionary<int, System.Numerics.BigInteger>();

        public string Decode(string s)
        {
            // Cheap prefix scan so that strings without the prefix skip the regex and are returned
            // unchanged.
            if (!DecodeUnicodeEscapes || s.IndexOf("\\U+", StringComparison.OrdinalIgnoreCase) < 0) return s;
            return UnicodeEscape.Replace(s, m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }

        /// <summary>
        /// Decoding runs before Str escapes the value, so a decoded control character is still
        /// written caret-escaped.
        /// </summary>
        public void Text(int code, string value) => Str(code, Decode(value ?? string.Empty));

        public void Str(int code, string value)
        {
            Code(code);
            _w.Write(Escape(value ?? string.Empty));
            _w.Write("\r\n");
        }

        /// <summary>
        /// Right-aligns the value to six columns: 70 is written as "    70", while longer values
        /// pass through unpadded.
        /// </summary>
        public void Int(int code, long value)
        {
            Code(code);
            _w.Write(value.ToString(CultureInfo.InvariantCulture).PadLeft(6));
            _w.Write("\r\n");
        }

        public void Hex(int code, ulong handle)
        {
            Code(code);
            // Uppercase hex with no leading zeros; for example, 31 is written as "1F".
            _w.Write(handle.ToString("X", CultureInfo.InvariantCulture));
            _w.Write("\r\n");
        }

        public void Dbl(int code, double value)
        {
            Code(code);
            _w.Write(FormatDouble(value));
            _w.Write("\r\n");
        }

        /// <summary>
        /// The y and z codes sit 10 and 20 above x, so code 10 writes groups 10, 20 and 30.
        /// </summary>
        public void Point(int code, double x, double y, double z)
        {
            Dbl(code, x);
            Dbl(code + 10, y);
            Dbl(code + 20, z);
        }

        public void Point2(int code, double x, double y) { Dbl(code, x); Dbl(code + 10, y); }

        /// <summary>
        /// Writes the name as it is, without Escape, after a group code 0.
        /// </summary>
        public void Begin(string entity) { Code(0); _w.Write(entity); _w.Write("\r\n"); }
        public void BeginSection(string name) { Begin("SECTION"); Str(2, name); }
        public void EndSection() { Begin("ENDSEC"); }

        // --- escaping and numbers ---

        internal static string Escape(string s)
        {
            // A first pass returns the original string when nothing needs escaping, which avoids
            // building a new one.
            bool needs = false;
            foreach (var ch in s) if (ch < 0x20 || ch == '^' || ch == 0x7F) { needs = true; break; }
            if (!needs) return s;
            var sb = new StringBuilder(s.Length + 8);
            foreach (var ch in s)
            {
                // A caret becomes "^ ". A control character becomes a caret plus the character
                // 0x40 higher, so tab (0x09) becomes "^I". DEL becomes "^?".
                if (ch == '^') sb.Append("^ ");
                else if (ch < 0x20) sb.Append('^').Append((char)(ch + 0x40));
                else if (ch == 0x7F) sb.Append("^?");
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Formats a double like C's "%.16g" with a trailing ".0" for whole
        /// numbers: the exact decimal expansion of the double is built with
        /// big-integer arithmetic and rounded to sixteen significant digits.
        /// </summary>
        internal static string FormatDouble(double v)
        {
            // zeros and non-finite values are written alike
            if (v == 0d || double.IsNaN(v) || double.IsInfinity(v)) return "0.0";
            // The IEEE 754 fields: sign bit, 11-bit biased exponent and 52-bit fraction.
            long bits = BitConverter.DoubleToInt64Bits(v);
            bool neg = bits < 0;
            int exp = (int)((bits >> 52) & 0x7FF);
            long mant = bits & 0xFFFFFFFFFFFFFL;
            // Subnormals (exponent field 0) use exponent 1 with no implicit leading bit. Normal
            // numbers get the implicit 2^52 bit.
            if (exp == 0) exp = 1; else mant |= 1L << 52;
            // Subtracting 1075 (bias 1023 plus 52 fraction bits) makes the value exactly mant *
            // 2^exp.
            exp -= 1075;

            string intPart, frac;
            if (exp >= 0)
            {
                // A non-negative exponent gives an integer, so there are no fraction digits.
                intPart = (new System.Numerics.BigInteger(mant) << exp).ToString(CultureInfo.InvariantCulture);
                frac = "";
            }
            else
            {
                // mant * 2^-n equals mant * 5^n / 10^n. The digits of mant * 5^n are therefore
                // exact, with the decimal point n places from the right.
                int n = -exp;
                System.Numerics.BigInteger p5;
                bool cached;
                lock (Pow5) cached = Pow5.TryGetValue(n, out p5);
                if (!cached)
                {
                    p5 = System.Numerics.BigInteger.Pow(5, n);
                    // Lookups and writes are serialised, but concurrent callers may still compute
                    // the same power twice.
                    lock (Pow5) Pow5[n] = p5;
                }
                string s = (new System.Numerics.BigInteger(mant) * p5).ToString(CultureInfo.InvariantCulture);
                // Left-pads with zeros so that at least one digit stays before the point. For 0.5:
                // mant * 5^53 has 53 digits, so one zero is added, giving intPart "0" and frac
                // "5000…".
                if (s.Length <= n) s = new string('0', n - s.Length + 1) + s;
                intPart = s.Substring(0, s.Length - n);
                frac = s.Substring(s.Length - n);
            }
            // After rounding, 0.5 keeps frac "5000000000000000", which trims to "0.5".
            RoundSig(ref intPart, ref frac, 16);
            int decimals;
            // With an integer part, the remaining digits go to the fraction. For 3: intPart "3",
            // so 15 decimals, and all-zero frac trims to "3.0".
            if (intPart != "0") decimals = Math.Min(16, Math.Max(0, 16 - intPart.Length));
            else
            {
                int zeros = 0; while (zeros < frac.Length && frac[zeros] == '0') zeros++;
                // For pure fractions, leading zeros do not count toward the sixteen digits.
                decimals = Math.Min(16, zeros + 16);
            }
            // When rounding carried into the integer part (9.99…9 becoming 10.0…), intPart is
            // longer, and this drops the extra fraction digits.
            if (frac.Length > decimals) frac = frac.Substring(0, decimals);
            frac = frac.TrimEnd('0');
            if (intPart == "0" && frac.Length == 0) return "0.0";   // underflow: e.g. rtos(5e-17, 2, 16)
            // The sign is taken from the raw bit, so the digits themselves are always built from
            // the magnitude.
            return (neg ? "-" : "") + intPart + "." + (frac.Length == 0 ? "0" : frac);
        }

        /// <summary>Rounds a positional decimal (intPart.frac, exact) to <paramref name="sig"/> significant digits, ties away from zero, carrying overflow into the integer part.</summary>
        private static void RoundSig(ref string intPart, ref string frac, int sig)
        {
            // Leading fraction zeros are counted only when there is no integer part, because only
            // then are they not significant.
            int zeros = 0;
            if (intPart == "0") while (zeros < frac.Length && frac[zeros] == '0') zeros++;
            int significant = intPart == "0" ? frac.Length - zeros : intPart.Length;
            // keep is the number of fraction digits kept. With intPart "123" and sig 16, 13
            // fraction digits remain.
            int keep = intPart == "0" ? zeros + sig : Math.Max(0, sig - significant);
            if (keep > 16) keep = 16;   // digits beyond the representation are zero
            if (frac.Length <= keep) return;
            // Rounds half up on the first dropped digit; the magnitude is rounded, so ties go away
            // from zero.
            bool up = frac[keep] >= '5';
            frac = frac.Substring(0, keep);
            if (!up) return;
            // Carries by incrementing the combined digit string from the right. "0" + sixteen 9s
            // becomes "1" + sixteen 0s, which splits into intPart "1" and an all-zero frac.
            var digits = (intPart + frac).ToCharArray();
            int i = digits.Length - 1;
            while (i >= 0) { if (digits[i] == '9') { digits[i] = '0'; i--; } else { digits[i]++; break; } }
            var s = new string(digits);
            // A carry past the first digit (as in 99.9… to 100.0…) needs a new leading 1.
            if (i < 0) s = "1" + s;
            // frac length is unchanged by the carry, so the split point is counted from the right.
            int ip = s.Length - frac.Length;
            intPart = s.Substring(0, ip);
            frac = s.Substring(ip);
        }
    }
}
