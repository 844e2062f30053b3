/*
 * Finds HANDSEED in an AcDb:Header section and rebuilds the section with a new seed value. Locate
 * runs ACadSharp's DwgHeaderReader over the section through RecordingReader, which passes every
 * call on until the first handle reference. At that point it records the handle's start and end
 * bit positions and its value, then aborts the read with SeedFoundException. Splice uses the
 * resulting HeaderInfo to copy the data region bit by bit around the old handle and write the new
 * one, then updates the size fields and recomputes the CRC. The Aux helpers compute and compare
 * the 32-bit copy of the seed kept in the aux data.
 */
using System;
using System.IO;
using System.Text;
using ACadSharp;
using ACadSharp.Header;
using ACadSharp.IO;
using ACadSharp.IO.DWG;
using ACadSharp.IO.DWG.DwgStreamReaders;
using CSUtilities.Converters;
using CSMath;

namespace Garvavel.DwgEngine.Container
{
    /// <summary>Thrown once HANDSEED has been read, to stop <see cref="DwgHeaderReader"/> there.</summary>
    internal sealed class SeedFoundException : Exception { }

    /// <summary>Passes every read through to the wrapped reader and remembers where HANDSEED lies.</summary>
    internal sealed class RecordingReader : IDwgStreamReader
    {
        private readonly IDwgStreamReader _i;
        public ulong SeedValue;
        /// <summary>
        /// Bit positions are measured from the start of the wrapped stream and stay -1 until a
        /// handle has been read.
        /// </summary>
        public long SeedStartBit = -1, SeedEndBit = -1;
        public RecordingReader(IDwgStreamReader inner) { _i = inner; }
        /// <summary>
        /// Reads the value through the wrapped reader, records where it began and ended, then
        /// throws so the header read stops right after the first handle; it never returns normally.
        /// </summary>
        private ulong Seed(Func<ulong> read)
        {
            long a = _i.PositionInBits();
            ulong v = read();
            SeedStartBit = a; SeedEndBit = _i.PositionInBits(); SeedValue = v;
            throw new SeedFoundException();
        }
        public ulong HandleReference() { return Seed(() => _i.HandleReference()); }
        public ulong HandleReference(ulong referenceHandle) { return Seed(() => _i.HandleReference(referenceHandle)); }
        public ulong HandleReference(ulong referenceHandle, out DwgReferenceType reference)
        {
            // An out parameter cannot be captured by a lambda and must be assigned before
            // returning, so the lambda writes into the local r and reference gets a default first.
            reference = DwgReferenceType.Undefined; DwgReferenceType r = 0;
            ulong v = Seed(() => _i.HandleReference(referenceHandle, out r));
            reference = r; return v;
        }
        public short ReadShort<T>() where T : IEndianConverter, new() { return _i.ReadShort<T>(); }

        public int BitShift { get { return _i.BitShift; } }
        public Encoding Encoding { get { return _i.Encoding; } set { _i.Encoding = value; } }
        public bool IsEmpty { get { return _i.IsEmpty; } }
        public long Position { get { return _i.Position; } set { _i.Position = value; } }
        public Stream Stream { get { return _i.Stream; } }
        public void Advance(int offset) { _i.Advance(offset); }
        public void AdvanceByte() { _i.AdvanceByte(); }
        public long PositionInBits() { return _i.PositionInBits(); }
        public XY Read2BitDouble() { return _i.Read2BitDouble(); }
        public XY Read2BitDoubleWithDefault(XY defValues) { return _i.Read2BitDoubleWithDefault(defValues); }
        public byte Read2Bits() { return _i.Read2Bits(); }
        public XY Read2RawDouble() { return _i.Read2RawDouble(); }
        public XYZ Read3BitDouble() { return _i.Read3BitDouble(); }
        public XYZ Read3BitDoubleWithDefault(XYZ defValues) { return _i.Read3BitDoubleWithDefault(defValues); }
        public XYZ Read3RawDouble() { return _i.Read3RawDouble(); }
        public DateTime Read8BitJulianDate() { return _i.Read8BitJulianDate(); }
        public bool ReadBit() { return _i.ReadBit(); }
        public short ReadBitAsShort() { return _i.ReadBitAsShort(); }
        public double ReadBitDouble() { return _i.ReadBitDouble(); }
        public double ReadBitDoubleWithDefault(double def) { return _i.ReadBitDoubleWithDefault(def); }
        public XYZ ReadBitExtrusion() { return _i.ReadBitExtrusion(); }
        public int ReadBitLong() { return _i.ReadBitLong(); }
        public long ReadBitLongLong() { return _i.ReadBitLongLong(); }
        public short ReadBitShort() { return _i.ReadBitShort(); }
        public bool ReadBitShortAsBool() { return _i.ReadBitShortAsBool(); }
        public double ReadBitThickness() { return _i.ReadBitThickness(); }
        public byte ReadByte() { return _i.ReadByte(); }
        public byte[] ReadBytes(int length) { return _i.ReadBytes(length); }
        public Color ReadCmColor(bool useTextStream = false) { return _i.ReadCmColor(useTextStream); }
        public Color ReadColorByIndex() { return _i.ReadColorByIndex(); }
        public DateTime ReadDateTime() { return _i.ReadDateTime(); }
        public double ReadDouble() { return _i.ReadDouble(); }
        public Color ReadEnColor(out Transparency transparency, out bool flag) { return _i.ReadEnColor(out transparency, out flag); }
        public int ReadInt() { return _i.ReadInt(); }
        public ulong ReadModularChar() { return _i.ReadModularChar(); }
        public int ReadModularShort() { return _i.ReadModularShort(); }
        public ObjectType ReadObjectType() { return _i.ReadObjectType(); }
        public char ReadRawChar() { return _i.ReadRawChar(); }
        public long ReadRawLong() { return _i.ReadRawLong(); }
        public ulong ReadRawULong() { return _i.ReadRawULong(); }
        public byte[] ReadSentinel() { return _i.ReadSentinel(); }
        public short ReadShort() { return _i.ReadShort(); }
        public long ReadSignedModularChar() { return _i.ReadSignedModularChar(); }
        public string ReadTextUnicode() { return _i.ReadTextUnicode(); }
        public TimeSpan ReadTimeSpan() { return _i.ReadTimeSpan(); }
        public uint ReadUInt() { return _i.ReadUInt(); }
        public string ReadVariableText() { return _i.ReadVariableText(); }
        public ushort ResetShift() { return _i.ResetShift(); }
        public long SetPositionByFlag(long position) { return _i.SetPositionByFlag(position); }
        public void SetPositionInBits(long positon) { _i.SetPositionInBits(positon); }
    }

    /// <summary>
    /// Where <c>AcDb:Header</c> keeps HANDSEED, and the same section put back with only that
    /// value changed, spliced bit by bit around it.
    /// </summary>
    internal static class SeedSplicer
    {
        /// <summary>
        /// Only these five version strings are accepted; any other string throws.
        /// </summary>
        public static ACadVersion ToVersion(string v)
        {
            switch (v)
            {
                case "AC1018": return ACadVersion.AC1018;
                case "AC1021": return ACadVersion.AC1021;
                case "AC1024": return ACadVersion.AC1024;
                case "AC1027": return ACadVersion.AC1027;
                case "AC1032": return ACadVersion.AC1032;
                default: throw new DwgUnsupportedException("unsupported version " + v);
            }
        }

        public sealed class HeaderInfo
        {
            /// <summary>
            /// DataStart and DataSize bound the bit-coded data in bytes, while SeedStartBit and
            /// SeedEndBit span the whole handle field including its code and length nibbles.
            /// </summary>
            public int DataStart, DataSize;
            public long SeedStartBit, SeedEndBit;
            public ulong Seed;
            /// <summary>
            /// Set for AC1021 and later, where Splice also adjusts the leading uint32 of the data
            /// by the change in bits.
            /// </summary>
            public bool HasSizeInBits;
            public int SizeFieldPos = 16; // RL_DataSize, inside the CRC
        }

        public static HeaderInfo Locate(string version, byte[] hdr, int maintenance, Encoding enc)
        {
            var v = ToVersion(version);
            var info = new HeaderInfo { HasSizeInBits = (int)v >= (int)ACadVersion.AC1021 };
            // 38 bytes is the fixed framing alone: 20 bytes before the data, a 2-byte CRC and 16
            // trailing bytes.
            if (hdr.Length < 38) throw new DwgUnsupportedException("AcDb:Header is too short");
            info.DataStart = 0x14; // fixed StartSentinel + RL_DataSize
            // Because && binds tighter than ||, the extra field applies to AC1024 and later with
            // maintenance above 3, or to AC1032 and later regardless of maintenance.
            if ((int)v >= (int)ACadVersion.AC1024 && maintenance > 3 || (int)v >= (int)ACadVersion.AC1032)
                info.DataStart += 4; // RL_2010_PropsSize
            info.DataSize = Ac18Util.I32(hdr, 16);
            // The section must be exactly framing plus data, so a DataSize of 1000 with a
            // DataStart of 20 needs a length of 1038.
            if (info.DataSize <= 0 || info.DataStart + info.DataSize + 2 + 16 != hdr.Length)
                throw new DwgUnsupportedException("AcDb:Header size field does not match the section");

            // The stream covers the whole section, so recorded bit positions are relative to its
            // first byte, which the range check below relies on.
            var stream = DwgStreamReaderBase.GetStreamHandler(v, new MemoryStream(hdr, false), null, false);
            stream.Encoding = enc;
            var rec = new RecordingReader(stream);
            var reader = new DwgHeaderReader(v, rec, new CadHeader());
            try
            {
                // Read is expected to stop by SeedFoundException; finishing normally means no
                // handle was read.
                reader.Read(maintenance, out _);
                throw new DwgUnsupportedException("HANDSEED was not reached in AcDb:Header");
            }
            catch (SeedFoundException) { }
            info.SeedStartBit = rec.SeedStartBit; info.SeedEndBit = rec.SeedEndBit; info.Seed = rec.SeedValue;
            if (info.SeedStartBit < info.DataStart * 8L || info.SeedEndBit > (long)(info.DataStart + info.DataSize) * 8)
                throw new DwgUnsupportedException("HANDSEED lies outside the header data region");
            // The first 4 bits are the handle code, and only code 0 is accepted because PutHandle
            // always writes code 0.
            if (GetBits(hdr, info.SeedStartBit, 4) != 0)
                throw new DwgUnsupportedException("HANDSEED uses a relative handle code");
            return info;
        }

        /// <summary>
        /// Reads n bits most significant first, taking each byte from bit 7 down; byte 0xA5 at
        /// bitPos 0 with n = 4 gives 0xA.
        /// </summary>
        public static long GetBits(byte[] b, long bitPos, int n)
        {
            long v = 0;
            for (int i = 0; i < n; i++)
            {
                long p = bitPos + i;
                v = (v << 1) | (b[p >> 3] >> (7 - (int)(p & 7)) & 1);
            }
            return v;
        }

        /// <summary>
        /// Writes bits MSB first into a zeroed buffer and only ever sets 1 bits, so each position
        /// must be written once.
        /// </summary>
        private sealed class BitSink
        {
            public readonly byte[] Buf;
            public long Pos;
            public BitSink(int bytes) { Buf = new byte[bytes]; }
            public void Put(long value, int n)
            {
                for (int i = n - 1; i >= 0; i--)
                {
                    if ((value >> i & 1) != 0) Buf[Pos >> 3] |= (byte)(0x80 >> (int)(Pos & 7));
                    Pos++;
                }
            }
            public void CopyBits(byte[] src, long from, long to)
            {
                for (long p = from; p < to; p++)
                {
                    if ((src[p >> 3] >> (7 - (int)(p & 7)) & 1) != 0) Buf[Pos >> 3] |= (byte)(0x80 >> (int)(Pos & 7));
                    Pos++;
                }
            }
        }

        /// <summary>
        /// Writes code 0, then the byte count n in the next 4 bits, then n bytes most significant
        /// first. So 0x1A2B gives 0, 2, 0x1A, 0x2B for 24 bits, and 0 gives just 8 bits.
        /// </summary>
        private static void PutHandle(BitSink s, ulong value)
        {
            int n = 0;
            for (ulong v = value; v != 0; v >>= 8) n++;
            s.Put(0, 4);
            s.Put(n, 4);
            for (int i = n - 1; i >= 0; i--) s.Put((long)(value >> (8 * i)) & 0xFF, 8);
        }

        /// <summary>
        /// Returns the same bit length PutHandle writes for this value.
        /// </summary>
        public static int HandleBits(ulong value)
        {
            int n = 0;
            for (ulong v = value; v != 0; v >>= 8) n++;
            return 8 + 8 * n;
        }

        public static byte[] Splice(string version, byte[] hdr, HeaderInfo info, ulong newSeed)
        {
            long oldBits = info.SeedEndBit - info.SeedStartBit;
            // Handle fields grow or shrink by whole bytes: going from 0xFF (16 bits) to 0x100 (24
            // bits) gives a delta of 8 and one more data byte. Any other difference is refused,
            // since DataSize counts bytes.
            long delta = HandleBits(newSeed) - oldBits;
            if (delta % 8 != 0) throw new DwgUnsupportedException("HANDSEED splice would not keep byte alignment");
            int deltaBytes = (int)(delta / 8);
            int dataStart = info.DataStart, dataEnd = info.DataStart + info.DataSize;
            int newDataSize = info.DataSize + deltaBytes;

            var w = new BitSink(newDataSize);
            long start = dataStart * 8L, end = dataEnd * 8L;
            // Bits between the data start and the old handle, and from its end to the data end,
            // are copied unchanged.
            w.CopyBits(hdr, start, info.SeedStartBit);
            PutHandle(w, newSeed);
            w.CopyBits(hdr, info.SeedEndBit, end);
            if (w.Pos != (long)newDataSize * 8) throw new InvalidOperationException("splice length mismatch");

            if (info.HasSizeInBits)
            {
                // On AC1021 and later the data begins with a uint32 that is moved by the same
                // number of bits the handle changed.
                long p = Ac18Util.U32(w.Buf, 0);
                Ac18Util.PutU32(w.Buf, 0, (uint)(p + delta));
            }
            var result = new byte[dataStart + newDataSize + 2 + 16];
            Buffer.BlockCopy(hdr, 0, result, 0, dataStart);
            // The new size goes into the prefix before the CRC is taken, since the CRC starts at
            // offset 16 and covers it.
            Ac18Util.PutU32(result, 16, (uint)newDataSize);
            Buffer.BlockCopy(w.Buf, 0, result, dataStart, newDataSize);
            // The CRC covers the size field, any props-size field and the data, and is stored
            // little-endian right after the data.
            ushort crc = Ac18Util.Crc16(0xC0C1, result, 16, dataStart + newDataSize - 16);
            result[dataStart + newDataSize] = (byte)crc;
            result[dataStart + newDataSize + 1] = (byte)(crc >> 8);
            // The 16 bytes after the old CRC are carried over unchanged.
            Buffer.BlockCopy(hdr, dataEnd + 2, result, dataStart + newDataSize + 2, 16);
            return result;
        }

        public static bool CrcOk(byte[] hdr, HeaderInfo info)
        {
            int end = info.DataStart + info.DataSize;
            // Uses the same coverage as Splice: from offset 16 through the data, compared with the
            // little-endian word after it.
            return Ac18Util.Crc16(0xC0C1, hdr, 16, end - 16) == (hdr[end] | hdr[end + 1] << 8);
        }

        /// <summary>Offset of the uint32 copy of HANDSEED in the aux data. It holds 0xFFFFFFFF
        /// once the seed reaches INT32_MAX, otherwise the same seed the header has.</summary>
        public static int AuxSeedOffset(string version)
        {
            // Of the versions ToVersion accepts, only AC1032 is above AC1027, so it alone uses the
            // second offset.
            return (int)ToVersion(version) <= (int)ACadVersion.AC1027 ? 79 : 85;
        }

        public static uint AuxValue(ulong seed)
        {
            // Seeds below 0x7FFFFFFF are stored as they are; 0x7FFFFFFE stays 0x7FFFFFFE, while
            // 0x7FFFFFFF and anything above become 0xFFFFFFFF.
            return seed < 0x7FFFFFFF ? (uint)seed : 0xFFFFFFFFu;
        }

        public static bool AuxMatches(string version, byte[] aux, ulong seed)
        {
            int pos = AuxSeedOffset(version);
            // An aux block too short to hold the four bytes counts as no match rather than
            // throwing.
            return aux.Length >= pos + 4 && Ac18Util.U32(aux, pos) == AuxValue(seed);
        }
    }
}
