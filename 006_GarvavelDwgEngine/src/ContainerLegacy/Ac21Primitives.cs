using System;
using System.IO;
using ACadSharp.IO.DWG;
using ACadSharp.IO.DWG.DwgStreamReaders;
using ACadSharp.IO.DWG.DwgStreamWriters;

namespace Garvavel.DwgEngine.ContainerLegacy;

/// <summary>
/// Shared AC1021 primitives: RS-interleaved block handling and CRC/checksum/LZ77
/// wrappers over ACadSharp.
/// </summary>
internal static class Ac21Primitives
{
    public const int DataStart = 0x480;  // 1152: start of the page data
    public const int PageAlign = 0x20;   // page (and section) sizes are multiples of 32

    public static ReedSolomon Rs239 => ReedSolomon.Rs255_239;
    public static ReedSolomon Rs251 => ReedSolomon.Rs255_251;

    /// <summary>Round up to a multiple of <paramref name="a"/>.</summary>
    public static long Align(long v, long a) => ((v + a - 1) / a) * a;

    /// <summary>
    /// De-interleave <paramref name="blocks"/> RS columns of one data frame: block b
    /// takes input bytes b, b+blocks, ... (<paramref name="k"/> of 255 per block).
    /// </summary>
    public static byte[] Deinterleave(byte[] enc, long off, int blocks, int k)
    {
        // Byte i of block b sits at off + b + i*blocks. Example with 3 blocks: block 0 takes input
        // bytes 0, 3, 6, and so on. The input spans blocks*255 bytes, but only the first k rows
        // are read, so parity is skipped.
        var data = new byte[(long)blocks * k];
        for (int b = 0; b < blocks; b++)
            for (int i = 0; i < k; i++)
                data[(long)b * k + i] = enc[off + b + (long)i * blocks];
        return data;
    }

    /// <summary>
    /// Extract the parity bytes (255 - <paramref name="k"/> per block) of
    /// <paramref name="blocks"/> interleaved RS columns.
    /// </summary>
    public static byte[] ParityOf(byte[] enc, long off, int blocks, int k)
    {
        int m = 255 - k;
        var par = new byte[(long)blocks * m];
        for (int b = 0; b < blocks; b++)
            for (int i = 0; i < m; i++)
                par[(long)b * m + i] = enc[off + b + (long)(k + i) * blocks];
        return par;
    }

    /// <summary>
    /// Build the interleaved on-disk buffer from <paramref name="data"/> laid out as
    /// <paramref name="blocks"/> rows of <paramref name="rs"/>.BlockSize bytes: each
    /// row is RS-encoded with parity appended and the bytes are interleaved across
    /// 255-byte frames.
    /// </summary>
    public static byte[] EncodeInterleaved(byte[] data, int blocks, ReedSolomon rs)
    {
        int k = (int)rs.BlockSize;
        if (data.Length != (long)blocks * k) throw new InvalidOperationException("RS input length");
        var outBuf = new byte[blocks * 255L];
        for (int b = 0; b < blocks; b++)
        {
            for (int i = 0; i < k; i++)
                outBuf[b + (long)i * blocks] = data[(long)b * k + i];
            // Parity for row b is computed from its k data bytes and written into the same column
            // after them.
            byte[] parity = rs.Encode(data, (uint)((long)b * k));
            for (int i = 0; i < parity.Length; i++)
                outBuf[b + (long)(k + i) * blocks] = parity[i];
        }
        return outBuf;
    }

    public static byte[] Lz77Decompress(byte[] src, long start, long compLen, long outLen)
    {
        var dst = new byte[outLen];
        // Start and length are cast to uint, so both must be non-negative and fit 32 bits.
        new DwgLZ77AC21Decompressor().Decompress(src, (uint)start, (uint)compLen, dst);
        return dst;
    }
    public static byte[] Lz77Compress(byte[] src, int off, int len)
    {
        var ms = new MemoryStream();
        new DwgLZ77AC21Compressor().Compress(src, off, len, ms);
        return ms.ToArray();
    }

    /// <summary>AC1021 buffer checksum with seed 0.</summary>
    public static uint Checksum(byte[] b, long off, long len)
        => DwgChecksumCalculatorAC21.Calculate(0, b, (uint)off, (uint)len);

    /// <summary>CRC-64 of a data page's compressed bytes (seed 0).</summary>
    public static ulong PageCrc(byte[] b, long off, long len)
        => CRC.Encode(b, (uint)off, (uint)len, CRC.UpdateSeed1(0, (uint)len), true);

    /// <summary>CRC-64 used by the page and section maps.</summary>
    public static ulong MapCrc(byte[] b, long off, long len, ulong seed)
        => CRC.Encode(b, (uint)off, (uint)len, CRC.UpdateSeed1(seed, (uint)len), true);

    /// <summary>CRC-64 used by the file-header metadata.</summary>
    public static ulong MetaCrc(byte[] b, long off, long len, ulong seed)
        => CRC.Encode(b, (uint)off, (uint)len, CRC.UpdateSeed2(seed, (uint)len), false);
}

/// <summary>
/// One on-disk data page of an AC1021 file or section: the RS(255,x)-interleaved
/// buffer plus the accounting fields the page maps carry.
/// </summary>
internal sealed class Ac21EncodedPage
{
    public byte[] OnDisk;  // multiple of 32
    public ulong Dec;      // decompressed data size
    public ulong Comp;     // compressed data size
    public ulong Sum;      // raw-data checksum
    public ulong Crc;      // compressed-data CRC
}

internal sealed class Ac21EncodedSystem
{
    public byte[] OnDisk;  // RS(255,239) interleaved
    public ulong SizeUnc, SizeComp, CrcUnc, CrcComp, Corr;
}

/// <summary>
/// AC1021 encoders.
/// </summary>
internal sealed class Ac21Writer
{
    /// <summary>The padding random block.</summary>
    private readonly CrcRandomEncoding _rnd = new();
    /// <summary>
    /// All padding takes the leading bytes of this block, so padding for a given seed is always the
    /// same.
    /// </summary>
    public byte[] Random => _rnd.RandomBlock;

    public Ac21Writer(ulong randomSeed) => _rnd.Initialize(randomSeed);

    /// <summary>
    /// Compress a data page and wrap it in its RS frame. The padding after the
    /// compressed data is the leading bytes of the random block. For
    /// <paramref name="encoding"/>=1 the optional <paramref name="regionSize"/> grows
    /// the data region.
    /// </summary>
    public Ac21EncodedPage EncodeDataPage(int encoding, byte[] src, int off, int len, bool compress,
        long regionSize = 0)
    {
        // The checksum is taken over the raw source, before compression.
        var r = new Ac21EncodedPage { Dec = (ulong)len, Sum = Ac21Primitives.Checksum(src, off, len) };
        byte[] comp;
        if (compress)
        {
            comp = Ac21Primitives.Lz77Compress(src, off, len);
            // When compression does not shrink the data it is stored raw, so Comp equals Dec,
            // which DecodePage reads as uncompressed.
            if (comp.Length >= len) { comp = new byte[len]; Buffer.BlockCopy(src, off, comp, 0, len); }
        }
        else
        {
            comp = new byte[len]; Buffer.BlockCopy(src, off, comp, 0, len);
        }
        return Finish(encoding, comp, r, regionSize);
    }

    /// <summary>Wrap an already compressed section image as page(s) of a given encoding.</summary>
    public Ac21EncodedPage EncodeFromCompressed(int encoding, byte[] comp, ulong dec, ulong sum, long regionSize = 0)
        => Finish(encoding, comp, new Ac21EncodedPage { Dec = dec, Sum = sum }, regionSize);

    private Ac21EncodedPage Finish(int encoding, byte[] comp, Ac21EncodedPage r, long regionSize)
    {
        r.Comp = (ulong)comp.Length;
        // The CRC covers only the compressed bytes, matching DecodePage's check over Comp bytes.
        r.Crc = Ac21Primitives.PageCrc(comp, 0, comp.Length);
        long compSize = Ac21Primitives.Align(comp.Length, 8);
        byte[] onDisk;
        if (encoding == 4)
        {
            // One RS column per 251 bytes: the compressed data aligned to 8 bytes,
            // then padding from the random block.
            int blocks = (int)((compSize + 250) / 251);
            var buf = new byte[blocks * 251L];
            Buffer.BlockCopy(comp, 0, buf, 0, comp.Length);
            long pad = buf.Length - compSize;
            if (pad > Random.Length) throw new InvalidOperationException("padding larger than the random block");
            Buffer.BlockCopy(Random, 0, buf, (int)compSize, (int)pad);
            onDisk = Ac21Primitives.EncodeInterleaved(buf, blocks, Ac21Primitives.Rs251);
        }
        else if (encoding == 1)
        {
            // Uncompressed: the raw data region followed by 4 parity bytes per
            // 251-byte block; a short last block is filled from the random block.
            long region = Math.Max(regionSize, compSize);
            int blocks = (int)((region + 250) / 251);
            // Example: region 1000 gives 4 blocks and 1016 bytes, padded later to 1024.
            onDisk = new byte[region + blocks * 4L];
            Buffer.BlockCopy(comp, 0, onDisk, 0, comp.Length);
            var rs = Ac21Primitives.Rs251;
            var cw = new byte[251];
            for (int b = 0; b < blocks; b++)
            {
                long pos = (long)b * 251;
                long len = Math.Min(251, region - pos);
                Array.Clear(cw, 0, 251);
                Buffer.BlockCopy(onDisk, (int)pos, cw, 0, (int)len);
                // The random fill exists only inside the codeword and is not written to disk; only
                // the 4 parity bytes are stored.
                for (long i = len; i < 251; i++) cw[i] = Random[i - len];
                // Parity follows the whole region at 4 bytes per block, in block order.
                Buffer.BlockCopy(rs.Encode(cw, 0), 0, onDisk, (int)(region + b * 4), 4);
            }
        }
        else throw new DwgUnsupportedException($"AC1021: cannot write section encoding {encoding}");

        // Align the whole page to 32 bytes; the page-map size fields stay
        // 32-byte aligned.
        long stored = Ac21Primitives.Align(onDisk.Length, Ac21Primitives.PageAlign);
        var padded = new byte[stored];
        Buffer.BlockCopy(onDisk, 0, padded, 0, onDisk.Length);
        // Example: 1016 bytes become 1024, with 8 random bytes.
        for (long i = onDisk.Length; i < stored; i++) padded[i] = Random[i - onDisk.Length];
        r.OnDisk = padded;
        return r;
    }

    /// <summary>
    /// Re-encode the 1024-byte file-header block (at offset 128) with new metadata;
    /// the bytes after the RS-encoded part are kept from the original.
    /// </summary>
    public byte[] EncodeFileHeader(ulong[] meta, byte[] orig)
    {
        var d = Ac21Primitives.Deinterleave(orig, 128, 3, 239);
        // 272 bytes of metadata: the 264-byte header and its CRC-64 at offset 264.
        var raw = new byte[272];
        for (int i = 0; i < 34; i++) Le.W64(raw, i * 8, meta[i]);
        // The CRC field is zeroed before hashing, matching the check in ParseMetadata.
        Le.W64(raw, Ac21File.iHeaderCrc64 * 8, 0);
        Le.W64(raw, Ac21File.iHeaderCrc64 * 8, Ac21Primitives.MetaCrc(raw, 0, 272, 0));
        var comp = Ac21Primitives.Lz77Compress(raw, 0, 272);
        // The reader always decompresses this record, so storing it raw is not possible here.
        if (comp.Length >= 272) throw new DwgUnsupportedException("AC1021: file-header metadata does not compress");

        // Frame: 16 bytes kept from the original, the compressed-data CRC and length,
        // the compressed data, padding to 8.
        var buf = new byte[717];
        Buffer.BlockCopy(d, 0, buf, 0, 8);
        Buffer.BlockCopy(d, 8, buf, 8, 8);
        Le.W64(buf, 16, Ac21Primitives.MetaCrc(comp, 0, comp.Length, 0));
        Le.W64(buf, 24, (ulong)comp.Length);
        Buffer.BlockCopy(comp, 0, buf, 32, comp.Length);
        int eo = 32 + comp.Length;
        int padded = (eo + 7) & ~7;
        for (int i = eo; i < padded; i++) buf[i] = Random[i - eo];
        // The frame is repeated to fill the 717 data bytes; the rest is random padding.
        int used = 717 / padded;
        for (int t = 1; t < used; t++) Buffer.BlockCopy(buf, 0, buf, t * padded, padded);
        int copied = used * padded;
        for (int i = copied; i < 717; i++) buf[i] = Random[i - copied];

        var parity = Ac21Primitives.EncodeInterleaved(buf, 3, Ac21Primitives.Rs239);
        var outBuf = new byte[1024];
        Buffer.BlockCopy(orig, 128, outBuf, 0, 1024);
        // 765 is 3*255; bytes from 765 up to 1023 keep the original content.
        Buffer.BlockCopy(parity, 0, outBuf, 0, 765);
        return outBuf;
    }

    /// <summary>
    /// Size of a system page for <paramref name="dataSize"/> bytes: room for two
    /// copies of the incompressible data, at least 1024 bytes, aligned to 32.
    /// </summary>
    public static long SystemPageSize(long dataSize)
    {
        long compr = (dataSize + 7) & ~7L;          // incompressible case, worst case
        long blocks = (compr * 2 + 238) / 239;
        // Example: dataSize 1000 gives 9 blocks, or 2295 bytes, which aligns to 2304.
        return Math.Max(1024, Ac21Primitives.Align(blocks * 255, Ac21Primitives.PageAlign));
    }

    /// <summary>
    /// Build a RS(255,239)-interleaved system buffer of exactly
    /// <paramref name="pageSize"/> bytes holding one LZ77-compressed image repeated
    /// as often as fits. When compression does not shrink the data, the raw data is
    /// stored instead.
    /// </summary>
    public Ac21EncodedSystem EncodeSystemPage(byte[] data, long pageSize)
    {
        var r = new Ac21EncodedSystem
        {
            SizeUnc = (ulong)data.Length,
            CrcUnc = Ac21Primitives.MapCrc(data, 0, data.Length, 0),
        };
        var comp = Ac21Primitives.Lz77Compress(data, 0, data.Length);
        if (comp.Length >= data.Length) comp = (byte[])data.Clone();
        r.SizeComp = (ulong)comp.Length;
        r.CrcComp = Ac21Primitives.MapCrc(comp, 0, comp.Length, 0);

        long csize = (comp.Length + 7) & ~7L;
        long blocks = pageSize / 255;
        // Corr is the number of image copies that fit. Example: pageSize 2304 gives 9 blocks and
        // 2151 data bytes, so a 1000-byte image fits twice. The reader then needs ceil(2000/239) =
        // 9 blocks.
        r.Corr = (ulong)(blocks * 239 / csize);
        if (r.Corr < 1) throw new InvalidOperationException("system page does not fit");

        long used = csize * (long)r.Corr;
        var region = new byte[used];
        for (long i = 0; i < (long)r.Corr; i++)
            Buffer.BlockCopy(comp, 0, region, (int)(i * csize), comp.Length);

        // Since used is at most blocks*239, rows never exceed blocks and encoded fits in pageSize.
        int rows = (int)((used + 238) / 239);
        var rowBuf = new byte[rows * 239L];
        Buffer.BlockCopy(region, 0, rowBuf, 0, region.Length);
        {
            long pad = rowBuf.Length - region.Length;
            for (long i = 0; i < pad; i++) rowBuf[region.Length + i] = Random[i];
        }

        var encoded = Ac21Primitives.EncodeInterleaved(rowBuf, rows, Ac21Primitives.Rs239);  // rows * 255

        var onDisk = new byte[pageSize];
        Buffer.BlockCopy(encoded, 0, onDisk, 0, encoded.Length);
        long datLen = blocks * 255;
        for (long i = datLen; i < pageSize; i++) onDisk[i] = Random[i - datLen];
        r.OnDisk = onDisk;
        return r;
    }
}
