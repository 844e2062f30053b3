using System;
using Garvavel.Core.State;
using Garvavel.Core.Telemetry;

namespace Garvavel.Core.Licensing
{
  // The single append point for every gate event.
  // Calls GarvavelLog.Write directly; the blocked/trial state is never touched from here.
  public static class LicenseLog
  {
    // Test-only seam: diverts Write away from the App-Data license.log so non-storage gate tests never touch
    // that file. DO NOT set outside tests. Diverting Write also bypasses GarvavelLog.Write's own rotation.
    public static Action<string, string> Sink;

    // Appends the launching command's origin to a license.log detail string
    // when one is in effect. No origin in flight => detail returned unchanged,
    // so a gate / activation that ran outside any command stays byte-identical.
    public static string WithOrigin(string detail)
    {
      string origin = CommandOrigin.Current;
      // Appending only when an origin exists keeps logs from outside any command unchanged.
      return origin == null ? detail : (detail + " origin=" + origin);
    }

    public static void Write(string tag, string detail)
    {
      // Sink is copied to a local so a test clearing it mid-call cannot cause a null call.
      try { var line = WithOrigin(detail ?? string.Empty); var sink = Sink; if (sink != null) sink(tag, line); else GarvavelLog.Write(tag, line); }
      catch { /* gate logging must never break activation/trial */ }
    }
  }
}
