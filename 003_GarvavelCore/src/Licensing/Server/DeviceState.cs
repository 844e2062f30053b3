namespace Garvavel.Core.Licensing.Server
{
    /// <summary>
    /// This device's sign-in: the device token the server issued and the lease it holds (LeaseId
    /// empty while no lease is held) with the lease's sequence number.
    /// </summary>
    public sealed class DeviceState
    {
        public string DeviceToken { get; set; } = "";
        public string LeaseId { get; set; } = "";
        public long Seq { get; set; }
    }
}
