// Stand-in for ACadSharp's DWG internals the engine reaches by name (internal in the real library,
// public here): the bit-stream reader interface, the header and object readers, the document builder
// and templates, LZ77 AC18/AC21, and the AC1021 CRC, checksum, random-block and Reed-Solomon helpers.
// Each member that would do DWG work throws NotSupportedException (see StandIn.Refuse).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ACadSharp.Classes;
using ACadSharp.Header;
using ACadSharp.IO.DWG.DwgStreamReaders;
using ACadSharp.IO.Templates;
using CSMath;
using CSUtilities.Converters;

namespace ACadSharp.IO.DWG
{
    public enum DwgReferenceType { Undefined = 0, SoftOwnership = 2, HardOwnership = 3, SoftPointer = 4, HardPointer = 5 }

    public class DwgHeaderHandlesCollection
    {
        public ulong? STYLE_CONTROL_OBJECT { get; set; }
    }

    public class DwgHeaderReader
    {
        /// <summary>
        /// This stub's constructor keeps none of its arguments, whereas ACadSharp's header reader
        /// uses the version and stream reader to fill the header it is given; since Read refuses
        /// here, that header is never filled.
        /// </summary>
        public DwgHeaderReader(ACadVersion version, IDwgStreamReader reader, CadHeader header) { }
        public void Read(int maintenanceVersion, out DwgHeaderHandlesCollection objectPointers)
            => throw StandIn.Refuse("DwgHeaderReader.Read");
    }

    public class DwgDocumentBuilder
    {
        public DwgDocumentBuilder(ACadVersion version, CadDocument document, DwgReaderConfiguration configuration) { }
        public bool TryGetObjectTemplate<T>(ulong? handle, out T template) where T : ICadObjectTemplate
            => throw StandIn.Refuse("DwgDocumentBuilder.TryGetObjectTemplate");
    }

    public class DwgObjectReader
    {
        public DwgObjectReader(ACadVersion version, DwgDocumentBuilder builder, IDwgStreamReader reader,
            Queue<ulong> handles, Dictionary<ulong, long> handleMap, DxfClassCollection classes) { }
        public void Read() => throw StandIn.Refuse("DwgObjectReader.Read");
    }

    public class DwgLZ77AC18Compressor
    {
        public void Compress(byte[] source, int offset, int totalSize, Stream dest)
            => throw StandIn.Refuse("DwgLZ77AC18Compressor.Compress");
    }

    public static class DwgLZ77AC18Decompressor
    {
        public static Stream Decompress(Stream compressed, long decompressedSize)
            => throw StandIn.Refuse("DwgLZ77AC18Decompressor.Decompress");
    }

    public static class DwgChecksumCalculatorAC21
    {
        public static uint Calculate(uint seed, byte[] buffer, uint offset, uint size)
            => throw StandIn.Refuse("DwgChecksumCalculatorAC21.Calculate");
    }

    public static class CRC
    {
        public static ulong Encode(byte[] buffer, uint offset, uint size, ulong seed, bool variant1)
            => throw StandIn.Refuse("CRC.Encode");
        public static ulong UpdateSeed1(ulong seed, uint size) => throw StandIn.Refuse("CRC.UpdateSeed1");
        public static ulong UpdateSeed2(ulong seed, uint size) => throw StandIn.Refuse("CRC.UpdateSeed2");
    }

    public class CrcRandomEncoding
    {
        public byte[] RandomBlock => throw StandIn.Refuse("CrcRandomEncoding.RandomBlock");
        public void Initialize(ulong seed) => throw StandIn.Refuse("CrcRandomEncoding.Initialize");
    }

    public class ReedSolomon
    {
        public static ReedSolomon Rs255_239 { get; } = new ReedSolomon();
        public static ReedSolomon Rs255_251 { get; } = new ReedSolomon();
        public uint BlockSize => throw StandIn.Refuse("ReedSolomon.BlockSize");
        public byte[] Encode(byte[] data, uint offset) => throw StandIn.Refuse("ReedSolomon.Encode");
    }
}

namespace ACadSharp.IO.DWG.DwgStreamReaders
{
    public interface IDwgStreamReader
    {
        int BitShift { get; }
        Encoding Encoding { get; set; }
        bool IsEmpty { get; }
        long Position { get; set; }
        Stream Stream { get; }
        void Advance(int offset);
        void AdvanceByte();
        ulong HandleReference();
        ulong HandleReference(ulong referenceHandle);
        ulong HandleReference(ulong referenceHandle, out DwgReferenceType reference);
        long PositionInBits();
        XY Read2BitDouble();
        XY Read2BitDoubleWithDefault(XY defValues);
        byte Read2Bits();
        XY Read2RawDouble();
        XYZ Read3BitDouble();
        XYZ Read3BitDoubleWithDefault(XYZ defValues);
        XYZ Read3RawDouble();
        DateTime Read8BitJulianDate();
        bool ReadBit();
        short ReadBitAsShort();
        double ReadBitDouble();
        double ReadBitDoubleWithDefault(double def);
        XYZ ReadBitExtrusion();
        int ReadBitLong();
        long ReadBitLongLong();
        short ReadBitShort();
        bool ReadBitShortAsBool();
        double ReadBitThickness();
        byte ReadByte();
        byte[] ReadBytes(int length);
        Color ReadCmColor(bool useTextStream = false);
        Color ReadColorByIndex();
        DateTime ReadDateTime();
        double ReadDouble();
        Color ReadEnColor(out Transparency transparency, out bool flag);
        int ReadInt();
        ulong ReadModularChar();
        int ReadModularShort();
        ObjectType ReadObjectType();
        char ReadRawChar();
        long ReadRawLong();
        ulong ReadRawULong();
        byte[] ReadSentinel();
        short ReadShort();
        short ReadShort<T>() where T : IEndianConverter, new();
        long ReadSignedModularChar();
        string ReadTextUnicode();
        TimeSpan ReadTimeSpan();
        uint ReadUInt();
        string ReadVariableText();
        ushort ResetShift();
        long SetPositionByFlag(long position);
        void SetPositionInBits(long positon);
    }

    public static class DwgStreamReaderBase
    {
        public static IDwgStreamReader GetStreamHandler(ACadVersion version, Stream stream, Encoding encoding, bool resetPosition)
            => throw StandIn.Refuse("DwgStreamReaderBase.GetStreamHandler (DWG bit-stream reader)");
    }

    public class DwgLZ77AC21Decompressor
    {
        public void Decompress(byte[] source, uint initialOffset, uint length, byte[] buffer)
            => throw StandIn.Refuse("DwgLZ77AC21Decompressor.Decompress");
    }
}

namespace ACadSharp.IO.DWG.DwgStreamWriters
{
    public class DwgLZ77AC21Compressor
    {
        public void Compress(byte[] source, int offset, int totalSize, Stream dest)
            => throw StandIn.Refuse("DwgLZ77AC21Compressor.Compress");
    }
}

namespace ACadSharp.IO.Templates
{
    public interface ICadObjectTemplate
    {
        CadObject CadObject { get; }
    }

    public interface ICadTableTemplate : ICadObjectTemplate { }

    public class CadTemplate : ICadObjectTemplate
    {
        public CadObject CadObject { get; set; }
        public ulong? XDictHandle { get; set; }
    }

    public class CadDictionaryTemplate : CadTemplate
    {
        public Dictionary<string, ulong?> Entries { get; } = new Dictionary<string, ulong?>();
    }
}
