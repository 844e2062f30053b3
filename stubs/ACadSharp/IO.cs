// Stand-in for ACadSharp's public reading API (DwgReader and its configuration and notifications).
// DwgReader keeps the engine's calls compiling; Read refuses, because this build has no DWG reader.
using System;
using System.IO;

namespace ACadSharp.IO
{
    public enum NotificationType { None, NotImplemented, Warning, Error }

    public class NotificationEventArgs : EventArgs
    {
        public NotificationType NotificationType { get; set; }
        public string Message { get; set; }
    }

    public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

    public class DwgReaderConfiguration
    {
        public bool Failsafe { get; set; }
        public bool KeepUnknownEntities { get; set; }
    }

    public class DwgReader : IDisposable
    {
        public DwgReader(Stream stream, NotificationEventHandler notification = null) { }

        public DwgReaderConfiguration Configuration { get; set; } = new DwgReaderConfiguration();

        public CadDocument Read() => throw StandIn.Refuse("DwgReader.Read");

        public static CadDocument Read(string path, NotificationEventHandler notification = null)
            => throw StandIn.Refuse("DwgReader.Read");

        public void Dispose() { }
    }
}
