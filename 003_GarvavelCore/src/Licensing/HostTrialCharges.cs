using System.Threading;

namespace Garvavel.Core.Licensing
{
  // Ledger of trial charges between a host's pre-flight and its final step:
  // Note() counts one charge, Take() reads the count and clears it.
  public static class HostTrialCharges
  {
    static int _charged;

    public static void Note() { Interlocked.Increment(ref _charged); }

    /// <summary>
    /// Exchange reads and zeroes in one step, so a Note() racing a Take() is counted exactly once.
    /// </summary>
    public static int Take() { return Interlocked.Exchange(ref _charged, 0); }

    // Test seam — clear any residue from another test fixture.
    public static void Reset() { Interlocked.Exchange(ref _charged, 0); }
  }
}
