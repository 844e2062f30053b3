/*
 * Provides the checksum and byte helpers used by the self-check: table-driven CRC-16 and CRC-32,
 * an Adler-style sum that continues from a seed, and a 256-byte mask made by a linear congruential
 * step. Static initializers build all three tables once. Le reads and writes little-endian
 * integers, IndException reports a failed handle-stream walk, and IndPage and IndSection hold
 * section page data.
 */
using System;

namespace Garvavel.DwgEngine.SelfCheck
{
    /// <summary>
    /// HandleStream throws this when a read passes the record end or the stream start lies outside
    /// the record, and Parse turns it into ParsedHandles.Error.
    /// </summary>
    internal sealed class IndException : Exception
    {
        public IndException(string m) : base(m) { }
    }

    /// <summary>
    /// The DWG checksums: Adler-32 style sums, CRC-16 and CRC-32, and the
    /// 256-byte mask sequence.
    /// </summary>
    internal static class Sums
    {
        private static ushort[] MakeT16()
        {
            ushort[] t = new ushort[256];
            for (int n = 0; n < 256; n++)
            {
                uint c = (uint)n;
                // This is a reflected table: each byte is shifted out low bit first, XORing 0xA001
                // whenever a 1 falls off, so t[1] ends as 0xC0C1.
                for (int k = 0; k < 8; k++) c = (c & 1) == 1 ? (c >> 1) ^ 0xA001 : c >> 1;
                t[n] = (ushort)c;
            }
            return t;
        }

        private static uint[] MakeT32()
        {
            uint[] t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) == 1 ? (c >> 1) ^ 0xEDB88320 : c >> 1;
                t[(int)n] = c;
            }
            return t;
        }

        /// <summary>The 256-byte mask sequence — generated, never stored.</summary>
        private static byte[] MakeMask()
        {
            byte[] seq = new byte[256];
            uint r = 1;
            // The state advances as r * 214013 + 2531011, wrapping in 32 bits from a start of 1,
            // and bits 16 to 23 are kept, so seq[0] is 2745024 >> 16 = 41.
            for (int i = 0; i < 256; i++) { r *= 214013; r += 2531011; seq[i] = (byte)(r >> 16); }
            return seq;
        }

        /// <summary>
        /// i must be 0 to 255, or the array index throws IndexOutOfRangeException.
        /// </summary>
        public static byte MaskAt(int i) { return MaskSeq[i]; }

        private static readonly ushort[] T16 = MakeT16();
        private static readonly uint[] T32 = MakeT32();
        private static readonly byte[] MaskSeq = MakeMask();

        /// <summary>Adler-32 of <paramref name="len"/> bytes from
        /// <paramref name="off"/>: A starts at the seed's low half, C at the
        /// high; the sum is C * 65536 + A, each reduced mod 65521 every
        /// 5552 bytes.</summary>
        public static uint Adler(uint seed, byte[] b, int off, int len)
        {
            // With seed 1 and the single byte 0x61, the sum ends with a = 98 and c = 98, giving
            // 0x00620062.
            uint a = seed & 0xFFFF, c = seed >> 16;
            int p = off, n = len;
            // When len is 0 or less, the loop never runs and the seed's halves come back
            // unchanged.
            while (n > 0)
            {
                // Chunks of at most 5552 bytes keep c within 32 bits before the modulo, even when
                // the seed halves start as high as 0xFFFF.
                int k = n < 5552 ? n : 5552;
                n -= k;
                for (int i = 0; i < k; i++)
                {
                    a += b[p++]; c += a;
                }
                a %= 65521; c %= 65521;
            }
            return (c << 16) | (a & 0xFFFF);
        }

        /// <summary>CRC-16 (reflected polynomial 0xA001), table-driven, from the seed.</summary>
        public static ushort Crc16(ushort seed, byte[] b, int off, int len)
        {
            uint crc = seed;
            // There is no final inversion, so an empty range returns the seed and a sum can be
            // chained by passing the last result back in.
            for (int i = off, e = off + len; i < e; i++)
                crc = (crc >> 8) ^ T16[(int)(crc ^ b[i]) & 0xFF];
            return (ushort)crc;
        }

        /// <summary>Standard CRC-32 (reflected polynomial 0xEDB88320).</summary>
        public static uint Crc32(byte[] b, int off, int len)
        {
            // With pre- and post-inversion, an empty range returns 0.
            uint crc = 0xFFFFFFFF;
            for (int i = off, e = off + len; i < e; i++)
                crc = (crc >> 8) ^ T32[(int)(crc ^ b[i]) & 0xFF];
            return crc ^ 0xFFFFFFFF;
        }
    }

    internal static class Le
    {
        public static uint U32(byte[] b, int o)
        {
            return (uint)b[o] | ((uint)b[o + 1] << 8) | ((uint)b[o + 2] << 16) | ((uint)b[o + 3] << 24);
        }

        /// <summary>
        /// The bits are reinterpreted, so values of 0x80000000 and above come back negative.
        /// </summary>
        public static int I32(byte[] b, int o) { return (int)U32(b, o); }

        public static ulong U64(byte[] b, int o)
        {
            return U32(b, o) | ((ulong)U32(b, o + 4) << 32);
        }

        public static void Put32(byte[] b, int o, uint v)
        {
            // The low byte is written first, and o + 3 must lie inside b.
            b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); b[o + 2] = (byte)(v >> 16); b[o + 3] = (byte)(v >> 24);
        }
    }

    /// <summary>One page of a section.</summary>
    internal sealed class IndPage
    {
        public int Number;
        public long Addr;
        public int PageSize;
        public int DataSize;
        public long Start;
    }

    internal sealed class IndSection
    {
        public int Index;
        public ulong Size;
        public int MaxPage;
        public int Unk;
        public int Comp;
        public int Id;
        public uint Enc;
        public string Name = "";
        /// <summary>
        /// Name and Pages start empty, not null.
        /// </summary>
        public System.Collections.Generic.List<IndPage> Pages = new System.Collections.Generic.List<IndPage>();
    }
}
