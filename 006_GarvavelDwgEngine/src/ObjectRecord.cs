/*
 * Holds one object's handle, record bytes and the handle-stream bit length that HandleStream.Parse
 * reads.
 */
namespace Garvavel.DwgEngine
{
    public sealed class ObjectRecord
    {
        public ulong Handle;
        public long HandleStreamBits;
        public byte[] Data = System.Array.Empty<byte>();
    }
}
