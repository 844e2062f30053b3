/*
 * Decodes an object map stream into a strictly ascending handle list, each handle paired with an
 * offset into the objects section, and checks a CRC16 per map chunk. It then frames every record
 * in parallel: it reads the size field and the optional handle-stream bit size, bounds-checks the
 * data and checks the record CRC16. The results land in arrays indexed like Hs. IndexOf, Get and
 * SameRecord all use those shared indexes. Structural errors throw IndException, while CRC
 * mismatches are only counted.
 */
using System.Collections.Concurrent;
using System.Linq;

namespace Garvavel.DwgEngine.SelfCheck;

internal sealed class IndObjects
{
    /// <summary>
    /// Hs is the ascending handle list; the same index selects Frame (record start in Sec), DOff
    /// (data start after the size fields), DLen and Bits.
    /// </summary>
    public ulong[] Hs = System.Array.Empty<ulong>();
    public int[] Frame = System.Array.Empty<int>(), DOff = System.Array.Empty<int>(), DLen = System.Array.Empty<int>();
    public long[] Bits = System.Array.Empty<long>();
    public byte[] Sec = System.Array.Empty<byte>();
    public System.Collections.Generic.List<string> Notes = new();
    /// <summary>
    /// Verified sums both the chunks and the records whose CRC matched.
    /// </summary>
    public int CrcBad, ChunkBad, Verified;
    /// <summary>Records carry a handle-stream bit size after their size field.</summary>
    public bool HasMc;

    /// <summary>The object map: signed offsets in a varuint8 stream, restarted at every chunk.</summary>
    public static IndObjects Parse(byte[] handles, byte[] objects, bool hasMc)
    {
        var o = new IndObjects { Sec = objects, HasMc = hasMc };
        var hbuf = new System.Collections.Generic.List<ulong>(handles.Length / 3 + 16);
        var fbuf = new System.Collections.Generic.List<int>(handles.Length / 3 + 16);
        int p = 0;
        while (true)
        {
            if (p + 2 > handles.Length)
            {
                throw new IndException("handle map: no terminating chunk");
            }

            // The chunk size is stored high byte first and counts its own two bytes, so the body
            // is p+2..p+size, followed by a 2-byte CRC, high byte first. Bytes 00 05 give a 3-byte
            // body.
            int size = handles[p] << 8 | handles[p + 1];
            if (size < 2 || p + size + 2 > handles.Length)
            {
                throw new IndException($"handle map: bad chunk size {size}");
            }

            // Seeded with 0xC0C1 over the size bytes and the body; a mismatch is counted and
            // parsing continues.
            ushort crc = Sums.Crc16(0xC0C1, handles, p, size);
            int expect = handles[p + size] << 8 | handles[p + size + 1];
            if (crc != expect)
            {
                o.ChunkBad++;
                if (o.Notes.Count < 20)
                {
                    o.Notes.Add($"handle map chunk CRC at {p}");
                }
            }
            else
            {
                o.Verified++;
            }

            // A chunk with no body ends the map; its CRC was still checked above.
            if (size == 2)
            {
                p += size + 2;
                break;
            }

            int i = p + 2;
            int end = p + size;
            // Both accumulators restart in each chunk, so the deltas are relative only within a
            // chunk.
            ulong h = 0;
            long off = 0;
            while (i < end)
            {
                ulong dh;
                int sh = 0;
                byte b;
                dh = 0;
                // The handle delta is an unsigned base-128 value, low group first, with 0x80
                // meaning more bytes follow; 0x81 0x01 gives 1 + 128 = 129.
                do
                {
                    if (i >= end || sh > 63)
                    {
                        throw new IndException("handle map: truncated handle");
                    }

                    b = handles[i++];
                    dh |= (ulong)(b & 0x7F) << sh;
                    sh += 7;
                }
                while ((b & 0x80) != 0);
                long dl = 0;
                sh = 0;
                // Continuation bytes add 7 bits each, and the final byte adds 6 bits, with 0x40 as
                // the sign. So 0x45 gives -5, and 0x85 0x01 gives 5 + (1 << 7) = 133.
                while (true)
                {
                    if (i >= end || sh > 56)
                    {
                        throw new IndException("handle map: truncated offset");
                    }

                    b = handles[i++];
                    if ((b & 0x80) == 0)
                    {
                        break;
                    }

                    dl |= (long)(b & 0x7F) << sh;
                    sh += 7;
                }

                dl |= (long)(b & 0x3F) << sh;
                if ((b & 0x40) != 0)
                {
                    dl = -dl;
                }

                h += dh;
                off += dl;
                // Each running offset must fall inside the objects section.
                if (off < 0 || off >= objects.Length)
                {
                    throw new IndException("handle map: location outside AcDbObjects");
                }

                hbuf.Add(h);
                fbuf.Add((int)off);
            }

            p += size + 2;
        }

        // The terminating chunk must be the last bytes of the section.
        if (p != handles.Length)
        {
            throw new IndException("handle map: bytes after the terminator");
        }

        int n = hbuf.Count;
        o.Hs = hbuf.ToArray();
        o.Frame = fbuf.ToArray();
        o.DOff = new int[n];
        o.DLen = new int[n];
        o.Bits = new long[n];
        // Strict ascent across all chunks is what lets IndexOf binary-search; a duplicate handle
        // throws.
        for (int i = 1; i < n; i++)
        {
            if (o.Hs[i] <= o.Hs[i - 1])
            {
                throw new IndException("handle map is not strictly ascending");
            }
        }

        // Per-record framing, size and CRC — embarrassingly parallel; bad counts via lock-free Interlocked.
        int[] bad = { 0 };
        try
        {
        // Each worker keeps a local mismatch count, starting at 0 and returned by the body, and
        // adds it to bad[0] once at the end.
        System.Threading.Tasks.Parallel.For(
            0,
            n,
            () => 0,
            (i, st, acc) =>
            {
                int q = o.Frame[i];
                long osize = 0;
                int sh = 0;
                byte b, b2;
                // The size field is byte pairs of 15 bits each: the first byte plus the low 7 bits
                // of the second, with 0x80 of the second byte meaning another pair follows. 0x10
                // 0x00 gives 16.
                do
                {
                    if (q + 2 > objects.Length || sh > 45)
                    {
                        throw new IndException($"record {o.Hs[i]:X}: bad size field");
                    }

                    b = objects[q];
                    b2 = objects[q + 1];
                    q += 2;
                    osize |= (long)(((b2 & 0x7F) << 8) | b) << sh;
                    sh += 15;
                }
                while ((b2 & 0x80) != 0);
                ulong bits = 0;
                // The handle-stream bit size uses the same base-128 form as the handle deltas.
                if (hasMc)
                {
                    sh = 0;
                    do
                    {
                        if (q >= objects.Length || sh > 63)
                        {
                            throw new IndException($"record {o.Hs[i]:X}: bad handle-stream size");
                        }

                        b = objects[q++];
                        bits |= (ulong)(b & 0x7F) << sh;
                        sh += 7;
                    }
                    while ((b & 0x80) != 0);
                }

                // The data plus its trailing 2-byte CRC must lie inside the section.
                if (osize < 0 || q + osize + 2 > objects.Length)
                {
                    throw new IndException($"record {o.Hs[i]:X} overruns AcDbObjects");
                }

                o.DOff[i] = q;
                o.DLen[i] = (int)osize;
                o.Bits[i] = (long)bits;
                int after = q + (int)osize;
                // Covers the record from its frame start, size fields included, to the end of its
                // data; unlike the map chunks, the stored CRC is low byte first.
                ushort crc = Sums.Crc16(0xC0C1, objects, o.Frame[i], after - o.Frame[i]);
                return crc != (objects[after] | objects[after + 1] << 8) ? acc + 1 : acc;
            },
            acc => System.Threading.Interlocked.Add(ref bad[0], acc));
        }
        catch (System.AggregateException ae) when (ae.Flatten().InnerExceptions.FirstOrDefault(x => x is IndException) is IndException ie)
        {
            // Rethrows the first IndException with its original stack, so callers catch the same
            // type as for sequential errors; other failures still surface as AggregateException.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ie).Throw();
        }
        o.CrcBad = bad[0];
        o.Verified += n - o.CrcBad;
        if (o.CrcBad > 0)
        {
            o.Notes.Add($"{o.CrcBad} record CRC16 mismatches");
        }

        return o;
    }

    public int IndexOf(ulong handle)
    {
        // Returns a negative value for a missing handle; callers test for < 0.
        return System.Array.BinarySearch(Hs, handle);
    }

    public ObjectRecord Get(int i)
    {
        // Copies the bytes, so the returned record does not alias Sec.
        var d = new byte[DLen[i]];
        System.Buffer.BlockCopy(Sec, DOff[i], d, 0, d.Length);
        return new ObjectRecord { Handle = Hs[i], Data = d, HandleStreamBits = Bits[i] };
    }

    /// <summary>Byte-identity of two records, independent copy paths.</summary>
    public bool SameRecord(int i, IndObjects other, int j)
    {
        // The cheap length and bit-size test runs before the byte comparison.
        if (DLen[i] != other.DLen[j] || Bits[i] != other.Bits[j])
        {
            return false;
        }

        return MemEq(Sec, DOff[i], other.Sec, other.DOff[j], DLen[i]);
    }

    /// <summary>Long-span equality, short-circuits on the first difference.</summary>
    private static bool MemEq(byte[] a, int ao, byte[] b, int bo, int n)
    {
        for (int k = 0; k < n; k++)
        {
            if (a[ao + k] != b[bo + k])
            {
                return false;
            }
        }

        return true;
    }
}
