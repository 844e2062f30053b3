using System;

namespace Garvavel.DwgEngine.SelfCheck
{
    /// <summary>
    /// The AcDb:Header comparison: decides whether two inflated header sections
    /// differ only in the HANDSEED handle. Bytes before the data region (apart
    /// from the size field) and the end sentinel must be identical, and every
    /// difference inside the data must be confined to a handle that holds the
    /// original's seed in one and the output's seed in the other.
    /// </summary>
    internal static class HeaderBits
    {
        /// <summary>Bit of <paramref name="b"/> at bit <paramref name="pos"/>.</summary>
        private static int Bit(byte[] b, long pos)
        {
            return (b[pos >> 3] >> (7 - (int)(pos & 7))) & 1;
        }

        private static ulong Get(byte[] b, long pos, int n)
        {
            ulong v = 0;
            for (int i = 0; i < n; i++) v = (v << 1) | (uint)Bit(b, pos + i);
            return v;
        }

        /// <summary>The data region: the start whose remainder holds exactly the
        /// data, 2 bytes and the 16-byte sentinel; -1 if neither position fits.</summary>
        private static int DataStart(byte[] h, int size)
        {
            int r = -1;
            // Both 20 and 24 are tried and the later fit wins, so a header that fits both is taken
            // to start at 24.
            foreach (int s in new int[] { 20, 24 })
                if (s + size + 2 + 16 == h.Length) r = s;
            return r;
        }

        /// <summary>Decode a handle at <paramref name="pos"/>: 4-bit code 0, 4-bit
        /// count, the bytes. <paramref name="end"/> is the first bit after it.
        /// False for anything else.</summary>
        private static bool TryHandle(byte[] d, long lenBits, long pos, out ulong value, out long end)
        {
            value = 0;
            end = pos;
            if (pos < 0 || pos + 8 > lenBits) return false;
            if (Get(d, pos, 4) != 0) return false;
            int n = (int)Get(d, pos + 4, 4);
            if (n > 8 || pos + 8 + 8L * n > lenBits) return false;
            value = Get(d, pos + 8, 8 * n);
            end = pos + 8 + 8L * n;
            return true;
        }

        public static string Compare(string version, byte[] hf, byte[] hx, ulong fSeed, ulong xSeed)
        {
            if (hf.Length < 40 || hx.Length < 40) return "AcDb:Header is too short";
            int fs = Le.I32(hf, 16), xs = Le.I32(hx, 16);
            if (fs <= 0 || xs <= 0) return "AcDb:Header size field is " + fs + " / " + xs;
            int fDataStart = DataStart(hf, fs), xDataStart = DataStart(hx, xs);
            if (fDataStart < 0 || xDataStart < 0 || fDataStart != xDataStart)
                return "AcDb:Header data region does not start at the same place ("
                    + fDataStart + ", " + xDataStart + ")";
            // the size field at 16..20 holds the only bytes that may differ outside the data
            for (int i = 0; i < fDataStart; i++)
                if (i < 16 || i >= 20)
                    if (hf[i] != hx[i]) return "AcDb:Header byte " + i + " before the data region differs";
            // The data is followed by two bytes and then the sentinel; fe and xe point at the
            // sentinel.
            int fe = fDataStart + fs + 2, xe = xDataStart + xs + 2;
            if (hf.Length - fe != hx.Length - xe)
                return "AcDb:Header end sentinel length differs";
            for (int i = 0; i < hf.Length - fe; i++)
                if (hf[fe + i] != hx[xe + i]) return "AcDb:Header end sentinel byte " + i + " differs";

            byte[] fd = new byte[fs], xd = new byte[xs];
            Buffer.BlockCopy(hf, fDataStart, fd, 0, fs);
            Buffer.BlockCopy(hx, xDataStart, xd, 0, xs);
            long dLenBits = 8L * (xs - fs);
            int lenAdj = 0;
            // Every version except AC1018 starts the data with a 32-bit size in bits, whose change
            // must equal the change in byte length times 8, e.g. 2 more bytes means 16 more bits.
            if (version != "AC1018")
            {
                if (fs < 4 || xs < 4) return "AcDb:Header data region is shorter than its size-in-bits field";
                long fLen = Le.U32(fd, 0), xLen = Le.U32(xd, 0);
                if (xLen - fLen != dLenBits)
                    return "AcDb:Header size in bits " + fLen + " -> " + xLen
                        + " does not match the change in length (" + dLenBits + " bits)";
                lenAdj = 4;
            }
            long fBits = 8L * (fs - lenAdj), xBits = 8L * (xs - lenAdj);
            long n = Math.Min(fBits, xBits), p = 0;
            while (p < n && Bit(fd, 8 * lenAdj + p) == Bit(xd, 8 * lenAdj + p)) p++;
            if (p == fBits && p == xBits)
            {
                // Identical data with a changed seed means the seed was not written.
                if (fSeed != xSeed) return "AcDb:Header is unchanged although HANDSEED changed";
                return null;   // identical data
            }
            long s = 0;
            while (s < n - p && Bit(fd, 8 * lenAdj + fBits - 1 - s) == Bit(xd, 8 * lenAdj + xBits - 1 - s)) s++;
            // candidate handles are decoded at the first difference and up to 72 bits before it
            long zLo = Math.Max(0, p - 72);
            for (long z = p; z >= zLo; z--)
            {
                ulong a, b;
                long ae, be;
                if (!TryHandle(fd, 8L * fs, 8 * lenAdj + z, out a, out ae)) continue;
                if (!TryHandle(xd, 8L * xs, 8 * lenAdj + z, out b, out be)) continue;
                if (a != fSeed || b != xSeed) continue;
                long fShift = 8L * fs - ae, xShift = 8L * xs - be;
                // The tails after the two seed handles must be the same length and fall wholly
                // inside the equal tail, so nothing after the handle changed.
                if (fShift == xShift && fShift <= s) return null;   // the change is only the handle bytes of a handle
            }
            return "AcDb:Header differs from the original outside the HANDSEED field (first differing bit "
                + p + " of the data, common tail " + s + " bits)";
        }
    }
}
