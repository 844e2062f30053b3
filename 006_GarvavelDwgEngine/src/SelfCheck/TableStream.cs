/*
 * Decodes and checks the raw bit layout of DWG STYLE_CONTROL (type 52) and STYLE (type 53) object
 * records. Analyze fills a TableLayout by reading the common object prefix, the type-specific
 * main-stream fields, an optional string stream and then the handle stream. Any IndException
 * becomes TableLayout.Error. CompareControl uses two such layouts to confirm that an output
 * STYLE_CONTROL matches the original bit for bit except for exactly one appended entry pointing at
 * the new style. CheckVitEn confirms that the new STYLE record carries the fixed field values
 * expected for it. PadOf gives the padding-bit rule for CheckVitEn.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Garvavel.DwgEngine.SelfCheck
{
    internal static class ByteSpanExt
    {
        /// <summary>
        /// Compares length first, then byte by byte; a null argument throws.
        /// </summary>
        public static bool AsSpanEqual(this byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }

    /// <summary>
    /// Holds decoded fields and stream positions, in bits, for one record. Error is set instead of
    /// throwing when decoding fails partway, so the fields after the failure point keep their
    /// defaults.
    /// </summary>
    internal sealed class TableLayout
    {
        public string Error;
        public bool R2007, R2013;
        public RecordLayout Frame = new RecordLayout();
        public ulong Own;
        /// <summary>
        /// Bit range of the 32-bit RL read after the leading BS in AC1018 records; -1 for other
        /// versions, which CompareControl uses to skip that range.
        /// </summary>
        public long RlS = -1, RlE = -1;
        public int Eed;
        public int Reactors;
        public bool XdicMissing;
        public bool DsData;
        public long PrefixEnd;
        public long NumS, NumE;
        public int Num;
        public string Name = "";
        public int XrefPlus1 = -1;
        public bool Bit64, XDep, Shape, Vertical;
        public double Height, Width, Oblique, LastHeight;
        public int Gen = -1;
        public string Font = "", BigFont = "";
        public long StringsConsumedTo;
        public ParsedHandles Handles = new ParsedHandles();
    }

    internal static class TableBits
    {
        internal const int TypeStyleControl = 52;
        internal const int TypeStyle = 53;

        /// <summary>
        /// Reads a DWG BITDOUBLE: a 2-bit code, where 0 is followed by a full 64-bit double, 1
        /// means 1.0, 2 means 0.0 and 3 is rejected.
        /// </summary>
        private static double BdValue(RecordBits.Rd m)
        {
            switch ((int)m.Get(2))
            {
                // The eight bytes arrive little-endian in the order read, so the loop reverses
                // them. The low byte of v becomes the high byte of r before the bits are
                // reinterpreted as a double.
                case 0: { ulong v = m.Get(64), r = 0; for (int i = 0; i < 8; i++) { r = (r << 8) | (v & 0xFF); v >>= 8; } return BitConverter.Int64BitsToDouble((long)r); }
                case 1: return 1.0;
                case 2: return 0.0;
                default: throw new IndException("record: BD code 11");
            }
        }

        /// <summary>
        /// The length is a BS character count. Unicode strings take two bytes per character, low
        /// byte first; others take one byte widened straight to a char.
        /// </summary>
        private static string Tv(RecordBits.Rd r, bool unicode)
        {
            int len = r.BS();
            if (len < 0 || len > 100000) throw new IndException("record: bad string length " + len);
            StringBuilder sb = new StringBuilder();
            if (unicode)
                for (int i = 0; i < len; i++) { int lo = r.Byte(), hi = r.Byte(); sb.Append((char)(lo | (hi << 8))); }
            else
                for (int i = 0; i < len; i++) sb.Append((char)r.Byte());
            // Trailing NULs are removed, so a stored terminator counted in the length does not end
            // up in the text.
            return sb.ToString().TrimEnd('\0');
        }

        /// <summary>
        /// Only IndException is caught; any other exception from the reader propagates to the
        /// caller.
        /// </summary>
        public static TableLayout Analyze(string version, ObjectRecord rec, int expectType)
        {
            TableLayout T = new TableLayout();
            try { Core(T, version, rec, expectType); }
            catch (IndException e) { T.Error = e.Message; }
            return T;
        }

        private static void Core(TableLayout T, string version, ObjectRecord rec, int expectType)
        {
            // Version codes compare ordinally, so "AC1021" and later count as R2007+ and "AC1027"
            // and later as R2013+.
            T.R2007 = string.CompareOrdinal(version, "AC1021") >= 0;
            T.R2013 = string.CompareOrdinal(version, "AC1027") >= 0;
            RecordLayout f = T.Frame;
            RecordBits.Rd cur = RecordBits.OpenFrame(f, version, rec);
            if (f.Type != expectType) throw new IndException("object type " + f.Type + ", expected " + expectType);

            if (version == "AC1018")
            {
                RecordBits.Rd pre = new RecordBits.Rd(rec.Data, 0, f.Total);
                pre.BS();
                T.RlS = pre.Pos;
                T.RlE = pre.Pos + 32;
            }

            RecordBits.Rd r = new RecordBits.Rd(rec.Data, cur.Pos, cur.Lim);
            // The object's own handle: a 4-bit code, a 4-bit byte count, then that many bytes,
            // most significant first. For example, code 0, count 2, bytes 01 2A gives 0x12A. Any
            // code other than 0 is rejected.
            int ownCode = (int)r.Get(4);
            int ownCnt = (int)r.Get(4);
            ulong own = 0;
            for (int i = 0; i < ownCnt; i++) own = (own << 8) | (ulong)r.Byte();
            if (ownCode != 0) throw new IndException("own handle code " + ownCode);
            T.Own = own;

            int size;
            // EED blocks repeat until a zero size; each block's application handle is read and its
            // size in bytes is skipped as bits.
            while ((size = r.BS()) != 0)
            {
                if (size < 0) throw new IndException("negative EED size");
                T.Eed++;
                r.H();
                r.Skip(8L * size);
            }
            T.Reactors = r.BL();
            if (T.Reactors < 0 || T.Reactors > 100000) throw new IndException("reactor count " + T.Reactors);
            T.XdicMissing = r.Bit() == 1;
            if (T.R2013) T.DsData = r.Bit() == 1;
            T.PrefixEnd = r.Pos;

            // A STYLE_CONTROL body here is only the entry count; NumS and NumE bound it so
            // CompareControl can compare everything before it.
            if (expectType == TypeStyleControl)
            {
                T.NumS = r.Pos;
                T.Num = r.BL();
                T.NumE = r.Pos;
                if (T.Num < 0 || T.Num > 10000000) throw new IndException("entry count " + T.Num);
            }
            else
            {
                RecordBits.Rd sr = T.R2007 && f.StrFlag ? new RecordBits.Rd(rec.Data, f.StrStart, f.StrEnd) : null;
                // Before R2007 strings sit in the main stream as 8-bit text. From R2007 on they
                // come from the separate string stream as UTF-16, or are empty when the frame has
                // no string stream.
                Func<string> Str = () => !T.R2007 ? Tv(r, false) : (sr != null ? Tv(sr, true) : "");
                T.Name = Str();
                // R2007+ records carry only the xref index here; earlier ones surround it with the
                // 64-flag and xref-dependent bits.
                if (T.R2007) T.XrefPlus1 = r.BS();
                else { T.Bit64 = r.Bit() == 1; T.XrefPlus1 = r.BS(); T.XDep = r.Bit() == 1; }
                T.Shape = r.Bit() == 1;
                T.Vertical = r.Bit() == 1;
                T.Height = BdValue(r);
                T.Width = BdValue(r);
                T.Oblique = BdValue(r);
                T.Gen = r.Byte();
                T.LastHeight = BdValue(r);
                T.Font = Str();
                T.BigFont = Str();
                if (sr != null && sr.Pos != f.StrEnd) throw new IndException("string stream not consumed exactly");
            }
            // Both exact-consumption checks reject a record whose layout has fields this decoder
            // does not know, instead of accepting a partial parse.
            if (r.Pos != f.MainEnd) throw new IndException("main stream not consumed exactly: stopped at " + r.Pos + ", expected " + f.MainEnd);
            T.Handles = HandleStream.Parse(version, rec);
            if (T.Handles.Error != null) throw new IndException("handle stream: " + T.Handles.Error);
        }

        /// <summary>
        /// Handle-stream references that precede the type-specific ones: the owner, one per
        /// reactor, and the extension dictionary if present.
        /// </summary>
        private static int CommonRefs(TableLayout T)
        {
            return 1 + T.Reactors + (!T.XdicMissing ? 1 : 0);
        }

        /// <summary>
        /// Fewer than 8 leftover bits are treated as byte padding rather than unparsed data.
        /// </summary>
        private static bool Padding(ParsedHandles p) { return p.Remainder.Length < 8; }

        /// <summary>
        /// f is the original record and x the output; the result is null on success or a message
        /// for the first difference found.
        /// </summary>
        public static string CompareControl(string version, ObjectRecord f, ObjectRecord x, ulong vitEn)
        {
            TableLayout A = Analyze(version, f, TypeStyleControl), B = Analyze(version, x, TypeStyleControl);
            if (A.Error != null) return "STYLE_CONTROL of the original: " + A.Error;
            if (B.Error != null) return "STYLE_CONTROL of the output: " + B.Error;
            if (A.Own != f.Handle || B.Own != x.Handle || A.Own != B.Own) return "STYLE_CONTROL own handle " + A.Own.ToString("X") + " -> " + B.Own.ToString("X");
            if (B.Num != A.Num + 1) return "STYLE_CONTROL lists " + B.Num + " entries, the original " + A.Num + " (exactly one more is expected)";
            if (A.Eed != B.Eed || A.Reactors != B.Reactors || A.XdicMissing != B.XdicMissing || A.DsData != B.DsData || A.PrefixEnd != B.PrefixEnd)
                return "STYLE_CONTROL common data differs (EED, reactors, extension dictionary flag)";

            // For AC1018 the main stream is compared in two pieces around the RL, so only those 32
            // bits may differ before the entry count.
            long fv = 0;
            if (A.RlS >= 0)
            {
                string g = RecordBits.Gap("STYLE_CONTROL main stream before the RL", f.Data, 0, A.RlS, x.Data, 0, B.RlS);
                if (g != null) return g;
                fv = A.RlE;
            }
            string e = RecordBits.Gap("STYLE_CONTROL main stream before the entry count", f.Data, fv, A.NumS, x.Data, fv, B.NumS);
            if (e != null) return e;
            if (A.NumS != B.NumS) return "STYLE_CONTROL entry count moved";
            if (A.Frame.StrFlag != B.Frame.StrFlag) return "STYLE_CONTROL string stream presence differs";
            if (A.Frame.StrFlag)
            {
                string g = RecordBits.Gap("STYLE_CONTROL string stream", f.Data, A.Frame.StrStart, A.Frame.StrEnd, x.Data, B.Frame.StrStart, B.Frame.StrEnd);
                if (g != null) return g;
            }

            // The first n references, the common ones plus one per original entry, must be
            // bit-identical and in the same order. The single extra reference must come last, at
            // index n.
            int n = CommonRefs(A) + A.Num;
            if (A.Handles.Refs.Count != n) return "STYLE_CONTROL handle stream of the original holds " + A.Handles.Refs.Count + " references, expected " + n;
            if (B.Handles.Refs.Count != n + 1) return "STYLE_CONTROL handle stream of the output holds " + B.Handles.Refs.Count + " references, expected " + (n + 1);
            for (int i = 0; i < n; i++)
                if (!A.Handles.Refs[i].SameBits(B.Handles.Refs[i]))
                    return "STYLE_CONTROL handle reference " + i + " changed: " + A.Handles.Refs[i] + " -> " + B.Handles.Refs[i];
            HandleRef add = B.Handles.Refs[n];
            if (add.Code < 2 || add.Code > 5) return "STYLE_CONTROL: the new entry has handle code " + add.Code + " (an absolute pointer is expected)";
            // The new entry must use the same absolute code as the original's last entry, or code
            // 2 when the original had no entries or its last one is not absolute.
            int expectCode = A.Num > 0 && A.Handles.Refs[n - 1].Code >= 2 && A.Handles.Refs[n - 1].Code <= 5 ? A.Handles.Refs[n - 1].Code : 2;
            if (add.Code != expectCode) return "STYLE_CONTROL: the new entry has handle code " + add.Code + ", the original's entries use " + expectCode;
            if (add.Abs != vitEn) return "STYLE_CONTROL: the new entry points to " + add.Abs.ToString("X") + ", VIT_EN is " + vitEn.ToString("X");
            // The new style must not already be listed among the original entries.
            for (int i = CommonRefs(A); i < n; i++) if (B.Handles.Refs[i].Abs == vitEn) return "STYLE_CONTROL already listed " + vitEn.ToString("X") + " before the new entry";
            // When both tails are padding, the output's bits must all equal the pad: '0' if the
            // original's padding was non-empty and all zeros, otherwise '1'. For example, original
            // "000" allows "00000" but rejects "0010". An empty original tail expects '1'.
            if (Padding(A.Handles) && Padding(B.Handles))
            {
                char pad = A.Handles.Remainder.Length > 0 && A.Handles.Remainder.IndexOf('1') < 0 ? '0' : '1';
                string r = B.Handles.Remainder;
                for (int i = 0; i < r.Length; i++) if (r[i] != pad) return "STYLE_CONTROL padding bits of the output are '" + B.Handles.Remainder + "', expected only '" + pad + "'";
            }
            else if (A.Handles.Remainder != B.Handles.Remainder)
                return "STYLE_CONTROL handle stream trailing bits differ";
            return null;
        }

        /// <summary>
        /// Returns the same padding rule CompareControl derives, from any model record of the given
        /// type, or null when that record cannot be decoded.
        /// </summary>
        public static char? PadOf(string version, ObjectRecord model, int type)
        {
            TableLayout M = Analyze(version, model, type);
            if (M.Error != null) return null;
            return M.Handles.Remainder.Length > 0 && M.Handles.Remainder.IndexOf('1') < 0 ? (char?)'0' : '1';
        }

        /// <summary>
        /// Checks the new STYLE record against a fixed set of expected values and returns the first
        /// mismatch message, or null.
        /// </summary>
        public static string CheckVitEn(string version, ObjectRecord x, ulong control, string name, string font, char? pad = null)
        {
            TableLayout V = Analyze(version, x, TypeStyle);
            if (V.Error != null) return "VIT_EN STYLE: " + V.Error;
            string bad = null;
            // Only the first failed condition is kept, so later checks cannot overwrite the
            // message.
            Action<bool, string> Need = (ok, m) => { if (!ok && bad == null) bad = "VIT_EN STYLE: " + m; };
            Need(V.Own == x.Handle, "own handle " + V.Own.ToString("X") + " is not the record's handle " + x.Handle.ToString("X"));
            Need(V.Eed == 0, "it carries EED");
            Need(V.Reactors == 0, "it has " + V.Reactors + " reactors");
            Need(V.XdicMissing, "it has an extension dictionary");
            Need(!V.R2013 || !V.DsData, "it claims DS binary data");
            Need(string.Equals(V.Name, name, StringComparison.Ordinal), "name '" + V.Name + "'");
            Need(V.XrefPlus1 == 0, "xref index " + V.XrefPlus1);
            Need(!V.Bit64 && !V.XDep, "style flags (64 bit / xref dependent)");
            Need(!V.Shape, "it is a shape file");
            Need(!V.Vertical, "it is vertical");
            // Doubles are compared by raw bits, so -0.0 fails the zero checks and a width must be
            // exactly 1.0, not merely close to it.
            Need(BitConverter.DoubleToInt64Bits(V.Height) == 0, "height " + V.Height.ToString("R"));
            Need(BitConverter.DoubleToInt64Bits(V.Width) == BitConverter.DoubleToInt64Bits(1.0), "width factor " + V.Width.ToString("R"));
            Need(BitConverter.DoubleToInt64Bits(V.Oblique) == 0, "oblique angle " + V.Oblique.ToString("R"));
            Need(V.Gen == 0, "generation flags " + V.Gen);
            Need(BitConverter.DoubleToInt64Bits(V.LastHeight) == BitConverter.DoubleToInt64Bits(2.5), "last height " + V.LastHeight.ToString("R"));
            Need(string.Equals(V.Font, font, StringComparison.Ordinal), "font '" + V.Font + "'");
            Need(V.BigFont.Length == 0, "big font '" + V.BigFont + "'");
            List<HandleRef> refs = V.Handles.Refs;
            // With no reactors and no extension dictionary this expects exactly two references:
            // the owner and the xref block.
            Need(refs.Count == CommonRefs(V) + 1, "handle stream holds " + refs.Count + " references, expected owner and xref-block handle");
            // The individual references are checked only when everything before passed and the
            // count is exactly two, so indexing is in range.
            if (bad == null && refs.Count == 2)
            {
                Need(refs[0].Code == 4 && refs[0].Abs == control, "owner is " + refs[0].ToString() + ", expected code 4 to STYLE_CONTROL " + control.ToString("X"));
                Need(refs[1].Code == 5 && refs[1].Abs == 0 && refs[1].Counter == 0, "xref-block handle is " + refs[1].ToString() + ", expected the null handle with code 5");
            }
            Need(Padding(V.Handles), "handle stream carries " + V.Handles.Remainder.Length + " trailing bits");
            if (pad != null)
            {
                string r = V.Handles.Remainder;
                // Every padding bit must match the pad supplied by PadOf; the first mismatch
                // records the message and stops the loop.
                for (int i = 0; i < r.Length; i++) if (r[i] != pad.Value) { Need(false, "padding bits are '" + V.Handles.Remainder + "', expected only '" + pad + "' (the model STYLE's rule)"); break; }
            }
            return bad;
        }
    }
}
