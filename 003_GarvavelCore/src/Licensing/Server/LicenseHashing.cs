namespace Garvavel.Core.Licensing.Server
{
    public static class LicenseHashing
    {
        /// <summary>Lowercase hex SHA-256 of the UTF-8 text: the same hash the machine fingerprint uses.</summary>
        public static string Sha256Hex(string s) => MachineFingerprint.Sha256Hex(s);
    }
}
