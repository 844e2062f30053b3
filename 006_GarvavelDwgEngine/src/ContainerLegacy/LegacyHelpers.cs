using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ACadSharp;
using ACadSharp.Header;
using ACadSharp.IO.DWG;
using ACadSharp.IO.DWG.DwgStreamReaders;
using Garvavel.DwgEngine.Container;
using Sums = Garvavel.DwgEngine.SelfCheck.Sums;
using SLe = Garvavel.DwgEngine.SelfCheck.Le;

namespace Garvavel.DwgEngine.ContainerLegacy;

// The byte and bit helpers of the legacy (AC1015/AC1021) containers. Offsets are longs here;
// the logic is the engine's own, shared with the R2004 container, the Edits bit streams and
// the self-check sums.

internal static class Util
{
    public static byte[] Slice(byte[] b, long off, long len)
    {
        var r = new byte[len];
        Buffer.BlockCopy(b, checked((int)off), r, 0, checked((int)len));
        return r;
    }

    /// <summary>True when len bytes at ao in a equal those at bo in b; a range past either end is unequal.</summary>
    public static bool Eq(byte[] a, long ao, byte[] b, long bo, long len)
    {
        if (ao < 0 || bo < 0 || len < 0 || ao + len > a.Length || bo + len > b.Length) return false;
        for (long i = 0; i < len; i++) if (a[ao + i] != b[bo + i]) return false;
        return true;
    }

    /// <summary>True when n bits from bit aBit of a equal those from bBit of b (MSB first).</summary>
    public static bool BitsEq(byte[] a, long aBit, byte[] b, long bBit, long n)
    {
        for (long i = 0; i < n; i += 32)
        {
            int k = (int)Math.Min(32, n - i);
            if (SeedSplicer.GetBits(a, aBit + i, k) != SeedSplicer.GetBits(b, bBit + i, k)) return false;
        }
        return true;
    }

    /// <summary>The text encoding for the file header's code-page number; 1252 when it is unknown.</summary>
    public static Encoding CodePageEncoding(short codePage)
    {
        try
        {
            int cp = CadUtils.GetCodePage(codePage);
            if (cp > 0) return Encoding.GetEncoding(cp);
        }
        catch (Exception) { }
        return Encoding.GetEncoding(1252);
    }
}

/// <summary>Little-endian fields at long offsets.</summary>
internal static class Le
{
    public static ushort U16(byte[] b, long o) => (ushort)(b[o] | b[o + 1] << 8);
    public static uint U32(byte[] b, long o) => SLe.U32(b, checked((int)o));
    public static int I32(byte[] b, long o) => SLe.I32(b, checked((int)o));
    public static ulong U64(byte[] b, long o) => SLe.U64(b, checked((int)o));
    public static long I64(byte[] b, long o) => (long)U64(b, o);
    public static void W16(byte[] b, long o, ushort v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); }
    public static void W32(byte[] b, long o, uint v) => SLe.Put32(b, checked((int)o), v);
    public static void W64(byte[] b, long o, ulong v) { W32(b, o, (uint)v); W32(b, o + 4, (uint)(v >> 32)); }
}

internal static class Crc16
{
    public static ushort Compute(byte[] b, long off, long len, ushort seed)
        => Sums.Crc16(seed, b, checked((int)off), checked((int)len));
}

/// <summary>The MS size prefix of an object record.</summary>
internal static class ModularShort
{
    /// <summary>Reads the MS at off (not past end): its value and its length in bytes.</summary>
    public static bool TryRead(byte[] b, long off, long end, out int value, out int length)
    {
        value = 0; length = 0;
        int p = checked((int)off);
        if (!Ac18Util.TryReadMS(b, ref p, (int)Math.Min(end, b.Length), out long v) || v > int.MaxValue) return false;
        value = (int)v; length = p - (int)off;
        return true;
    }

    public static void Write(Stream s, int value) => Ac18Util.WriteMS(s, value);
}

/// <summary>The object map (AcDb:Handles) keyed by handle, with absolute record offsets;
/// the chunk format is the R2004 container's (Container.HandleMapCodec).</summary>
internal static class HandleMapCodec
{
    public static SortedDictionary<ulong, long> Parse(byte[] b, long off, long len, out int sections)
    {
        var map = Util.Slice(b, off, len);
        Container.HandleMapCodec.Decode(map, out ulong[] hs, out int[] locs);
        var r = new SortedDictionary<ulong, long>();
        for (int i = 0; i < hs.Length; i++) r[hs[i]] = locs[i];
        // Chunks before the size-2 terminator; Decode has checked every size.
        sections = 0;
        for (int p = 0; (map[p] << 8 | map[p + 1]) != 2; p += (map[p] << 8 | map[p + 1]) + 2) sections++;
        return r;
    }

    public static byte[] Write(SortedDictionary<ulong, long> map, int chunkLimit)
    {
        var hs = new List<ulong>(map.Count);
        var locs = new List<int>(map.Count);
        foreach (var kv in map) { hs.Add(kv.Key); locs.Add(checked((int)kv.Value)); }
        return Container.HandleMapCodec.Encode(hs, locs, chunkLimit);
    }
}

/// <summary>MSB-first bit reader at long bit positions (over the Edits reader).</summary>
internal sealed class BitReader
{
    private readonly Edits.BitReader _r;
    public BitReader(byte[] data, long startBit) { _r = new Edits.BitReader(data, startBit); }
    public long Pos { get => _r.Pos; set => _r.Pos = value; }
    public uint Bl() => (uint)_r.ReadBL();
    public int Rc() => _r.ReadByte();
    public long Bits(int n) => _r.ReadBits(n);
}

/// <summary>MSB-first bit writer (over the Edits writer).</summary>
internal sealed class BitWriter
{
    internal readonly Edits.BitWriter W = new Edits.BitWriter();
    public long BitLength => W.Len;
    /// <summary>Copies the bits [fromBit, toBit) of src.</summary>
    public void Copy(byte[] src, long fromBit, long toBit) => W.CopyBits(src, fromBit, toBit - fromBit);
    public void Bl(uint v) => W.WriteBL((int)v);
    public void Rc(int v) => W.WriteByte((byte)v);
    /// <summary>The bits as bytes, the last one zero-padded; a length of -1 takes as many as the bits fill.</summary>
    public byte[] ToBytes(int length = -1)
    {
        var a = W.ToArray();
        if (length >= 0) Array.Resize(ref a, length);
        return a;
    }
}

internal static class HandleBits
{
    /// <summary>A handle: 4-bit code, 4-bit byte count, then the value's bytes, most significant first.</summary>
    public static void Write(BitWriter w, ulong value, int code) => w.W.WriteHandle(code, value);
}

/// <summary>Finds HANDSEED among the header variables by running the header reader until it
/// reads its first handle (as SeedSplicer.Locate does for the R2004 container).</summary>
internal sealed class HeaderHandSeedScanner
{
    private readonly ACadVersion _v;
    private readonly IDwgStreamReader _r;
    private readonly CadHeader _h;

    public HeaderHandSeedScanner(ACadVersion version, IDwgStreamReader reader, CadHeader header)
    {
        _v = version; _r = reader; _h = header;
    }

    /// <summary>Bit positions are from the start of the section. dataStart is the first bit after the
    /// sentinel and size fields; from AC1021 on the data begins with its size in bits (else 0).</summary>
    public void Scan(int maintenance, out long hsStart, out long hsEnd, out ulong seed, out long dataStart, out long sizeInBits)
    {
        var rec = new RecordingReader(_r);
        try
        {
            new DwgHeaderReader(_v, rec, _h).Read(maintenance, out _);
            throw new DwgUnsupportedException("HANDSEED was not reached in the header");
        }
        catch (SeedFoundException) { }
        hsStart = rec.SeedStartBit; hsEnd = rec.SeedEndBit; seed = rec.SeedValue;
        dataStart = 8L * (0x14 + ((int)_v >= (int)ACadVersion.AC1024 && maintenance > 3 || (int)_v >= (int)ACadVersion.AC1032 ? 4 : 0));
        sizeInBits = 0;
        if ((int)_v >= (int)ACadVersion.AC1021)
        {
            _r.SetPositionInBits(dataStart);
            sizeInBits = (uint)_r.ReadRawLong();
        }
    }
}
