/*
 * Holds one entitlement verdict: identity fields fixed by the constructor, an expiry, offline flag
 * and tool list that can be set later, and a subscription-problem flag derived from the reason
 * token.
 */
using System.Collections.Generic;

namespace Garvavel.Core.Licensing
{
  // The entitlement verdict: activated or not, and the reason token naming why.
  public sealed class LicenseCheckResult
  {
    /// <summary>
    /// A null deviceId becomes an empty string, so DeviceId is never null, while Plan may stay
    /// null.
    /// </summary>
    public LicenseCheckResult(bool activated, int keyIndex, string reason,
      string plan = null, string deviceId = null)
    {
      Activated = activated;
      KeyIndex = keyIndex;
      Reason = reason;
      Plan = plan;
      DeviceId = deviceId ?? "";
    }

    // Absolute expiry of the signed token (unix seconds); 0 = none.
    public long ValidUntil { get; set; }
    public bool IsOfflineCode { get; set; }
    public IReadOnlyCollection<string> Tools { get; set; }
    public string Plan { get; }
    public string DeviceId { get; }
    public bool Activated { get; }
    public int KeyIndex { get; }
    public string Reason { get; }

    /// <summary>
    /// Only the listed tokens give true; null, "no_store" or any other token gives false.
    /// LicenseGate.Decide checks this before the trial count, so true blocks a countable command
    /// even with uses left.
    /// </summary>
    public bool IsSubscriptionProblem
    {
      get
      {
        switch (Reason)
        {
          case "expired":
          case "revoked":
          case "offline_expired":
          case "sig_invalid":
          case "fp_mismatch":
          case "key_revoked":
          case "lease_moved":
          case "unreadable":
          case "sign_in_needed":
          case "held_elsewhere":
          case "clock_rollback":
          case "seat_released":
          case "key_displaced":
          case "key_released":
            return true;
          default:
            return false;
        }
      }
    }
  }
}
