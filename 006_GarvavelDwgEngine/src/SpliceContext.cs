/*
 * Holds the style handle, version and text encoding, which defaults to UTF-8.
 */
using System.Text;

namespace Garvavel.DwgEngine
{
    public sealed class SpliceContext
    {
        public ulong StyleHandle;
        public string Version = "";
        public Encoding TextEncoding = Encoding.UTF8;
    }
}
