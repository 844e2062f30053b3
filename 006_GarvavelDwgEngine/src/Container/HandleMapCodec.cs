using System;
using System.Collections.Generic;
using System.IO;

namespace Garvavel.DwgEngine.Container;

/// <summary>
/// Handle map (AcDb:Handles): chunk sz(be u16), pairs, crc16(be).  Pairs are handle
/// modular-char deltas and signed locator deltas accumulating from zero in each chunk;
/// a chunk of size 2 terminates.
/// </summary>
internal static class HandleMapCodec
{
    /// <summary>
    /// Chunks stay at or under 2032 bytes.  Decode accepts any chunk size.
    /// </summary>
    public const int ChunkLimit = 2032;

    public static void Decode(byte[] b, out ulong[] handles, out int[] locs)
    {
        var hs = new List<ulong>(b.Length / 3);
        var ls = new List<int>(b.Length / 3);
        int p = 0; ulong prevH = 0; bool haveH = false;
        while (true)
        {
            if (p + 2 > b.Length) throw new DwgUnsupportedException("handle map: missing terminator chunk");
            int sz = (b[p] << 8) | b[p + 1];
            // The size counts its own two bytes; the CRC follows it, outside the size.
            if (sz < 2 || p + sz + 2 > b.Length) throw new DwgUnsupportedException($"handle map: bad chunk size {sz}");
            ushort crc = Ac18Util.Crc16(0xC0C1, b, p, sz);
            int stored = (b[p + sz] << 8) | b[p + sz + 1];
            if (crc != stored) throw new DwgUnsupportedException($"handle map: chunk CRC mismatch at {p}");
            if (sz == 2) { p += sz + 2; break; }

            int q = p + 2, e = p + sz;
            ulong h = 0; long l = 0;
            while (q < e)
            {
                if (!Ac18Util.TryReadMC(b, ref q, e, out var hd) || !Ac18Util.TryReadSMC(b, ref q, e, out var ld))
                    throw new DwgUnsupportedException("handle map: truncated pair");
                h += hd; l += ld;
                // Handles must be non-zero and strictly ascending, since lookups
                // binary-search them.
                if (hd == 0 || (haveH && h <= prevH)) throw new DwgUnsupportedException("handle map: handles are not strictly ascending");
                // Locators accumulate from zero in each chunk, so every running sum has to fit in
                // an int.
                if (l is < 0 or > int.MaxValue) throw new DwgUnsupportedException("handle map: location out of range");
                hs.Add(h); ls.Add((int)l); prevH = h; haveH = true;
            }
            p += sz + 2;
        }
        if (p != b.Length) throw new DwgUnsupportedException($"handle map: {b.Length - p} bytes after the terminator");
        handles = hs.ToArray();
        locs = ls.ToArray();
    }

    /// <summary>
    /// Encodes handle-ascending pairs as 2032-byte-max chunks, each CRC'd, terminated by
    /// the size-2 chunk.  A single modular-char delta is at most 10 bytes, so the chunk
    /// limit is always respected.
    /// </summary>
    public static byte[] Encode(IReadOnlyList<ulong> handles, IReadOnlyList<int> locs, int chunkLimit = ChunkLimit)
    {
        var ms = new MemoryStream(handles.Count * 4 + 64);
        var body = new MemoryStream(16);
        long szPos = ms.Position;
        ms.WriteByte(0); ms.WriteByte(0);
        ulong prevH = 0; long prevL = 0;
        for (int i = 0; i < handles.Count; i++)
        {
            // The input must already be strictly ascending; BuildObjects' merge guarantees this
            // for rebuilt maps.
            if (i > 0 && handles[i] <= handles[i - 1])
                throw new InvalidOperationException("handles must be ascending");
            body.SetLength(0);
            Ac18Util.WriteMC(body, handles[i] - prevH);
            Ac18Util.WriteSMC(body, locs[i] - prevL);
            // The size includes the two size bytes, and the two CRC bytes come on top of it,
            // outside the limit.
            if (ms.Position - szPos + body.Length > chunkLimit)
            {
                CloseChunk(ms, szPos);
                szPos = ms.Position; ms.WriteByte(0); ms.WriteByte(0);
                // A new chunk resets the running values, so its first pair is written as absolute
                // values.
                prevH = 0; prevL = 0;           // each chunk restates its first (absolute) values
                body.SetLength(0);
                Ac18Util.WriteMC(body, handles[i]);
                Ac18Util.WriteSMC(body, locs[i]);
            }
            body.WriteTo(ms);
            prevH = handles[i]; prevL = locs[i];
        }
        CloseChunk(ms, szPos);
        szPos = ms.Position; ms.WriteByte(0); ms.WriteByte(0);     // terminator chunk
        CloseChunk(ms, szPos);
        return ms.ToArray();
    }

    private static void CloseChunk(MemoryStream ms, long start)
    {
        long sz = ms.Position - start;
        var a = ms.GetBuffer();
        a[start] = (byte)((sz >> 8) & 0xFF);
        a[start + 1] = (byte)(sz & 0xFF);
        // The CRC covers the size bytes and the body, and is appended big-endian.
        ushort crc = Ac18Util.Crc16(0xC0C1, a, (int)start, (int)sz);
        ms.WriteByte((byte)((crc >> 8) & 0xFF));
        ms.WriteByte((byte)(crc & 0xFF));
    }
}
