/*
 * Decodes LZ77 streams of literal runs and back-references into exactly the requested number of
 * bytes, and compresses through a wrapped compressor whose output is decompressed and compared
 * with the input before it is returned. The decoder reads one opcode at a time; each branch yields
 * a match length and distance, then two bits or a following byte give the literals that come next.
 * Every read and write is bounds-checked, and decoding stops at opcode 0x11. A Compressor reuses
 * one stream between calls, so concurrent callers each need their own instance.
 */
using System;
using System.IO;

namespace Garvavel.DwgEngine.Container;

/// <summary>
/// AC1018/AC1024 LZ77-compressed data.  Compression uses ACadSharp's AC18 compressor and
/// every result is checked by decompressing it again.
/// </summary>
internal static class Lz77
{
    public static byte[] Decompress(byte[] src, int srcOff, int srcLen, int dstLen)
    {
        var dst = new byte[dstLen];
        Decompress(src, srcOff, srcLen, dst, 0, dstLen);
        return dst;
    }

    /// <summary>
    /// Decompresses into a caller-owned buffer, at an offset, filling exactly
    /// <paramref name="dstLen"/> bytes.
    /// </summary>
    public static void Decompress(byte[] src, int srcOff, int srcLen, byte[] dst, int dstOff, int dstLen)
    {
        int p = srcOff, end = srcOff + srcLen;
        int o = dstOff, oend = dstOff + dstLen;
        int Next()
        {
            if (p >= end) throw new DwgUnsupportedException("LZ77: source overrun");
            return src[p++];
        }
        // A nonzero low nibble is the count; zero starts an extended count where each zero byte
        // adds 255 and the first nonzero byte adds 15 plus itself, e.g. 0x00, 0x05 gives 275.
        int LitCount(int code)
        {
            int n = code & 0x0F;
            if (n == 0)
            {
                int b;
                while ((b = Next()) == 0) n += 255;
                n += 15 + b;
            }
            return n;
        }
        // Returns the byte after the literals, which callers take as the next opcode.
        int Copy(int x)
        {
            if (x < 0 || p + x > end || o + x > oend)
                throw new DwgUnsupportedException("LZ77: literal overrun");
            Buffer.BlockCopy(src, p, dst, o, x); p += x; o += x;
            return Next();
        }

        int b0 = Next();
        // A first byte above 17 is a literal count plus 17, e.g. 0x14 copies 3 bytes.
        if (b0 > 17) b0 = Copy(b0 - 17);
        if ((b0 & 0xF0) == 0) b0 = Copy(LitCount(b0) + 3);

        while (b0 != 0x11)
        {
            int lit, cnt, dist, sop;
            if (b0 < 0x10 || b0 >= 0x40)
            {
                // Opcodes 0x40 and up are short matches, e.g. 0x5C, 0x03 gives length 4 and
                // distance (3 | 3 << 2) + 1 = 16.
                cnt = (b0 >> 4) - 1;
                int h = Next();
                dist = ((b0 >> 2) & 3) | (h << 2);
                dist += 1;
            }
            else if (b0 < 0x20)
            {
                // Bit 3 of the opcode sets bit 14 of the distance, on top of the 0x4000 base.
                int x = b0 & 0x7;
                if (x == 0) { int b; while ((b = Next()) == 0) x += 255; x += b + 7; }
                cnt = x + 2;
                dist = (b0 & 8) << 11;
                int a = Next();
                dist |= a >> 2;
                dist |= Next() << 6;
                dist += 0x4000;
                // The first distance byte also carries the literal-count bits read after the
                // match.
                b0 = a;
            }
            else
            {
                int x = b0 & 0x1F;
                if (x == 0) { int b; while ((b = Next()) == 0) x += 255; x += b + 31; }
                cnt = x + 2;
                int a = Next();
                dist = a >> 2;
                dist |= Next() << 6;
                dist += 1;
                b0 = a;
            }

            sop = o - dist;
            if (sop < dstOff || o + cnt > oend) throw new DwgUnsupportedException("LZ77: back-reference out of range");
            // Copying byte by byte lets a match overlap its own output; distance 1 repeats the
            // last byte.
            for (int k = 0; k < cnt; k++) dst[o + k] = dst[sop + k];
            o += cnt;

            // Zero literal bits mean the next byte is either a literal-length opcode, taken plus
            // 3, or the next match.
            lit = b0 & 0x03;
            if (lit == 0)
            {
                b0 = Next();
                if ((b0 & 0xF0) == 0) lit = LitCount(b0) + 3;
            }
            if (lit > 0) b0 = Copy(lit);
        }

        if (o != oend) throw new DwgUnsupportedException($"LZ77: decompressed {o - dstOff} bytes, expected {dstLen}");
    }

    /// <summary>
    /// Reusable AC1018/AC1024 compressor wrapping ACadSharp's DwgLZ77AC18Compressor.  Output
    /// is validated by a round trip through the decompressor above.
    /// </summary>
    public sealed class Compressor
    {
        private readonly ACadSharp.IO.DWG.DwgLZ77AC18Compressor _c = new();
        private readonly MemoryStream _ms = new(32 * 1024);

        public byte[] Compress(byte[] src, int off, int len)
        {
            _ms.SetLength(0);
            _ms.Position = 0;
            // The ACadSharp stand-in refuses (NotSupportedException): the file cannot be written here.
            try { _c.Compress(src, off, len, _ms); }
            catch (NotSupportedException ex) { throw new DwgUnsupportedException("LZ77: " + ex.Message); }
            // ToArray copies, so the result stays valid after the stream is reused.
            var comp = _ms.ToArray();
            // Decompress the result and compare it with the input.
            { var out2 = new byte[len]; Decompress(comp, 0, comp.Length, out2, 0, len);
                for (int i = 0; i < len; i++) if (out2[i] != src[off + i]) throw new InvalidOperationException($"LZ77 round trip mismatch at {i}"); }
            return comp;
        }
    }
}
