using System.Security.Cryptography;

namespace Garvavel.Core.Licensing
{
    public enum ForcedDialogState
    {
        /// <summary>
        /// NearExpiry and NearExpiryCode both apply within a day of expiry and differ only in mode.
        /// </summary>
        None,           // no forced content beyond the regular row
        NearExpiry,     // Store, bare mode, within a day of expiry
        NearExpiryCode, // PasteCode mode, within a day of expiry
        /// <summary>
        /// OfflineExpired still lets key drawings work.
        /// </summary>
        OfflineExpired, // key drawings keep working; everything else refused until a new code
    }
}
