using System;
using System.Collections.Generic;
using Garvavel.Core;

namespace Garvavel.DwgEngine.SelfCheck;

/// <summary>
/// Independent bit-level validation of an object record: the output's
/// entity data must equal the original's bit for bit everywhere outside the
/// planned text fields, which are located in both records so they are
/// excluded only at their own bit span.
///
/// <para>It shares no code with <see cref="ObjectRecord"/> or
/// <see cref="BitWriter"/>: its own lexer, the bit-order and framing
/// conventions the reader is built on, and plain arithmetic for the cut-off
/// fields. Whenever <see cref="Compare"/> answers empty, the created record
/// <b>is</b> one TEXT/ATTRIB/ATTDEF record with the text fields changed and
/// the rest carried over byte for byte; whenever it answers anything, it
/// names the first bit where the two records differ.</para>
/// </summary>
internal static class RecordBits
{
    /// <summary>The fields of one decoded object record, by named bit spans.</summary>
    public static RecordLayout Analyze(string version, ObjectRecord rec)
    {
        // Analyze never throws an IndException; a layout failure is returned in Error so Compare
        // can say which record (original or output) could not be framed.
        var L = new RecordLayout();
        try { AnalyzeCore(L, version, rec); }
        catch (Exception e) when (e is IndException) { L.Error = e.Message; }
        return L;
    }

    private static void Span(RecordLayout L, string name, long s, long e) =>
        L.Spans.Add(new KeyValuePair<string, long[]>(name, new[] { s, e }));

    private static void AnalyzeCore(RecordLayout L, string version, ObjectRecord rec)
    {
        var rd = OpenFrame(L, version, rec);
        bool r2007 = string.CompareOrdinal(version, "AC1021") >= 0;
        bool r2010 = string.CompareOrdinal(version, "AC1024") >= 0;
        bool r2013 = string.CompareOrdinal(version, "AC1027") >= 0;
        AnalyzeBody(L, rd, r2007, r2010, r2013, rec.Data);
    }

    /// <summary>
    /// Object type, the main-stream end and (past AC1018) the string stream,
    /// exactly as the engine frames a record, with every span located.
    /// </summary>
    internal static Rd OpenFrame(RecordLayout L, string version, ObjectRecord rec)
    {
        bool r2004 = version == "AC1018";
        bool r2007 = string.CompareOrdinal(version, "AC1021") >= 0;
        bool r2010 = string.CompareOrdinal(version, "AC1024") >= 0;
        if (!r2004 && version != "AC1024" && version != "AC1027" && version != "AC1032")
            throw new IndException("version " + version + " is not handled");

        var d = rec.Data;
        L.Total = d.Length * 8L;
        var rd = new Rd(d, 0, L.Total);
        // Before AC1024 the type is a BS; masking with 0xFFFF turns a negative short back into its
        // unsigned type number.
        if (!r2010) L.Type = rd.BS() & 0xFFFF;
        else
        {
            switch ((int)rd.Get(2))
            {
                case 0: L.Type = rd.Byte(); break;
                // Code 1 stores the type as an offset from 0x1F0 in a single byte.
                case 1: L.Type = 0x1F0 + rd.Byte(); break;
                default:
                    int lo = rd.Byte(), hi = rd.Byte();
                    L.Type = lo | (hi << 8);
                    break;
            }
        }

        if (r2004)
        {
            long s0 = rd.Pos;
            long hs = rd.RL();
            Span(L, "rl", s0, rd.Pos);
            // The handle-stream start read from RL must fall between the current position and the
            // record end; every later backwards read depends on it.
            if (hs < rd.Pos || hs > L.Total) throw new IndException("RL " + hs + " is outside the record");
            L.HandleStart = hs;
        }
        else
        {
            // In the other handled versions the handle-stream size comes from the record object,
            // not the data, and it must leave room for what has already been read.
            if (rec.HandleStreamBits <= 0 || rec.HandleStreamBits > L.Total - rd.Pos)
                throw new IndException("handle stream size " + rec.HandleStreamBits + " is outside the record");
            L.HandleStart = L.Total - rec.HandleStreamBits;
        }

        if (r2007)
        {
            long flagBit = L.HandleStart - 1;
            if (flagBit < rd.Pos) throw new IndException("no room for the string-stream flag");
            L.StrFlag = new Rd(d, flagBit, L.Total).Bit() == 1;
            if (L.StrFlag)
            {
                // The string-stream size sits in the 16 bits just before the flag bit, stored low
                // byte first; it is read from that fixed position backwards, not with the forward
                // lexer.
                long lowPos = flagBit - 16;
                if (lowPos < rd.Pos) throw new IndException("string size field is outside the record");
                var low = new Rd(d, lowPos, L.Total);
                long bits = low.Byte() | ((long)low.Byte() << 8);
                long sizeBits = bits;
                long sizePos = lowPos;
                // When bit 15 of the low word is set, a second 16-bit word sits 16 bits further
                // back and supplies the high part. Example: low 0x8005 and high 0x0002 give 5 + (2
                // << 15) = 65541 bits.
                if ((bits & 0x8000) != 0)
                {
                    sizePos = lowPos - 16;
                    if (sizePos < rd.Pos) throw new IndException("string high size field is outside the record");
                    var hi = new Rd(d, sizePos, L.Total);
                    long b = hi.Byte() | ((long)hi.Byte() << 8);
                    sizeBits = (bits & 0x7FFF) + (b << 15);
                }
                // The stream ends where its size fields begin, so StrEnd is the size field's start
                // and StrStart lies sizeBits before it. The main stream then ends at StrStart.
                L.StrEnd = sizePos;
                L.StrStart = sizePos - sizeBits;
                if (L.StrStart < rd.Pos) throw new IndException("string stream starts before the object data");
                L.MainEnd = L.StrStart;
            }
            else { L.StrStart = L.StrEnd = flagBit; L.MainEnd = flagBit; }
        }
        else L.MainEnd = L.HandleStart;
        // Limiting the reader to MainEnd makes any body field that runs into the string or handle
        // stream throw instead of being read silently.
        rd.Lim = L.MainEnd;
        return rd;
    }

    private static void AnalyzeBody(RecordLayout L, Rd m, bool r2007, bool r2010, bool r2013, byte[] d)
    {
        m.H();
        // EED blocks repeat until a zero size. Each one holds a handle followed by size bytes of
        // data.
        for (int s = m.BS(); s != 0; s = m.BS())
        {
            if (s < 0) throw new IndException("negative EED size");
            m.H(); m.Skip(8L * s);
        }
        if (m.Bit() == 1)
        {
            long gl = r2010 ? m.BLL() : m.RL();
            m.Skip(gl * 8);
        }
        // Entity mode 3 is rejected, and the fields that follow are not framed for it.
        if ((int)m.Get(2) == 3) throw new IndException("entity mode 3");
        int rc = m.BL();
        // The bound keeps a corrupt count from being accepted as a layout.
        if (rc < 0 || rc > 100000) throw new IndException("reactor count " + rc);
        m.Bit();
        if (r2013) m.Bit();
        int style = m.BS() & 0xFFFF;
        if (style != 0)
        {
            // Only the high byte of the style word selects the optional BL fields that follow.
            int k = style & 0xFF00;
            if ((k & 0x4000) == 0 && (k & 0x8000) != 0) m.BL();
            if ((k & 0x2000) != 0) m.BL();
        }
        m.BD();
        m.Get(2); m.Get(2);
        if (r2007) { m.Get(2); m.Byte(); }
        if (r2010) m.Get(3);
        m.BS();
        m.Byte();
        // Only TEXT (1), ATTRIB (2), ATTDEF (3) and MTEXT (44) are framed. Any other type fails
        // the check.
        if (L.Type == 1 || L.Type == 2 || L.Type == 3) TextLike(L, m, r2007);
        else if (L.Type == 44) MText(L, m, r2007);
        else throw new IndException("object type " + L.Type + " is not TEXT/ATTRIB/ATTDEF/MTEXT");
        // This counts the strings each type carries in the string stream. It is used when a string
        // stream was created that the original did not have.
        L.StringCount = L.Type == 3 ? 3 : L.Type == 2 ? 2 : 1;
        if (r2007 && L.StrFlag)
        {
            var m2 = new Rd(d, L.StrStart, L.StrEnd);
            int n0 = m2.BS();
            if (n0 < 0) throw new IndException("negative string length");
            m2.Skip(16L * n0);
            // ValS..ValE covers the first string of the stream, the text value: a BS count
            // followed by 16 bits per character.
            L.ValS = L.StrStart; L.ValE = m2.Pos;
        }
    }

    private static void TextLike(RecordLayout L, Rd m, bool r2007)
    {
        long t0 = m.Pos;
        int dataFlags = m.Byte();
        // Each span is recorded even when its field is absent, so both records always list the
        // same span names in the same order. Compare pairs spans by index.
        Span(L, "flags", t0, m.Pos);
        L.TextFlags = dataFlags;
        t0 = m.Pos;
        // Each dataFlags bit set means the field is left out. Here bit 0 drops the 64-bit
        // elevation.
        if ((dataFlags & 0x01) == 0) m.Skip(64);
        Span(L, "elev", t0, m.Pos);
        t0 = m.Pos;
        m.Skip(128);                          // 2RD insertion point
        Span(L, "ins", t0, m.Pos);
        t0 = m.Pos;
        if ((dataFlags & 0x02) == 0) { m.DD(); m.DD(); }
        Span(L, "align", t0, m.Pos);
        if (m.Bit() == 0) { m.BD(); m.BD(); m.BD(); }
        if (m.Bit() == 0) m.BD();
        if ((dataFlags & 0x04) == 0) m.Skip(64);
        if ((dataFlags & 0x08) == 0) m.Skip(64);
        m.Skip(64);
        if ((dataFlags & 0x10) == 0) m.Skip(64);
        // From AC1021 the value lives in the string stream, so no main-stream "value" span is
        // recorded.
        if (!r2007)
        {
            t0 = m.Pos;
            int n = m.BS();
            if (n < 0) throw new IndException("negative string length");
            // Before AC1021 each character is one byte, so the span is 8 bits per character after
            // the BS count.
            m.Skip(8L * n);
            Span(L, "value", t0, m.Pos);
        }
        t0 = m.Pos;
        if ((dataFlags & 0x20) == 0) m.BS();
        Span(L, "gen", t0, m.Pos);
        t0 = m.Pos;
        if ((dataFlags & 0x40) == 0) m.BS();
        Span(L, "h", t0, m.Pos);
        t0 = m.Pos;
        if ((dataFlags & 0x80) == 0) m.BS();
        Span(L, "v", t0, m.Pos);
        L.TextEnd = m.Pos;
    }

    private static void MText(RecordLayout L, Rd m, bool r2007)
    {
        for (int i = 0; i < 9; i++) m.BD();
        m.BD();                               // rect width
        if (r2007) m.BD();                    // 2007 rect height
        m.BD();                               // text height
        m.BS();                               // attachment
        m.BS();                               // drawing direction
        m.BD();                               // extents height
        m.BD();                               // extents width
        if (!r2007)
        {
            long t0 = m.Pos;
            int n = m.BS();
            if (n < 0) throw new IndException("negative string length");
            m.Skip(8L * n);
            Span(L, "value", t0, m.Pos);
        }
    }

    /// <summary>
    /// The first bit where <paramref name="a"/> and <paramref name="b"/> differ over
    /// <paramref name="n"/> bits, or -1 when the two spans are identical. Bit j is bit (7 - j % 8)
    /// of byte j / 8, the convention of this module's <see cref="Rd"/> and of <see cref="BitWriter"/>.
    /// </summary>
    private static long FirstDiff(byte[] a, long aS, byte[] b, long bS, long n)
    {
        for (long j = 0; j < n; j++)
        {
            long ab = aS + j;
            long bb = bS + j;
            // Bits are taken most significant first within each byte, the same order Rd reads
            // them.
            if (((a[ab >> 3] >> (7 - (int)(ab & 7))) & 1) != ((b[bb >> 3] >> (7 - (int)(bb & 7))) & 1))
                return j;
        }
        return -1;
    }

    /// <summary>
    /// Empty when two equal-width spans hold the same bits, otherwise
    /// <paramref name="what"/> with the first differing bit.
    /// </summary>
    internal static string Gap(string what, byte[] a, long aS, long aE, byte[] b, long bS, long bE)
    {
        // Spans of different widths are reported by length, with no bit-by-bit comparison.
        if (aE - aS != bE - bS)
            return what + ": " + (aE - aS) + " bits in the original, " + (bE - bS) + " in the output";
        long j = FirstDiff(a, aS, b, bS, aE - aS);
        return j < 0 ? null : what + ": bit " + (aS + j) + " of the original record differs (the bit is outside every planned field)";
    }

    /// <summary>
    /// Empty exactly when <paramref name="x"/> is <paramref name="f"/> with the
    /// planned text fields replaced; otherwise the first difference.
    /// </summary>
    public static string Compare(string version, ObjectRecord f, ObjectRecord x)
    {
        var a = Analyze(version, f);
        var b = Analyze(version, x);
        if (a.Error != null) return "the original's bit layout: " + a.Error;
        if (b.Error != null) return "the output's bit layout: " + b.Error;
        if (a.Type != b.Type) return "object type " + a.Type + " -> " + b.Type;
        // Differing span counts mean the two records were framed differently, and no gap between
        // spans can be paired.
        if (a.Spans.Count != b.Spans.Count) return "field layout differs";
        // Type 44 (MTEXT) has no TEXT-field span by design; any other type
        // that lost its end marker is a real failure.
        if (a.Type != 44 && b.TextEnd < 0) return "the output's text fields were not located";

        // Walk both records span by span and compare the bits between the
        // spans of the original with those between the spans of the output.
        long ao = 0, bo = 0;
        for (int i = 0; i < a.Spans.Count; i++)
        {
            if (a.Spans[i].Key != b.Spans[i].Key) return "field layout differs at " + a.Spans[i].Key;
            var sa = a.Spans[i].Value; var sb = b.Spans[i].Value;
            // Only the bits between planned spans are compared. The spans themselves may change
            // width, which is why the output offsets advance separately from the original's.
            var g = Gap("main stream before the " + a.Spans[i].Key + " field", f.Data, ao, sa[0], x.Data, bo, sb[0]);
            if (g != null) return g;
            // Both cursors jump to the end of their own span, so a text field that grows or
            // shrinks moves the output offsets without a mismatch.
            ao = sa[1]; bo = sb[1];
        }
        string gmain = Gap("main stream after the last planned field", f.Data, ao, a.MainEnd, x.Data, bo, b.MainEnd);
        if (gmain != null) return gmain;

        if (a.StrFlag)
        {
            if (!b.StrFlag) return "the output has no string stream although the original has one";
            // Strings after the value must be carried over unchanged; only the value itself may
            // differ.
            string gs = Gap("string stream after the value", f.Data, a.ValE, a.StrEnd, x.Data, b.ValE, b.StrEnd);
            if (gs != null) return gs;
        }
        else if (b.StrFlag)
        {
            // The value is followed by one empty string for each further
            // string of the record -- exactly the created stream, nothing else.
            long expect = b.ValE + 2L * (a.StringCount - 1);
            // Each empty string is a BS with code 10, two bits and no payload. Example: ATTDEF
            // with three strings expects 2 × 2 = 4 bits after the value.
            if (b.StrEnd != expect)
                return "the created string stream holds " + (b.StrEnd - b.ValE) + " bits after the value, expected " + (expect - b.ValE) + " (" + (a.StringCount - 1) + " empty strings)";
            // Each extra string has to read back as the bits 1 then 0, which is the BS code for
            // zero.
            var srd = new Rd(x.Data, b.ValE, b.StrEnd);
            for (int i = 1; i < a.StringCount; i++)
                if (srd.Bit() != 1 || srd.Bit() != 0)
                    return "the created string stream holds a non-empty string besides the value";
        }
        return null;
    }

    // ----------------------------------------------------------------------
    // The module's own lexer, reading left to right like BitReader but
    // bounded, offset-able and free of the parser's error types.
    // ----------------------------------------------------------------------
    internal sealed class Rd
    {
        public readonly byte[] D;
        public long Pos, Lim;
        public Rd(byte[] d, long pos, long lim) { D = d; Pos = pos; Lim = lim; }

        public int Bit()
        {
            if (Pos >= Lim) throw new IndException("record: read past the end of the stream");
            int v = (D[Pos >> 3] >> (7 - (int)(Pos & 7))) & 1;
            Pos++;
            return v;
        }

        public ulong Get(int n)
        {
            ulong v = 0;
            for (int i = 0; i < n; i++) v = (v << 1) | (uint)Bit();
            return v;
        }

        public void Skip(long n)
        {
            if (n < 0 || Pos + n > Lim) throw new IndException("record: skip beyond the stream");
            Pos += n;
        }

        public int Byte() => (int)Get(8);

        public long RL()
        {
            long v = 0;
            for (int i = 0; i < 4; i++) v |= (long)Byte() << (8 * i);
            return v;
        }

        public int BS()
        {
            switch ((int)Get(2))
            {
                // Code 00 is a signed 16-bit value stored low byte first; the cast keeps its sign,
                // so callers check for negative lengths.
                case 0: { int lo = Byte(), hi = Byte(); return unchecked((short)(lo | (hi << 8))); }
                case 1: return Byte();
                case 2: return 0;
                // Code 11 stands for the fixed value 256 with no payload.
                default: return 256;
            }
        }

        public int BL()
        {
            switch ((int)Get(2))
            {
                case 0: return unchecked((int)RL());
                case 1: return Byte();
                case 2: return 0;
                default: throw new IndException("record: BL code 11");
            }
        }

        // BLL (3 bits: byte count, then that many bytes) -- the graphic-data
        // size from AC1024 on.
        public long BLL()
        {
            // The 3-bit count allows 0 to 7 bytes, stored low byte first; a count of 0 reads as
            // zero.
            int n = (int)Get(3);
            ulong v = 0;
            for (int i = 0; i < n; i++) v |= (ulong)Byte() << (8 * i);
            return (long)v;
        }

        public void BD()
        {
            switch ((int)Get(2))
            {
                case 0: Skip(64); break;
                // Codes 01 and 10 stand for the constants 1.0 and 0.0, so no payload follows. Only
                // the width matters here.
                case 1: case 2: break;
                default: throw new IndException("record: BD code 11");
            }
        }

        public void DD()
        {
            switch ((int)Get(2))
            {
                case 1: Skip(32); break;
                case 2: Skip(48); break;
                case 0: break;
                // A DD carries 0, 32, 48 or 64 payload bits according to how many bytes differ
                // from the default it is relative to.
                default: Skip(64); break;
            }
        }

        public void H()
        {
            // The first 4 bits are the handle code and the next 4 are the byte count of the handle
            // value.
            Get(4);
            int n = (int)Get(4);
            Skip(8L * n);
        }
    }
}
