using System;
using System.IO;
using Garvavel.DwgEngine.SelfCheck;

namespace Garvavel.DwgEngine.Container;

/// <summary>
/// Byte-level helpers of the R2004-family container: little-endian fields, the checksums, the
/// header mask and the modular-char/short size fields. The sums and the little-endian reads are
/// the ones the self-check's independent reader uses (SelfCheck.Sums and SelfCheck.Le).
/// </summary>
internal static class Ac18Util
{
    /// <summary>The 256-byte mask sequence: XOR key of the 0x6C-byte file header and page padding.</summary>
    public static readonly byte[] Magic = MakeMagic();

    private static byte[] MakeMagic()
    {
        var m = new byte[256];
        for (int i = 0; i < m.Length; i++) m[i] = Sums.MaskAt(i);
        return m;
    }

    public static ushort Crc16(ushort seed, byte[] b, int off, int len) => Sums.Crc16(seed, b, off, len);
    public static uint Crc32(byte[] b, int off, int len) => Sums.Crc32(b, off, len);
    /// <summary>The page checksum (Adler-style, seeded).</summary>
    public static uint PageChecksum(uint seed, byte[] b, int off, int len) => Sums.Adler(seed, b, off, len);

    public static int I32(byte[] b, int o) => Le.I32(b, o);
    public static uint U32(byte[] b, int o) => Le.U32(b, o);
    public static ulong U64(byte[] b, int o) => Le.U64(b, o);
    public static void PutU32(byte[] b, int o, uint v) => Le.Put32(b, o, v);
    public static void PutU64(byte[] b, int o, ulong v) { Le.Put32(b, o, (uint)v); Le.Put32(b, o + 4, (uint)(v >> 32)); }
    public static void WriteU32(Stream s, uint v) { for (int i = 0; i < 4; i++) s.WriteByte((byte)(v >> (8 * i))); }

    /// <summary>Rounds up to a multiple of 32, e.g. 1032 to 1056.</summary>
    public static int RoundUp32(int v) => (v + 31) & ~31;

    /// <summary>MC: 7-bit groups, low group first, 0x80 set while more follow.</summary>
    public static bool TryReadMC(byte[] b, ref int p, int end, out ulong v)
    {
        v = 0;
        for (int shift = 0, q = p; shift < 64; shift += 7)
        {
            if (q >= end) return false;
            byte x = b[q++];
            v |= (ulong)(x & 0x7F) << shift;
            if ((x & 0x80) == 0) { p = q; return true; }
        }
        return false;
    }

    /// <summary>Signed MC: as MC, but the last byte carries 6 bits and the sign in 0x40.</summary>
    public static bool TryReadSMC(byte[] b, ref int p, int end, out long v)
    {
        v = 0;
        for (int shift = 0, q = p; shift < 64; shift += 7)
        {
            if (q >= end) return false;
            byte x = b[q++];
            if ((x & 0x80) != 0) { v |= (long)(x & 0x7F) << shift; continue; }
            v |= (long)(x & 0x3F) << shift;
            if ((x & 0x40) != 0) v = -v;
            p = q;
            return true;
        }
        return false;
    }

    /// <summary>MS: little-endian 16-bit words of 15 bits each, 0x8000 set while more follow.</summary>
    public static bool TryReadMS(byte[] b, ref int p, int end, out long v)
    {
        v = 0;
        for (int shift = 0, q = p; shift < 63; shift += 15)
        {
            if (q + 2 > end) return false;
            int w = b[q] | b[q + 1] << 8;
            q += 2;
            v |= (long)(w & 0x7FFF) << shift;
            if ((w & 0x8000) == 0) { p = q; return true; }
        }
        return false;
    }

    public static int SizeMC(ulong v)
    {
        int n = 1;
        while ((v >>= 7) != 0) n++;
        return n;
    }

    public static void WriteMC(Stream s, ulong v) => VanillaRecord.WriteMC(s, v);
    public static void WriteMS(Stream s, int v) => VanillaRecord.WriteMS(s, v);

    public static void WriteSMC(Stream s, long v)
    {
        bool neg = v < 0;
        ulong u = neg ? (ulong)(-v) : (ulong)v;
        while (u >= 0x40) { s.WriteByte((byte)(u & 0x7F | 0x80)); u >>= 7; }
        s.WriteByte((byte)(u | (neg ? 0x40u : 0u)));
    }
}
