using System;
using System.Text;

namespace Garvavel.DwgEngine.Edits
{
    /// <summary>A span of bit offsets inside the object bitstream [Start, End).</summary>
    internal struct BitSpan
    {
        public long Start, End;
        public BitSpan(long start, long end) { Start = start; End = end; }
        public long Length => End - Start;
        public override string ToString() => "[" + Start + "," + End + ")";
    }

    /// <summary>One decoded handle reference: raw absolute value + its own bit span, so the
    /// emitter can keep it verbatim where it still resolves or retarget it.</summary>
    internal struct HandleRef
    {
        public int Code;          // 0..5 absolute, 6/8/10/12 relative to owner handle
        public ulong Value;       // raw wire value (absolute) or offset (relative)
        public BitSpan Span;      // bits of this reference in the record's own handle stream

        /// <summary>Absolute handle value given the owning object's handle (for resolution).</summary>
        public ulong Resolve(ulong own)
        {
            switch (Code)
            {
                case 6: return own + 1uL;
                case 8: return own - 1uL;
                case 10: return own + Value;
                case 12: return own - Value;
                default: return Value;
            }
        }
    }

    /// <summary>
    /// Minimal DWG bit-level READER over an in-memory region (decoder side).
    /// Every positioned read is bounds-checked against the region limit and throws
    /// <see cref="DwgUnsupportedException"/> on overrun.
    /// </summary>
    internal sealed class BitReader
    {
        private readonly byte[] _d;
        private readonly long _limit; // bit offset of the region end (exclusive)
        public long Pos;

        public BitReader(byte[] data, long startBit = 0, long? limitBits = null)
        {
            _d = data;
            Pos = startBit;
            // Without an explicit limit the whole array is readable.
            _limit = limitBits ?? data.Length * 8L;
        }

        public long Limit => _limit;

        private void Need(long n)
        {
            // The check runs before any byte is touched, so an overrun throws
            // DwgUnsupportedException rather than an index error.
            if (Pos + n > _limit)
                throw new DwgUnsupportedException("record ended while reading (bit " + Pos
                    + " + " + n + " > " + _limit + ")");
        }

        public bool ReadBit()
        {
            Need(1);
            // Bits are MSB-first, so bit offset 0 is mask 0x80 of byte 0.
            bool b = (_d[Pos >> 3] & (0x80 >> (int)(Pos & 7))) != 0;
            Pos++;
            return b;
        }

        public uint ReadBits(int n)
        {
            // At most 32 bits, because the result is a uint.
            if (n < 0 || n > 32) throw new ArgumentOutOfRangeException(nameof(n));
            Need(n);
            uint v = 0;
            for (int i = 0; i < n; i++)
            {
                v = (v << 1) | (uint)((_d[Pos >> 3] >> (7 - (int)(Pos & 7))) & 1);
                Pos++;
            }
            return v;
        }

        public byte ReadByte() => (byte)ReadBits(8);
        public int Read2Bits() => (int)ReadBits(2);
        public byte[] ReadBytes(int n)
        {
            var r = new byte[n];
            for (int i = 0; i < n; i++) r[i] = ReadByte();
            return r;
        }

        /// <summary>"RS": a 16-bit little-endian short.</summary>
        public ushort ReadRS()
        {
            byte lo = ReadByte();
            byte hi = ReadByte();
            return (ushort)(lo | (hi << 8));
        }

        /// <summary>"RL": a 32-bit little-endian int.</summary>
        public int ReadRL()
        {
            var b = ReadBytes(4);
            return b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24);
        }

        /// <summary>"RD": a 64-bit little-endian IEEE754 double.</summary>
        public double ReadRD() => BitConverter.ToDouble(ReadBytes(8), 0);

        // Bit-pair-coded primitives.
        public short ReadBS()
        {
            // Two-bit code: 0 reads a full RS, 1 reads one byte, 2 means 0 and 3 means 256.
            switch (Read2Bits())
            {
                case 0: return (short)ReadRS();
                case 1: return ReadByte();
                case 2: return 0;
                default: return 256;
            }
        }

        public int ReadBL()
        {
            switch (Read2Bits())
            {
                case 0: return ReadRL();
                case 1: return ReadByte();
                case 2: return 0;
                default: throw new DwgUnsupportedException("BL code 11");
            }
        }

        /// <summary>"BLL": 3-bit length L, then L bytes.</summary>
        public long ReadBLL()
        {
            // The length is 0 to 7 bytes, assembled little-endian. Zero length yields 0.
            int len = (int)ReadBits(3);
            ulong v = 0;
            for (int i = 0; i < len; i++) v |= (ulong)ReadByte() << (8 * i);
            return (long)v;
        }

        public double ReadBD()
        {
            switch (Read2Bits())
            {
                case 0: return ReadRD();
                case 1: return 1.0;
                case 2: return 0.0;
                default: throw new DwgUnsupportedException("BD code 11");
            }
        }

        /// <summary>"DD": bit-pair double default-compressed against <paramref name="def"/>.
        /// Codes: 0 = default; 1 = the low four bytes are read, the high four come from the
        /// default; 2 = bytes 4 and 5, then bytes 0..3 are read, bytes 6 and 7 come from the
        /// default; 3 = full RD.</summary>
        public double ReadDD(double def)
        {
            // The default's bytes are the starting point; each code overwrites only the bytes it
            // reads.
            var bytes = BitConverter.GetBytes(def); // little-endian 8 bytes
            switch (Read2Bits())
            {
                case 0:
                    return def;
                case 1:
                    for (int i = 0; i < 4; i++) bytes[i] = ReadByte();
                    return BitConverter.ToDouble(bytes, 0);
                case 2:
                    // Code 2 reads bytes 4 and 5 before bytes 0 to 3, and the writer emits them in
                    // the same order.
                    bytes[4] = ReadByte();
                    bytes[5] = ReadByte();
                    for (int i = 0; i < 4; i++) bytes[i] = ReadByte();
                    return BitConverter.ToDouble(bytes, 0);
                default:
                    return ReadRD();
            }
        }

        /// <summary>Extrusion: 1 flag bit; if clear, three BDs follow.</summary>
        public void SkipBE() { if (!ReadBit()) { ReadBD(); ReadBD(); ReadBD(); } } // x,y,z
        public void SkipBT() { if (!ReadBit()) { ReadBD(); } } // thickness

        /// <summary>Decode one handle reference: byte { code:4 | counter:4 },
        /// then `counter` big-endian value bytes.</summary>
        public HandleRef ReadHandle()
        {
            // The span starts at the code byte, so it covers the whole reference including its
            // header.
            long start = Pos;
            byte b = ReadByte();
            int code = b >> 4, counter = b & 0xF;
            ulong v = 0;
            // Value bytes are big-endian, unlike the little-endian RS and RL.
            for (int i = 0; i < counter; i++) v = (v << 8) | ReadByte();
            if (code > 5 && code != 6 && code != 8 && code != 10 && code != 12)
                throw new DwgUnsupportedException("invalid handle reference code " + code);
            // Codes 6 and 8 imply an offset of one and must carry no bytes.
            if ((code == 6 || code == 8) && counter != 0)
                throw new DwgUnsupportedException("relative handle code with data");
            return new HandleRef { Code = code, Value = v, Span = new BitSpan(start, Pos) };
        }

        /// <summary>MC: 7-bit little-endian groups, bit 0x80 of a byte = continuation.</summary>
        public ulong ReadMC()
        {
            ulong v = 0;
            int shift = 0;
            while (true)
            {
                byte b = ReadByte();
                v |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
                shift += 7;
            }
            return v;
        }
    }

    /// <summary>
    /// DWG bit-level WRITER (encoder side): MSB-first within bytes, the mirror of the
    /// reader's primitives. Growable.
    /// </summary>
    internal sealed class BitWriter
    {
        private byte[] _b = new byte[64];
        public long Len; // bits written

        private void Grow(long bits)
        {
            // The byte count is rounded up. Growth at least doubles the buffer, so repeated small
            // writes stay cheap.
            long need = (Len + bits + 7) >> 3;
            if (need > _b.Length) Array.Resize(ref _b, (int)Math.Max(need, _b.Length * 2L));
        }

        public void WriteBit(bool v)
        {
            Grow(1);
            // Only 1 bits are ORed in. This relies on unwritten buffer bytes being zero, as new
            // and resized arrays are.
            if (v) _b[Len >> 3] |= (byte)(0x80 >> (int)(Len & 7));
            Len++;
        }

        public void WriteBits(ulong v, int n)
        {
            Grow(n);
            // The value's highest of the n bits is written first, matching the MSB-first reader.
            for (int i = n - 1; i >= 0; i--)
            {
                if (((v >> i) & 1) != 0) _b[Len >> 3] |= (byte)(0x80 >> (int)(Len & 7));
                Len++;
            }
        }

        public void WriteByte(byte v) => WriteBits(v, 8);
        public void WriteBytes(byte[] a) { foreach (var x in a) WriteByte(x); }
        public void WriteRS(ushort v) { WriteByte((byte)v); WriteByte((byte)(v >> 8)); }
        public void WriteRL(int v) { for (int i = 0; i < 4; i++) WriteByte((byte)(v >> (8 * i))); }
        public void WriteRD(double v) => WriteBytes(BitConverter.GetBytes(v));

        public void WriteBS(int v)
        {
            // 0 and 256 have their own codes and 1 to 255 take one byte. Anything else, negatives
            // included, is cut to 16 bits as an RS.
            if (v == 0) { WriteBits(2, 2); return; }
            if (v == 256) { WriteBits(3, 2); return; }
            if (v > 0 && v < 256) { WriteBits(1, 2); WriteByte((byte)v); return; }
            WriteBits(0, 2); WriteRS((ushort)v);
        }

        public void WriteBL(int v)
        {
            if (v == 0) { WriteBits(2, 2); return; }
            if (v > 0 && v < 256) { WriteBits(1, 2); WriteByte((byte)v); return; }
            WriteBits(0, 2); WriteRL(v);
        }

        public void WriteBD(double v)
        {
            long bits = BitConverter.DoubleToInt64Bits(v);
            // Bit patterns are compared, so -0.0 is not taken for 0.0 and goes out as a full RD.
            if (bits == BitConverter.DoubleToInt64Bits(1.0)) { WriteBits(1, 2); return; }
            if (bits == 0) { WriteBits(2, 2); return; }
            WriteBits(0, 2); WriteRD(v);
        }

        /// <summary>DD compression against <paramref name="def"/> (exact mirror of the reader).</summary>
        public void WriteDD(double v, double def)
        {
            var a = BitConverter.GetBytes(v);
            var d = BitConverter.GetBytes(def);
            // Equality is by bit pattern, so -0.0 against a 0.0 default is not written as code 0.
            if (BitConverter.DoubleToInt64Bits(v) == BitConverter.DoubleToInt64Bits(def)) { WriteBits(0, 2); return; }
            // If bytes 4 to 7 match the default, code 1 sends only bytes 0 to 3. If just bytes 6
            // and 7 match, code 2 also sends bytes 4 and 5.
            bool highDiffers = a[4] != d[4] || a[5] != d[5] || a[6] != d[6] || a[7] != d[7];
            bool midDiffers = a[6] != d[6] || a[7] != d[7];
            if (!highDiffers)
            {
                WriteBits(1, 2);
                for (int i = 0; i < 4; i++) WriteByte(a[i]);
            }
            else if (!midDiffers)
            {
                WriteBits(2, 2);
                WriteByte(a[4]); WriteByte(a[5]);
                for (int i = 0; i < 4; i++) WriteByte(a[i]);
            }
            else
            {
                WriteBits(3, 2);
                WriteBytes(a);
            }
        }

        public void WriteHandle(int code, ulong value)
        {
            int counter = 0;
            // The counter is the minimal number of value bytes. A value of 0 writes only the code
            // byte, and 0x1234 writes counter 2 then 12 34.
            for (ulong v = value; v != 0; v >>= 8) counter++;
            WriteByte((byte)((code << 4) | counter));
            for (int i = counter - 1; i >= 0; i--) WriteByte((byte)(value >> (8 * i)));
        }

        /// <summary>Copy an arbitrary bit range verbatim (untouched byte-exact pass-through).</summary>
        public void CopyBits(byte[] src, long start, long len)
        {
            if (len <= 0) return;
            Grow(len);
            // The bulk copy is used only when both positions sit on byte boundaries. Leftover
            // bits, or unaligned ranges, go through the bit loop.
            if ((Len & 7) == 0 && (start & 7) == 0)
            {
                // byte-aligned fast path: bulk copy
                long whole = len >> 3;
                Buffer.BlockCopy(src, (int)(start >> 3), _b, (int)(Len >> 3), (int)whole);
                Len += whole * 8;
                start += whole * 8;
                len -= whole * 8;
            }
            for (long i = 0; i < len; i++)
            {
                long p = start + i;
                bool bit = (src[p >> 3] & (0x80 >> (int)(p & 7))) != 0;
                if (bit) _b[Len >> 3] |= (byte)(0x80 >> (int)(Len & 7));
                Len++;
            }
        }

        /// <summary>
        /// The default pads with 1 bits, and false pads with zeros.
        /// </summary>
        public void PadToByte(bool ones = true) { while ((Len & 7) != 0) WriteBit(ones); }

        /// <summary>The written bits as a byte array (trailing bits of the last byte are 0).</summary>
        public byte[] ToArray()
        {
            // Bits past Len in the last byte are zero because the buffer starts zeroed and only 1
            // bits are ever ORed in.
            var r = new byte[(Len + 7) >> 3];
            Buffer.BlockCopy(_b, 0, r, 0, r.Length);
            return r;
        }
    }
}
