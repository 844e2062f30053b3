/*
 * Result of one transport POST: whether the server answered, its HTTP status and its body.
 */
namespace Garvavel.Core.Licensing.Server
{
    public sealed class TransportResult
    {
        public bool Reachable { get; set; }
        public int Status { get; set; }
        public string Body { get; set; } = "";
    }
}
