using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Garvavel.DwgEngine.Edits
{
    /// <summary>
    /// Helpers for writing text into pre-2007 drawings, which store strings in a single-byte or
    /// multi-byte code page rather than UTF-16.
    /// </summary>
    internal static class TextCodec
    {
        public static bool IsBidiControl(char ch)
        {
            // LRM, RLM, ALM, the embedding and override controls U+202A..U+202E and the isolate
            // controls U+2066..U+2069.
            return ch == 0x200e || ch == 0x200f || ch == 0x061c || (ch >= 0x202a && ch <= 0x202e)
                || (ch >= 0x2066 && ch <= 0x2069);
        }

        // Encodes a pre-2007 string in the drawing's code page. A character that does not come
        // back unchanged, encodes to a NUL byte or is a bidi control is written as \U+XXXX.
        public static byte[] EncodeLegacy(string s, Encoding enc)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // One reused buffer, so each character is encoded and round-tripped on its own.
                char[] one = new char[] { (char)0 };
                foreach (char ch in s)
                {
                    // A code-page string cannot carry a surrogate pair, and the \U+XXXX form holds
                    // only four hex digits, so such a character is refused rather than split.
                    if (Char.IsSurrogate(ch))
                        throw new DwgUnsupportedException("supplementary-plane character in a pre-2007 string");
                    one[0] = ch;
                    byte[] b = IsBidiControl(ch) ? new byte[0] : enc.GetBytes(one);
                    // The round trip catches best-fit substitutions such as '?', and a NUL byte
                    // would end the string early when it is read back.
                    if (b.Length > 0 && enc.GetString(b) == ch.ToString() && Array.IndexOf<byte>(b, 0) < 0)
                        ms.Write(b, 0, b.Length);
                    else
                    {
                        // Four uppercase hex digits, e.g. U+200F becomes the eight ASCII bytes
                        // \U+200F.
                        byte[] u = Encoding.ASCII.GetBytes("\\U+" + ((int)ch).ToString(
                            "X4", CultureInfo.InvariantCulture));
                        ms.Write(u, 0, u.Length);
                    }
                }
                return ms.ToArray();
            }
        }
    }
}
