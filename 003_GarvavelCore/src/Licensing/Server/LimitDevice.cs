/*
 * One device entry from a device_limit sign-in reply, defaulting to empty strings and zero.
 */
namespace Garvavel.Core.Licensing.Server
{
    public sealed class LimitDevice
    {
        public long LastSeen;
        public string DeviceId = "";
        public string Name = "";
    }
}
