namespace Garvavel.Core.Licensing.Server
{
    /// <summary>
    /// The lease's last "no" from the server (sign_in_needed, held_elsewhere, lease_moved,
    /// seat_released, revoked), held for this process. While set it stands in for the stored V2
    /// record's verdict; a later refresh, move or sign-in clears it.
    /// </summary>
    public static class LeaseSoftLanding
    {
        private static readonly object Gate = new object();
        private static string _reason, _deviceName;

        public static string Reason { get { lock (Gate) return _reason; } }

        /// <summary>The device the server named as holding the lease, when it named one.</summary>
        public static string ActiveDeviceName { get { lock (Gate) return _deviceName; } }

        public static void Set(string reason, string deviceName = null)
        {
            lock (Gate) { _reason = reason; _deviceName = deviceName; }
        }

        public static void Clear() => Set(null);
    }
}
