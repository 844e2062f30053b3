/*
 * Reads and builds DWG text style records at the bit level. StyleLayout and ControlLayout parse a
 * record into main, string and handle streams, note bit positions, and reject any record whose
 * streams are not consumed exactly. The public builders write fresh main, string and handle
 * streams and join them in Finish. Finish adds the string-stream size and flag, byte padding and
 * the patched handle-stream offset. AddEntry instead copies a control record's bits and splices in
 * only a new count and one more handle. TextLayout records the bit spans of TEXT, ATTRIB, ATTDEF
 * and MTEXT fields and the style handle, so edits can splice those fields later. Version flags in
 * RecCtx decide where each field lives.
 */
using System;
using System.Collections.Generic;
using ACadSharp;

namespace Garvavel.DwgEngine.Edits
{
    /// <summary>
    /// Reads and creates text styles: <c>STYLE</c> objects and the
    /// <c>STYLE</c> control table.
    /// </summary>
    public static class StyleBuilder
    {
        public const string EnglishStyleName = "VIT_EN";
        public const string EnglishFont = "arial.ttf";

        /// <summary>Reads one STYLE object's fields.</summary>
        public static StyleInfo ReadStyle(ObjectRecord style, string version, System.Text.Encoding encoding)
        {
            // The layout analysis validates the record and throws DwgUnsupportedException if it is
            // not a STYLE or its streams do not line up.
            var L = StyleLayout.Analyze(style, new RecCtx(version, encoding));
            return new StyleInfo
            {
                Handle = style.Handle,
                Name = L.Name,
                Font = L.Font,
                BigFont = L.BigFont,
                Height = L.Height,
                Width = L.Width,
                Oblique = L.Oblique,
                LastHeight = L.LastHeight,
                Generation = L.Gen,
            };
        }

        public static bool IsStyleControl(ObjectRecord rec, string version, System.Text.Encoding encoding)
            => PeekType(rec, version, encoding) == (int)ObjectType.STYLE_CONTROL_OBJ;

        public static bool IsStyle(ObjectRecord rec, string version, System.Text.Encoding encoding)
            => PeekType(rec, version, encoding) == (int)ObjectType.STYLE;

        /// <summary>
        /// Opens only the frame to read the object type, without parsing the fields.
        /// </summary>
        private static int PeekType(ObjectRecord rec, string version, System.Text.Encoding encoding)
            => Frame.Open(rec, new RecCtx(version, encoding)).Type;

        /// <summary>
        /// The entry handles of the STYLE table, resolved absolutely.
        /// </summary>
        public static IReadOnlyList<ulong> ControlEntries(ObjectRecord control, string version,
            System.Text.Encoding encoding)
        {
            // Entry handles may be stored relative to another handle, so each is resolved against
            // the control object's own handle.
            var L = ControlLayout.Analyze(control, new RecCtx(version, encoding));
            var list = new List<ulong>();
            foreach (var h in L.Entries)
                list.Add(h.Resolve(L.C.Own));
            return list;
        }

        /// <summary>
        /// Builds the English text style (<see cref="EnglishStyleName"/> using
        /// <see cref="EnglishFont"/>) from a model STYLE object.
        /// </summary>
        public static ObjectRecord BuildEnglishStyle(ObjectRecord model, ulong newHandle, SpliceContext ctx,
            ulong ownerHandle = 0)
        {
            // Only these fixed values differ from the model; the owner, padding style and version
            // layout still come from the model through Build.
            var spec = new StyleInfo
            {
                Name = EnglishStyleName,
                Font = EnglishFont,
                BigFont = "",
                Height = 0,
                Width = 1.0,
                Oblique = 0,
                LastHeight = 2.5,
                Generation = 0,
            };
            return Build(model, newHandle, ctx, spec, ownerHandle);
        }

        /// <summary>
        /// Builds a STYLE object from the spec, using a model STYLE object for
        /// the padding and handle details.
        ///
        /// <paramref name="ownerHandle"/> is the handle to write as the type-4
        /// owner pointer. Pass 0 to use the model's owner; that fallback is only
        /// accepted when the model has a real owner, so a model with a null
        /// owner fails here instead of writing one.
        /// </summary>
        public static ObjectRecord Build(ObjectRecord model, ulong newHandle, SpliceContext ctx, StyleInfo spec,
            ulong ownerHandle = 0)
        {
            // A zero handle is rejected before the model is analysed.
            if (newHandle == 0) throw new ArgumentException("new handle must be non-zero");
            var c = new RecCtx(ctx.Version, ctx.TextEncoding);
            var M = StyleLayout.Analyze(model, c);
            return BuildFrom(M, newHandle, c, spec, null, ownerHandle);
        }

        /// <summary>Assembly shared by <see cref="Build"/> and other STYLE writers.</summary>
        internal static ObjectRecord BuildFrom(StyleLayout M, ulong handle, RecCtx c, StyleInfo spec,
            bool? bit64 = null, ulong ownerHandle = 0, bool keepModelHandleBits = false)
        {
            // A non-zero ownerHandle wins; otherwise the model's owner reference is resolved
            // against the model's own handle.
            ulong owner = ownerHandle != 0 ? ownerHandle : M.C.Owner.Resolve(M.C.Own);

            // Type-4 handles are written absolutely, so an unresolvable owner
            // would be written as handle 0; that is refused unless the model's
            // handle bits are kept as they are.
            if (!keepModelHandleBits && owner == 0)
                throw new DwgUnsupportedException("STYLE model has a null owner and no owner handle was given");

            // The three streams are built separately because 2007+ files keep strings in their own
            // stream, and Finish must know each length.
            var main = new BitWriter();
            var strs = new BitWriter();
            var hnd = new BitWriter();

            // In 2010+ files the object type is written as the two-bit code 0 plus one byte;
            // earlier files use a BS.
            if (c.R2010Plus)
            {
                main.WriteBits(0, 2);
                main.WriteByte(ObjTypes.Style);
            }
            else
            {
                main.WriteBS(ObjTypes.Style);
            }
            long hsizePos = -1;
            // Writes a 32-bit placeholder and remembers its position, so that Finish can patch in
            // the handle-stream offset once it is known.
            if (c.HasRL) { hsizePos = main.Len; main.WriteRL(0); }

            // common object data
            main.WriteHandle(0, handle);
            main.WriteBS(0);                 // extended data size
            main.WriteBL(0);                 // numReactors
            // With this bit set in 2004+ files, no xdictionary handle goes into the handle stream;
            // earlier files always get one (see below).
            if (c.R2004Plus) main.WriteBit(true);    // xDictMissing
            if (c.R2013Plus) main.WriteBit(false);

            // STYLE
            WriteTvTo(c.R2007Plus ? strs : main, spec.Name, c);
            if (c.R2007Plus)
            {
                main.WriteBS(0);             // flags
            }
            else
            {
                // A null bit64 writes false.
                main.WriteBit(bit64 ?? default);
                main.WriteBS(0);             // flags
                main.WriteBit(false);        // xrefDependent
            }
            main.WriteBit(false);            // shape
            main.WriteBit(false);            // vertical
            main.WriteBD(spec.Height);
            main.WriteBD(spec.Width);
            main.WriteBD(spec.Oblique);
            main.WriteByte(spec.Generation);
            main.WriteBD(spec.LastHeight);
            WriteTvTo(c.R2007Plus ? strs : main, spec.Font, c);
            WriteTvTo(c.R2007Plus ? strs : main, spec.BigFont, c);

            // handle stream
            if (keepModelHandleBits)
                hnd.CopyBits(M.F.D, M.C.Owner.Span.Start, M.C.Owner.Span.Length);
            else
                hnd.WriteHandle(4, owner);                      // owner handle

            if (!c.R2004Plus)
            {
                // Reuses the model's xdictionary bits only when they are a null handle with code 2
                // to 5; anything else is replaced by a null code-3 handle.
                if (M.C.HasXdicHandle && M.C.Xdic.Code >= 2 && M.C.Xdic.Code <= 5 && M.C.Xdic.Value == 0)
                    hnd.CopyBits(M.F.D, M.C.Xdic.Span.Start, M.C.Xdic.Span.Length);
                else
                    hnd.WriteHandle(3, 0);      // xdict, null
            }

            if (keepModelHandleBits)
                hnd.CopyBits(M.F.D, M.Trailing.Span.Start, M.Trailing.Span.Length);
            else
                hnd.WriteHandle(5, 0);                  // trailing handle, null

            // Padding bits copy the model's style: ones unless the model padded with zeros after
            // its handle stream.
            return Finish(c, main, c.R2007Plus ? strs : null, hnd, handle, hsizePos, padOnes: !M.F.PadIsZeros(M.HandleEnd));
        }

        private static void WriteTvTo(BitWriter w, string text, RecCtx c)
            => FieldSplicer.WriteTv(w, text, c);

        internal static ObjectRecord Finish(RecCtx c, BitWriter main, BitWriter strings, BitWriter handles,
            ulong handle, long rlPos, bool padOnes = true)
        {
            // Assembles the record as main stream, then string stream with its size and presence
            // bit (when the version has strings), then handle stream, then byte padding.
            var body = new BitWriter();
            body.CopyBits(main.ToArray(), 0, main.Len);
            if (c.HasStrings)
            {
                bool hasStr = strings != null && strings.Len > 0;
                if (hasStr)
                {
                    body.CopyBits(strings.ToArray(), 0, strings.Len);
                    long sl = strings.Len;
                    // Sizes below 32768 fit in one RS. Larger sizes are split into the high bits
                    // first, then the low 15 bits with 0x8000 set. For example, 40000 is written
                    // as 1 then 0x9C40.
                    if (sl < 32768) body.WriteRS((ushort)sl);
                    else { body.WriteRS((ushort)(sl >> 15)); body.WriteRS((ushort)((sl & 0x7FFF) | 0x8000)); }
                }
                // The presence bit is written even with no strings, so the reader can tell the
                // string stream is absent.
                body.WriteBit(hasStr);
            }
            // Bit offset where the handle stream starts; it feeds both the RL patch and
            // HandleStreamBits.
            long hBits = body.Len;
            body.CopyBits(handles.ToArray(), 0, handles.Len);
            body.PadToByte(padOnes);

            byte[] data = body.ToArray();
            if (c.HasRL) FieldSplicer.PatchRL(data, rlPos, (int)hBits);
            // HandleStreamBits counts the handle stream plus its padding and is set only for 2010+
            // files.
            return new ObjectRecord { Handle = handle, Data = data, HandleStreamBits = c.R2010Plus ? body.Len - hBits : 0 };
        }

        /// <summary>
        /// A copy of a STYLE_CONTROL object with <paramref name="styleHandle"/>
        /// appended as a NEW entry. The other entries and the control's own
        /// fields are carried over bit-for-bit.
        /// </summary>
        public static ObjectRecord AddEntry(ObjectRecord control, ulong styleHandle, SpliceContext ctx)
        {
            // Duplicates are compared after resolving handles, so the same handle stored in a
            // different form is still caught.
            if (styleHandle == 0) throw new ArgumentException("style handle must be non-zero");
            var c = new RecCtx(ctx.Version, ctx.TextEncoding);
            var L = ControlLayout.Analyze(control, c);

            foreach (var e in L.Entries)
                if (e.Resolve(L.C.Own) == styleHandle)
                    throw new DwgUnsupportedException("style handle " + styleHandle.ToString("X")
                        + " is already listed");

            var F = L.F;
            var main = new BitWriter();
            // Copies the main stream around the count and writes Num + 1 fresh. The new count may
            // encode to a different bit length, and the copy after NumSpan absorbs that shift.
            main.CopyBits(F.D, 0, L.NumSpan.Start);
            main.WriteBL(L.Num + 1);
            main.CopyBits(F.D, L.NumSpan.End, F.MainEnd - L.NumSpan.End);

            BitWriter strs = null;
            // The string stream is copied only when the version has one and the record's flag says
            // it is present.
            if (c.HasStrings && F.StrFlag)
            {
                strs = new BitWriter();
                strs.CopyBits(F.D, F.StrStart, F.StrEnd - F.StrStart);
            }

            var hnd = new BitWriter();
            // Copies existing handles up to HandleEnd, leaving out the old padding, so the new
            // handle follows the last entry directly.
            hnd.CopyBits(F.D, F.HandleStart, L.HandleEnd - F.HandleStart);
            // The new entry takes the last entry's code when that code is 2 to 5, otherwise code
            // 2. With three code-2 entries, the result is four entries and a code-2 handle.
            int ecode = (L.Entries.Count > 0 && L.Entries[L.Entries.Count - 1].Code >= 2
                         && L.Entries[L.Entries.Count - 1].Code <= 5)
                ? L.Entries[L.Entries.Count - 1].Code : 2;
            hnd.WriteHandle(ecode, styleHandle);

            // The record keeps the control's own handle and its RL position; padding follows the
            // original record's style.
            return Finish(c, main, strs, hnd, control.Handle, F.RlPos, padOnes: !F.PadIsZeros(L.HandleEnd));
        }
    }

    // ----------------------------------------------------------------------
    // STYLE (object type 53)
    // ----------------------------------------------------------------------

    internal sealed class StyleLayout
    {
        /// <summary>
        /// Parsed fields of one STYLE record. Besides the values, it keeps the frame and the
        /// handle-stream end that builders copy bits from.
        /// </summary>
        public Frame F;
        public Frame.ObjCommon C;
        public bool Bit64, XDep, Shape, Vertical;
        public int XrefPlus1;
        public string Name = "", Font = "", BigFont = "";
        public double Height, Width, Oblique, LastHeight;
        public byte Gen;
        public HandleRef Trailing;
        public long HandleEnd;

        public static StyleLayout Analyze(ObjectRecord rec, RecCtx c)
        {
            var F = Frame.Open(rec, c);
            if (F.Type != (int)ObjectType.STYLE)
                throw new DwgUnsupportedException("object type " + F.Type + " is not a STYLE");
            var L = new StyleLayout { F = F };
            // The main reader starts after the type bits, skipping the 32-bit handle-stream size
            // when the version has one.
            var m = new BitReader(F.D, F.OtEnd + (c.HasRL ? 32 : 0), F.MainEnd);
            var h = new BitReader(F.D, F.HandleStart, F.Total);
            var s = new BitReader(F.D, F.StrStart, F.StrEnd);

            L.C = F.ParseObjectCommon(m, h);
            // A record whose stored handle disagrees with its own stream is rejected, not trusted.
            if (L.C.Own != rec.Handle)
                throw new DwgUnsupportedException($"record handle {rec.Handle:X} but the object stream says {L.C.Own:X}");

            L.Name = Tv(F, m, s);
            // 2007+ files have no Bit64 or xref-dependent bits; only the BS flags field is read.
            if (c.R2007Plus)
            {
                L.XrefPlus1 = m.ReadBS();
            }
            else
            {
                L.Bit64 = m.ReadBit();
                L.XrefPlus1 = m.ReadBS();
                L.XDep = m.ReadBit();
            }
            L.Shape = m.ReadBit();
            L.Vertical = m.ReadBit();
            L.Height = m.ReadBD();
            L.Width = m.ReadBD();
            L.Oblique = m.ReadBD();
            L.Gen = m.ReadByte();
            L.LastHeight = m.ReadBD();
            L.Font = Tv(F, m, s);
            L.BigFont = Tv(F, m, s);

            // Only the trailing handle is read here; owner and xdictionary handles are consumed
            // inside ParseObjectCommon.
            L.Trailing = h.ReadHandle();
            L.HandleEnd = h.Pos;
            Check(F, m, s, h);
            return L;
        }

        internal static string Tv(Frame f, BitReader m, BitReader s)
        {
            BitSpan dummy;
            // In 2007+ files, strings come from the string stream and are empty when its flag is
            // clear; earlier versions read them inline from the main stream.
            return f.C.R2007Plus
                ? (f.StrFlag ? f.ReadTv(s, out dummy) : "")
                : f.ReadTv(m, out dummy);
        }

        internal static void Check(Frame f, BitReader m, BitReader s, BitReader h)
        {
            // Fewer than 8 bits may remain, since they are byte padding; a negative or larger
            // remainder means the layout was misread.
            long r = f.Total - h.Pos;
            if (r < 0 || r >= 8)
                throw new DwgUnsupportedException("handle stream not consumed exactly: " + r + " bits left");
            if (m.Pos != f.MainEnd)
                throw new DwgUnsupportedException("main stream not consumed exactly: stopped at "
                    + m.Pos + ", expected " + f.MainEnd);
            // The string stream is checked only when the version has one and it is flagged
            // present.
            if (f.C.HasStrings && f.StrFlag && s.Pos != f.StrEnd)
                throw new DwgUnsupportedException("string stream not consumed exactly");
        }
    }

    // ----------------------------------------------------------------------
    // STYLE_CONTROL (object type 52)
    // ----------------------------------------------------------------------

    internal sealed class ControlLayout
    {
        public Frame F;
        public Frame.ObjCommon C;
        /// <summary>
        /// The span of the entry count as parsed; AddEntry replaces these bits when it writes the
        /// new count.
        /// </summary>
        public BitSpan NumSpan;       // NumEntries, when that count is spliced
        public int Num;
        public long HandleEnd;
        public List<HandleRef> Entries = new List<HandleRef>();

        public static ControlLayout Analyze(ObjectRecord rec, RecCtx c)
        {
            var F = Frame.Open(rec, c);
            if (F.Type != (int)ObjectType.STYLE_CONTROL_OBJ)
                throw new DwgUnsupportedException("object type " + F.Type + " is not a STYLE_CONTROL");
            var L = new ControlLayout { F = F };
            var m = new BitReader(F.D, F.OtEnd + (c.HasRL ? 32 : 0), F.MainEnd);
            var h = new BitReader(F.D, F.HandleStart, F.Total);
            var s = new BitReader(F.D, F.StrStart, F.StrEnd);

            L.C = F.ParseObjectCommon(m, h);
            if (L.C.Own != rec.Handle)
                throw new DwgUnsupportedException($"record handle {rec.Handle:X} but the object stream says {L.C.Own:X}");

            long p = m.Pos;
            L.Num = m.ReadBL();
            L.NumSpan = new BitSpan(p, m.Pos);
            // Negative counts or counts above 10,000,000 are rejected before any handles are read.
            if (L.Num < 0 || L.Num > 10000000)
                throw new DwgUnsupportedException("entry count " + L.Num);
            // Each entry is one handle from the handle stream; none come from the main stream.
            for (int i = 0; i < L.Num; i++) L.Entries.Add(h.ReadHandle());

            L.HandleEnd = h.Pos;
            StyleLayout.Check(F, m, s, h);
            return L;
        }
    }

    // ----------------------------------------------------------------------
    // TEXT, ATTRIB, ATTDEF and MTEXT - the bit ranges of the fields that
    // edits splice, and the text style handle.
    // ----------------------------------------------------------------------

    internal sealed class TextLayout
    {
        public Frame F;
        public int Type;

        /// <summary>
        /// Each span pairs with the value beside it. A span is empty when the DataFlags bit left
        /// that field out, so a splice there inserts rather than replaces.
        /// </summary>
        public BitSpan DataFlagsSpan; public byte DataFlags;
        public BitSpan ElevSpan;      public double Elev;
        public BitSpan InsSpan;       public double InsX, InsY;
        public BitSpan AlignSpan;     public double AlignX, AlignY;
        public BitSpan GenSpan;       public int Gen;
        public BitSpan HAlnSpan;      public int HAln;
        public BitSpan VAlnSpan;      public int VAln;

        // MTEXT only
        public BitSpan Ins3Span;      public double MX, MY, MZ;
        public BitSpan AttachSpan;    public int Attach;
        public BitSpan DirSpan;       public int Dir;
        /// <summary>
        /// Set only when the 2018+ redundant block was present; the Red* spans are meaningful only
        /// then.
        /// </summary>
        public bool HasRedundant;
        public BitSpan RedAttachSpan; public int RedAttach;
        public BitSpan RedIns3Span;   public double RX, RY, RZ;

        public BitSpan ValueSpan;
        public BitSpan StyleSpan;
        public string Value = "";

        public HandleRef Style;       // the text style handle
        public long HandleEnd;
        public ulong OwnHandle;

        /// <summary>
        /// TEXT, ATTRIB and ATTDEF share one layout; anything else reaching the parsers is MTEXT.
        /// </summary>
        public bool IsTextLike => Type == (int)ObjectType.TEXT
                                  || Type == (int)ObjectType.ATTRIB
                                  || Type == (int)ObjectType.ATTDEF;

        public static TextLayout Analyze(ObjectRecord rec, RecCtx c)
        {
            var F = Frame.Open(rec, c);
            if (F.Type != (int)ObjectType.TEXT && F.Type != (int)ObjectType.ATTRIB
                && F.Type != (int)ObjectType.ATTDEF && F.Type != (int)ObjectType.MTEXT)
                throw new DwgUnsupportedException("object type " + F.Type + " is not TEXT/ATTRIB/ATTDEF/MTEXT");

            var L = new TextLayout { F = F, Type = F.Type };
            var m = new BitReader(F.D, F.OtEnd + (c.HasRL ? 32 : 0), F.MainEnd);
            var h = new BitReader(F.D, F.HandleStart, F.Total);
            var s = new BitReader(F.D, F.StrStart, F.StrEnd);

            // The entity common data yields the record's own handle, which must match the record.
            L.OwnHandle = F.ParseEntityCommon(m, h);
            if (L.OwnHandle != rec.Handle)
                throw new DwgUnsupportedException($"record handle {rec.Handle:X} but the object stream says {L.OwnHandle:X}");

            if (L.IsTextLike) L.ParseTextLike(m, h, s);
            else L.ParseMText(m, h, s);

            L.HandleEnd = h.Pos;
            long r = F.Total - h.Pos;
            if (r < 0 || r >= 8)
                throw new DwgUnsupportedException("handle stream not consumed exactly: " + r + " bits left");
            // In 2010+ files, the handle stream measured from the frame must match the size stored
            // on the record.
            if (c.R2010Plus && F.Total - F.HandleStart != rec.HandleStreamBits)
                throw new DwgUnsupportedException("internal: handle size");
            if (m.Pos != F.MainEnd)
                throw new DwgUnsupportedException("main stream not consumed exactly: stopped at "
                    + m.Pos + ", expected " + F.MainEnd);
            return L;
        }

        private void ParseTextLike(BitReader m, BitReader h, BitReader s)
        {
            var c = F.C;
            long p;

            // Every DataFlags bit that is set means the matching field is absent from the stream.
            p = m.Pos; DataFlags = m.ReadByte(); DataFlagsSpan = new BitSpan(p, m.Pos);
            p = m.Pos;
            if ((DataFlags & 1) == 0) Elev = m.ReadRD();
            ElevSpan = new BitSpan(p, m.Pos);

            p = m.Pos;
            InsX = m.ReadRD(); InsY = m.ReadRD();
            InsSpan = new BitSpan(p, m.Pos);
            p = m.Pos;
            // The alignment point is read with the insertion coordinates as the defaults it is
            // coded against.
            if ((DataFlags & 2) == 0) { AlignX = m.ReadDD(InsX); AlignY = m.ReadDD(InsY); }
            AlignSpan = new BitSpan(p, m.Pos);

            m.SkipBE();                               // extrusion   - main stream
            m.SkipBT();                               // thickness   - main stream

            if ((DataFlags & 4) == 0) m.ReadRD();     // oblique
            if ((DataFlags & 8) == 0) m.ReadRD();     // rotation
            m.ReadRD();                               // height
            if ((DataFlags & 16) == 0) m.ReadRD();    // width factor

            // Before 2007 the text value sits inline here, so ValueSpan lies in the main stream;
            // from 2007 on it is taken from the string stream.
            if (!c.R2007Plus)
                Value = F.ReadTv(m, out ValueSpan);   // main stream; post-2007 is in the string stream

            p = m.Pos;
            if ((DataFlags & 32) == 0) Gen = m.ReadBS();
            GenSpan = new BitSpan(p, m.Pos);
            p = m.Pos;
            if ((DataFlags & 64) == 0) HAln = m.ReadBS();
            HAlnSpan = new BitSpan(p, m.Pos);
            p = m.Pos;
            if ((DataFlags & 128) == 0) VAln = m.ReadBS();
            VAlnSpan = new BitSpan(p, m.Pos);

            Style = h.ReadHandle();                   // text style handle
            StyleSpan = Style.Span;

            // For TEXT in 2007+ files the value is the first string-stream string; the other types
            // read it as part of their attribute tail.
            if (Type != (int)ObjectType.TEXT) ParseAttributeTail(m, s);
            else if (c.R2007Plus) ReadFirstString(s);

            if (c.R2007Plus) CheckStringsConsumed(s);
        }

        private void ParseAttributeTail(BitReader m, BitReader s)
        {
            var c = F.C;
            if (c.R2010Plus) m.ReadByte();            // version / lock-position flag (main stream)
            if (c.R2018Plus)
            {
                // Only values 0 and 1 are accepted; any other multi-line type aborts the parse.
                int multi = m.ReadByte();
                if (multi != 1 && multi != 0)
                    throw new DwgUnsupportedException("multi-line attribute (type " + multi + ") not supported");
            }
            // In 2007+ files this puts the first string-stream string into Value and ValueSpan.
            if (c.R2007Plus) ReadFirstString(s);       // tag             - string stream
            BitSpan _;
            F.ReadTv(c.R2007Plus ? s : m, out _);      // prompt          - post-2007 in strings
            m.ReadBS();                                // field length    - main stream
            m.ReadByte();                              // attribute flags - main stream
            if (c.R2007Plus) m.ReadBit();              // lock position   - main stream
            if (Type == (int)ObjectType.ATTDEF)
            {
                if (c.R2010Plus) m.ReadByte();         // version / multi flag
                F.ReadTv(c.R2007Plus ? s : m, out _);  // ATTDEF default value, post-2007 in strings
            }
        }

        private void ReadFirstString(BitReader s)
        {
            // With no string stream present, the value is empty and its span is an empty range at
            // StrStart.
            if (!F.StrFlag) { ValueSpan = new BitSpan(F.StrStart, F.StrStart); Value = ""; return; }
            Value = F.ReadTv(s, out ValueSpan);
        }

        private void CheckStringsConsumed(BitReader s)
        {
            if (F.StrFlag && s.Pos != F.StrEnd)
                throw new DwgUnsupportedException("string stream not consumed exactly: stopped at "
                    + s.Pos + ", expected " + F.StrEnd);
        }

        private void ParseMText(BitReader m, BitReader h, BitReader s)
        {
            var c = F.C;
            long p;

            p = m.Pos;
            // MTEXT stores a full three-double insertion point, unlike the two raw doubles of
            // TEXT.
            MX = m.ReadBD(); MY = m.ReadBD(); MZ = m.ReadBD();   // insertion point
            Ins3Span = new BitSpan(p, m.Pos);
            m.ReadBD(); m.ReadBD(); m.ReadBD();                  // extrusion
            m.ReadBD(); m.ReadBD(); m.ReadBD();                  // x-axis direction
            m.ReadBD();                                          // rectangle width
            // The rectangle height exists only in 2007+ files, so skipping it in older files keeps
            // later fields aligned.
            if (c.R2007Plus) m.ReadBD();                         // rectangle height (2007+ only)
            m.ReadBD();                                          // text height

            p = m.Pos; Attach = m.ReadBS(); AttachSpan = new BitSpan(p, m.Pos);
            p = m.Pos; Dir = m.ReadBS(); DirSpan = new BitSpan(p, m.Pos);

            m.ReadBD(); m.ReadBD();                              // extents width / height

            if (!c.R2007Plus)
                Value = F.ReadTv(m, out ValueSpan);              // post-2007 in strings
            else ReadFirstString(s);

            Style = h.ReadHandle();                              // text style handle
            StyleSpan = Style.Span;

            m.ReadBS();                                          // line spacing style
            m.ReadBD();                                          // line spacing factor
            m.ReadBit();                                         // unknown

            if (c.R2004Plus)
            {
                int cols = m.ReadBL();
                // The column block is present for bit 1, or in 2018+ files also for bit 16.
                if ((cols & 1) != 0 || (c.R2018Plus && (cols & 16) != 0))   // static | dynamic
                {
                    m.ReadBD();                                  // column width
                    m.ReadBS();                                  // column height count
                    m.ReadBL();                                  // column accumulated heights
                    byte ff = m.ReadByte();                      // column flags
                    // These optional column values are read from the string stream, as the flags
                    // decide.
                    if ((ff & 1) != 0) F.ReadTv(s, out _);       // height values + manual-heights flag
                    if ((ff & 2) != 0) F.ReadTv(s, out _);
                    m.ReadBL();                                  // column auto height
                }
            }

            // the "redundant data" block (2018+, gated by a main-stream bit)
            if (c.R2018Plus && m.ReadBit())
            {
                m.ReadBS();                // scale
                m.ReadBit();               // unknown
                h.ReadHandle();            // multileader dim ctx

                p = m.Pos; RedAttach = m.ReadBL(); RedAttachSpan = new BitSpan(p, m.Pos);
                m.ReadBD(); m.ReadBD(); m.ReadBD();       // x / y / z direction
                p = m.Pos; RX = m.ReadBD(); RY = m.ReadBD(); RZ = m.ReadBD(); RedIns3Span = new BitSpan(p, m.Pos);
                m.ReadBD(); m.ReadBD(); m.ReadBD(); m.ReadBD();   // rectangle x/y/z/height
                HasRedundant = true;

                // The fill fields follow only for a non-zero fill type.
                int n = m.ReadBS();        // background fill type
                if (n != 0)
                {
                    int n2 = m.ReadBL();   // fill color
                    m.ReadBD(); m.ReadBD();                       // boundary x / y
                    bool color = m.ReadBit();
                    m.ReadBit();                                  // transparency
                    // The per-count doubles are read only when the bit is clear, the type is 2 and
                    // the count is positive.
                    if (!color && n == 2 && n2 > 0)
                        for (int i = 0; i < n2; i++) m.ReadBD();  // boundary color
                }
            }

            if (c.R2007Plus) CheckStringsConsumed(s);
        }
    }
}
