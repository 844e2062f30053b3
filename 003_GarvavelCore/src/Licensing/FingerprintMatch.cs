/*
 * Three fingerprint match results; None, value 0, is the default.
 */
namespace Garvavel.Core.Licensing
{
    public enum FingerprintMatch
    {
        None,
        Canonical,
        Legacy,
    }
}
