using Microsoft.Win32;

namespace Garvavel.Core.Licensing
{
    /// <summary>
    /// Read returns null when nothing was ever written, so a null read does not mean a failed read.
    /// </summary>
    public interface ITrialPlace
    {
        /// <summary>Short name shown on telemetry.</summary>
        string Name { get; }

        /// <summary>Reads the raw seat text, or null when never written.</summary>
        string Read();

        /// <summary>Writes the raw seat text.</summary>
        void Write(string text);

        /// <summary>Deletes the seat outright.</summary>
        void Delete();
    }
}
