using System;
using System.Collections.Generic;
using System.Text;

namespace Garvavel.DwgEngine.SelfCheck
{
    /// <summary>
    /// One reference of the per-object handle stream of a DWG object: a
    /// (code, count, counter bytes) entry.
    ///
    /// Codes 0 to 5 hold the handle itself; 6 is this object's handle + 1,
    /// 8 this handle - 1, 10 this handle + the offset, 12 this handle - the offset.
    ///
    /// Run on the record's own bits, never on a byte scan: two different handle
    /// refs can hold identical byte patterns.
    /// </summary>
    internal struct HandleRef
    {
        public byte Code;          // the 4-bit reference code
        public byte Counter;       // the 4-bit handle byte count that was written
        public ulong Raw;          // value before the code was applied
        public ulong Abs;          // resolved absolute handle
        public long BitPos;        // position in the handle stream

        public bool SameBits(HandleRef o)
        {
            return Code == o.Code && Counter == o.Counter && Raw == o.Raw;
        }

        public override string ToString()
        {
            return Code.ToString("X") + "." + Counter + ":" + Raw.ToString("X")
                   + "->" + Abs.ToString("X");
        }
    }

    internal sealed class ParsedHandles
    {
        public long Start;              // bit position the handle stream begins at
        public long End;                // end of the record, in bits
        public List<HandleRef> Refs = new List<HandleRef>();
        public string Remainder = "";   // bits after the last whole reference
        public string Error;            // non-null when the walk could not be done
    }

    /// <summary>
    /// Decodes the per-object handle stream of a DWG object from the record bits
    /// and compares the streams of an original and an output record.
    /// </summary>
    internal static class HandleStream
    {
        private sealed class Bits
        {
            private readonly byte[] b;
            public long Pos;
            public readonly long Len;
            public Bits(byte[] b) { this.b = b; Len = (long)b.Length * 8; }

            public int Bit()
            {
                if (Pos >= Len) throw new IndException("handle stream: read past the end of the record");
                // Bits are taken from the most significant end of each byte first.
                int r = (b[Pos >> 3] >> (7 - (int)(Pos & 7))) & 1;
                Pos++;
                return r;
            }

            public ulong Read(int n)
            {
                ulong v = 0;
                for (int i = 0; i < n; i++) v = (v << 1) | (uint)Bit();
                return v;
            }

            public byte Byte() { return (byte)Read(8); }

            // bit-short, little-endian
            public int BitShort()
            {
                switch ((int)Read(2))
                {
                    // Case 0 reads two bytes, low byte first, and sign-extends through short, so
                    // values from 0x8000 up come back negative.
                    case 0: { uint lo = Byte(), hi = (uint)Byte() << 8; return (short)(lo | hi); }
                    case 1: return Byte();
                    case 2: return 0;
                    // Prefix 3 carries no bytes and stands for 256.
                    default: return 256;
                }
            }

            public uint RawLong()
            {
                uint v = 0;
                for (int i = 0; i < 4; i++) v |= (uint)Byte() << (8 * i);
                return v;
            }
        }

        /// <summary>
        /// For AC1024, AC1027 and AC1032 the handle stream starts
        /// <see cref="ObjectRecord.HandleStreamBits"/> bits short of the end of the
        /// record; for AC1018 its start is the 32-bit value that follows the
        /// bit-short at the front of the record.
        /// </summary>
        public static ParsedHandles Parse(string version, ObjectRecord rec)
        {
            var res = new ParsedHandles();
            var b = new Bits(rec.Data);
            try
            {
                if (version == "AC1018")
                {
                    b.BitShort();                  // size of the main data stream
                    res.Start = b.RawLong();
                }
                else if (version == "AC1024" || version == "AC1027" || version == "AC1032")
                {
                    // The start is counted back from the end of the record, so a HandleStreamBits
                    // larger than the record gives a negative start, which the range check below
                    // turns into an error.
                    res.Start = b.Len - rec.HandleStreamBits;
                }
                else
                {
                    res.Error = "version " + version + " is not handled";
                    return res;
                }
                res.End = b.Len;
                if (res.Start < 0 || res.Start > res.End)
                    throw new IndException("handle stream start " + res.Start + " is outside the record ("
                                           + res.End + " bits)");
                b.Pos = res.Start;

                // Read handles greedily while a whole reference still fits in the
                // data; the leftover bits that do not make a reference are the
                // padding bits at the end of the handle stream.
                while (res.End - b.Pos >= 8)
                {
                    long refStart = b.Pos;
                    // The high nibble is the reference code and the low nibble the number of
                    // counter bytes that follow, read most significant first.
                    byte h = b.Byte();
                    int code = h >> 4, count = h & 0xF;
                    // A reference whose counter bytes run past the end of the record is left
                    // unread, so its bits become part of the remainder.
                    if (res.End - b.Pos < 8 * count) { b.Pos = refStart; break; }
                    ulong v = 0;
                    for (int i = 0; i < count; i++) v = (v << 8) | b.Byte();
                    ulong abs;
                    // Worked example: with this handle 0x100, code 10 and value 0x20 resolve to
                    // 0x120, and code 8 resolves to 0xFF whatever the value.
                    if (code <= 5) abs = v;
                    else if (code == 6) abs = rec.Handle + 1;
                    else if (code == 8) abs = rec.Handle - 1;
                    else if (code == 10) abs = rec.Handle + v;
                    else if (code == 12) abs = rec.Handle - v;
                    else { b.Pos = refStart; break; }
                    res.Refs.Add(new HandleRef { Code = (byte)code, Counter = (byte)count,
                                                 Raw = v, Abs = abs, BitPos = refStart - res.Start });
                }
                var sb = new StringBuilder();
                while (b.Pos < res.End) sb.Append(b.Bit() == 1 ? '1' : '0');
                res.Remainder = sb.ToString();
            }
            catch (IndException ex) { res.Error = ex.Message; }
            return res;
        }

        /// <summary>
        /// Compare the output's handle stream to the original's. Returns null when
        /// the only difference is the one style handle, or when both have the same
        /// references. Any other difference — the count, another reference, a
        /// second changed reference, or the trailing bits — is returned as a message.
        /// </summary>
        public static string Compare(ParsedHandles f, ParsedHandles x, bool styleMayChange,
                                     ulong? fStyle, ulong? xStyle)
        {
            if (f.Error != null) return "the original's handle stream: " + f.Error;
            if (x.Error != null) return "the output's handle stream: " + x.Error;
            if (f.Refs.Count != x.Refs.Count)
                return "handle stream holds " + x.Refs.Count + " references, the original "
                       + f.Refs.Count + " (" + FirstDiff(f, x) + ")";
            int varied = 0;
            for (int i = 0; i < f.Refs.Count; i++)
            {
                var fr = f.Refs[i];
                var xr = x.Refs[i];
                if (fr.SameBits(xr)) continue;
                // A style reference may keep its code or turn from a code other than 2 to 5 into
                // code 5; any other change of code is reported even when the handles match.
                bool codeChangeAllowed = fr.Code == xr.Code ||
                                   ((fr.Code < 2 || fr.Code > 5) && xr.Code == 5);
                bool styleRef = styleMayChange && fStyle != null && xStyle != null &&
                                fr.Abs == fStyle.Value && xr.Abs == xStyle.Value && codeChangeAllowed;
                if (!styleRef)
                    return "handle reference " + i + " changed: " + fr + " -> " + xr;
                // Only a single reference may differ; a second differing reference fails even if
                // it is also a style reference.
                if (++varied > 1)
                    return "more than one handle reference changed (reference " + i + ": " + fr
                           + " -> " + xr + ")";
            }
            // the padding bits at the end of the handle stream
            bool small = f.Remainder.Length < 8 && x.Remainder.Length < 8;
            if (!small && f.Remainder != x.Remainder)
                return "handle stream trailing bits differ: " + f.Remainder.Length + " bits -> "
                       + x.Remainder.Length + " bits";
            if (small)
            {
                // With both remainders under a byte, the output's padding must be all '0' when the
                // original's was non-empty and all zeros, and all '1' otherwise, including an
                // empty original.
                char pad = f.Remainder.Length > 0 && f.Remainder.IndexOf('1') < 0 ? '0' : '1';
                for (int i = 0; i < x.Remainder.Length; i++)
                    if (x.Remainder[i] != pad)
                        return "padding bits of the output are '" + x.Remainder
                               + "', expected only '" + pad + "'";
            }
            return null;
        }

        private static string FirstDiff(ParsedHandles f, ParsedHandles x)
        {
            int n = Math.Min(f.Refs.Count, x.Refs.Count);
            for (int i = 0; i < n; i++)
                if (!f.Refs[i].SameBits(x.Refs[i]))
                    return "first difference at reference " + i + ": " + f.Refs[i] + " -> " + x.Refs[i];
            return "the first " + n + " are equal";
        }
    }
}
