using Microsoft.Win32;

namespace Garvavel.Core.Licensing
{
    /// <summary>Registry-style place: HKCU for Current User, HKLM for This Machine.</summary>
    public interface ITrialRegistryBackend
    {
        /// <summary>
        /// These members match ITrialPlace, so a registry backend can serve as a trial place.
        /// </summary>
        string Name { get; }
        string Read();
        void Write(string text);
        void Delete();
    }
}
