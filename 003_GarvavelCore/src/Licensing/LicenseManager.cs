using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Licensing.Server;
using Garvavel.Core.State;
using Garvavel.Core.I18n;

namespace Garvavel.Core.Licensing
{
  // WHAT THIS IS
  //   A friendly gate, not an unbreakable lock. The state of record is a
  //   signed entitlement checked by ServerLicenseSource; this class caches
  //   its verdict and keeps the trial count.
  //
  // Public surface used by the host commands: IsActivated, RequireActivated,
  // TrialRemaining, CurrentKeyIndex.
  public static class LicenseManager
  {
    // Pilot entitlement: the signed state is activated or absent.
    public const string TierName = "Beta";

    // Counted uses a non-activated machine gets.
    public const int TrialLimit = 10;

    // Cache of the signed-state verdict, invalidated by InvalidateCache
    // (activation) and RetryNow. The generation counter keeps concurrent
    // writers honest: Check snapshots it before computing and never keeps a
    // verdict that was invalidated mid-flight.
    static int _generation;
    static volatile LicenseCheckResult _cached;

    public static bool IsWellFormedKey(string key)
    {
      // Whitespace and case are removed first, so " vit-ab12-cd34-ef56 " passes.
      return !string.IsNullOrWhiteSpace(key) && KeyFormat.IsMatch(NormalizeKey(key));
    }

    public static string NormalizeKey(string raw)
    {
      if (string.IsNullOrEmpty(raw)) return "";
      var sb = new StringBuilder(raw.Length);
      foreach (var c in raw) if (!char.IsWhiteSpace(c)) sb.Append(char.ToUpperInvariant(c));
      return sb.ToString();
    }

    public static LicenseEntry Activate(string key, string officeName,
      string architectName, string architectEmail)
    {
      var ent = ServerLicenseSource.Activate(
        key, (officeName ?? "").Trim(), (architectName ?? "").Trim(),
        (architectEmail ?? "").Trim());
      // Invalidated before the entry is built, so a later Check can never replay the
      // pre-activation verdict.
      InvalidateCache();
      DateTime at;
      try
      {
        // A bad Iat is reported and replaced by now; activation itself still succeeds.
        at = DateTimeOffset.FromUnixTimeSeconds(ent.Iat).UtcDateTime;
      }
      catch (Exception ex)
      {
        LicDiag.Err("activate", "activate", DiagReason.activate_failed, ex);
        at = DateTime.UtcNow;
      }
      return new LicenseEntry(
        "", ent.Fingerprint, at, ent.KeyId, (officeName ?? "").Trim(),
        (architectName ?? "").Trim(), (architectEmail ?? "").Trim());
    }

    // The entitlement verdict every foreground command asks for. The
    // verdict is cached and revalidated once its signed token expires.
    // Write paths that move the state of record call InvalidateCache.
    public static LicenseCheckResult Check()
    {
      var cached = _cached;
      if (cached != null)
      {
        // An activated verdict carries its signed token's absolute expiry
        // (ValidUntil): revalidate it once that passes instead of
        // replaying a dead verdict.
        if (!cached.Activated || cached.ValidUntil <= 0
            || ServerLicenseSource.NowForCache() < cached.ValidUntil)
          return cached;
      }
      // If a concurrent activation invalidates the cache mid-read, redo the
      // read (at most three times) so this verdict is not installed over
      // the fresh state.
      LicenseCheckResult result;
      int generation, attempt = 0;
      do
      {
        generation = Volatile.Read(ref _generation);
        result = ServerLicenseSource.CheckWithRenewal();
      } while (generation != Volatile.Read(ref _generation)
               && ++attempt < 3);
      _cached = result;
      // Failures are reported only on a fresh read, never on a cached replay.
      if (!result.Activated) LicDiag.Check("validate", result.Reason);
      string fpForLog = "?";
      string guidSource = "?";
      try
      {
        // The fingerprint is for the log line only; any failure leaves "?" and the verdict stands.
        fpForLog = MachineFingerprint.ShortLabel(MachineFingerprint.Compute());
        guidSource = MachineFingerprint.GuidSource;
      }
      catch { /* a fingerprint failure must never break the check */ }
      GarvavelLog.Write("license.check",
        string.Format("tier={0} activated={1} keyIndex={2} ",
          TierName, _cached.Activated, _cached.KeyIndex)
        + "reason=" + _cached.Reason + " fp=" + fpForLog
        + " machineGuid=" + guidSource);
      // An invalidation that raced past the loop leaves the verdict
      // uncached so the next check starts clean.
      if (generation != Volatile.Read(ref _generation)) _cached = null;
      return result;
    }

    // The current verdict WITHOUT a new check: the last verdict Check()
    // computed while it is still within its validity window, null otherwise.
    // Single volatile read.
    public static LicenseCheckResult PeekCached()
    {
      var cached = _cached;
      if (cached == null) return null;
      // Mirrors Check's expiry rule, so a peek never returns a verdict Check would revalidate.
      if (cached.Activated && cached.ValidUntil > 0
          && ServerLicenseSource.NowForCache() >= cached.ValidUntil)
        return null;
      return cached;
    }

    // Test-only injection seam for the cached verdict.
    public static void SetCachedForTests(LicenseCheckResult verdict) { _cached = verdict; }

    // Every local write that changes the backend state makes the cached
    // verdict stale.
    public static void InvalidateCache()
    {
      // Bumping the generation first makes an in-flight Check see the change and not keep its
      // result.
      Interlocked.Increment(ref _generation);
      _cached = null;
    }

    // The client's "Retry now" affordance: drops the throttle and the
    // cached verdict and revalidates against the server right away.
    public static LicenseCheckResult RetryNow()
    {
      InvalidateCache();
      ServerLicenseSource.ResetRenewThrottle();
      return Check();
    }

    // Re-checks after a subscription problem: drops the cached verdict and
    // checks again (the renew throttle stays).
    public static LicenseCheckResult RecheckSubscriptionProblem()
    {
      InvalidateCache();
      return Check();
    }

    // Starts the server source's background refresh.
    public static void BeginBackgroundRefresh()
    {
      ServerLicenseSource.BeginBackgroundRefresh();
    }

    public static bool IsActivated()
    {
      var r = Check();
      return r.Activated;
    }

    // Used by host commands that must refuse to work while inactive.
    public static bool RequireActivated(string commandName)
    {
      var check = Check();
      GarvavelLog.Write("license.commandCheck",
        string.Format("command={0} activated={1} keyIndex={2}",
          commandName, check.Activated, check.KeyIndex));
      return check.Activated;
    }

    // The state backend has no local key index.
    public static int CurrentKeyIndex { get { return Check().KeyIndex; } }

    public static int TrialUsed() { return TrialStore.Load(); }

    // The latest TrialRemaining() read the trial STATE OF RECORD and could
    // not decide (count store unreadable): the gate then held exhaustion back and named
    // busy instead.
    public static bool TrialBusy { get; private set; }

    public static int TrialRemaining()
    {
      // Gate read only: this path never charges or rewrites the store.
      var used = TrialStore.LoadForGate();
      // TrialBusy is set on every read, so it reflects only the latest call.
      TrialBusy = used == null;
      if (used == null)
        LicDiag.Err("trial", "gate", DiagReason.trial_unreadable);
      // An unreadable count returns 0, which alone would read as exhausted; callers use TrialBusy
      // to tell the two apart.
      return used.HasValue ? Math.Max(0, TrialLimit - used.Value) : 0;
    }

    public static bool TrialExhausted()
    {
      // Checking activation first keeps an activated machine from reading the trial store here.
      return !IsActivated() && TrialRemaining() <= 0;
    }

    // Records one used drawing. Returns remaining uses (<= 0 means the next
    // fix command will be gated).
    public static int RecordTrialUse()
    {
      // Increment's return is the new used count, e.g. 3 used gives 7 remaining; never below 0.
      return Math.Max(0, TrialLimit - TrialStore.Increment());
    }

    // Shape of a hand-typed licence key (VIT-XXXX-XXXX-XXXX).
    static readonly Regex KeyFormat = new Regex(@"^VIT-[0-9A-Z]{4}-[0-9A-Z]{4}-[0-9A-Z]{4}$", RegexOptions.Compiled);
  }

  // Pure policy for the blocked-licence dialog, unit-testable without
  // showing WinForms: moving the lease is offered only for these two reasons.
  public static class LicenseGuardChoices
  {
    public static bool CanMoveLease(string reason)
    {
      return reason == "held_elsewhere" || reason == "lease_moved";
    }
  }

  // The user-visible texts for Check() non-activated reasons.
  public static class LicenseMessages
  {
    // offline_expired has its own text with the token's expiry date; every
    // other reason uses the shared blocked body.
    public static string BlockedBody(string reason, string activeDeviceName, long validUntilSec)
    {
      if (reason == "offline_expired")
        return L.T("license.offlineExpired.body").Replace("{date}", DateText(validUntilSec));
      return BlockedBody(reason, activeDeviceName);
    }

    public static string BlockedTitle(string reason)
    {
      return L.T(reason == "offline_expired"
                 ? "license.offlineExpired.title" : "license.blocked.title");
    }

    internal static string DateText(long unixSec)
    {
      return DateTimeOffset.FromUnixTimeSeconds(unixSec).UtcDateTime
               .ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }

    public static string BlockedBody(string reason, string activeDeviceName)
    {
      switch (reason)
      {
        case "sign_in_needed": return L.T("license.softlanding.signin");
        case "held_elsewhere":
          // A blank device name falls back to the text with no name placeholder.
          return !string.IsNullOrWhiteSpace(activeDeviceName)
            ? L.T("license.softlanding.heldElsewhere").Replace("{name}", activeDeviceName)
            : L.T("license.softlanding.heldElsewhere.unknown");
        case "lease_moved": return L.T("license.softlanding.leaseMoved");
        case "seat_released": return L.T("license.softlanding.seatReleased");
        case "clock_rollback": return L.T("license.clockRollback");
        case "key_displaced": return L.T("license.key.displaced");
        case "key_released": return L.T("license.key.released");
        case "key_revoked": case "revoked": return L.T("license.blocked.body.revoked");
        case "fp_mismatch": return L.T("license.blocked.body.fpMismatch");
        case "sig_invalid": return L.T("license.blocked.body.sigInvalid");
        case "unreadable": return L.T("license.blocked.body.unreadable");
        // Any unlisted reason, including expired and offline_expired on this overload, gets the
        // expired body.
        default: return L.T("license.blocked.body.expired");
      }
    }

  }

  // An activation record: what Activate returns and the legacy store keeps.
  public sealed class LicenseEntry
  {
    public LicenseEntry(string key, string fingerprint, DateTime activatedAtUtc,
      int keyIndex, string officeName, string architectName, string architectEmail)
    {
      Key = key; Fingerprint = fingerprint; ActivatedAtUtc = activatedAtUtc;
      KeyIndex = keyIndex; OfficeName = officeName ?? string.Empty;
      ArchitectName = architectName ?? string.Empty;
      ArchitectEmail = architectEmail ?? string.Empty;
    }
    public string Key { get; }
    public string Fingerprint { get; }
    public DateTime ActivatedAtUtc { get; }
    public int KeyIndex { get; }
    public string OfficeName { get; }
    public string ArchitectName { get; }
    public string ArchitectEmail { get; }
  }

  // The legacy local licence file (license.dat under the user's App Data).
  // Non-fatal on any failure: a missing or unreadable store reads as
  // "not activated", never a licence error.
  public static class LicenseStore
  {
    const string FileName = "license.dat";

    public static string Folder
    {
      get { return Path.Combine(UserDataRoot.AppData(), "Garvavel"); }
    }
    static string Path_ { get { return Path.Combine(Folder, FileName); } }

    public static LicenseEntry Load()
    {
      // Unreadable == "not activated". The cause is observable.
      try
      {
        var p = Path_;
        if (!File.Exists(p)) return null;
        return Deserialize(File.ReadAllText(p, Encoding.UTF8));
      }
      catch (Exception ex) { LicDiag.Err("licence_check", "legacy_store", DiagReason.legacy_store_failed, ex); return null; }
    }

    // Atomic replace (write temp + Replace) so a reader never sees a
    // half-written file. Non-fatal on any failure.
    public static void Save(LicenseEntry entry)
    {
      if (entry == null) throw new ArgumentNullException("entry");
      try
      {
        Directory.CreateDirectory(Folder);
        var p = Path_;
        var tmp = p + ".tmp";
        File.WriteAllText(tmp, Serialize(entry), Encoding.UTF8);
        // File.Replace needs an existing target, so a first save moves the temp file into place
        // instead.
        if (File.Exists(p)) File.Replace(tmp, p, null);
        else File.Move(tmp, p);
      }
      catch (Exception ex) { LicDiag.Err("licence_check", "legacy_store", DiagReason.legacy_store_failed, ex); }
    }

    public static void Clear()
    {
      // Unable to clear == the store stays.
      try { File.Delete(Path_); }
      catch (Exception ex) { LicDiag.Err("licence_check", "legacy_store", DiagReason.legacy_store_failed, ex); }
    }

    static string Serialize(LicenseEntry e)
    {
      // Plain hand-written JSON.
      return "{"
        + "\"key\":" + JsonString(e.Key) + ","
        + "\"keyIndex\":" + e.KeyIndex.ToString(CultureInfo.InvariantCulture) + ","
        + "\"fingerprint\":" + JsonString(e.Fingerprint) + ","
        + "\"activatedAtUtc\":" + JsonString(e.ActivatedAtUtc.ToString("o")) + ","
        + "\"officeName\":" + JsonString(e.OfficeName) + ","
        + "\"architectName\":" + JsonString(e.ArchitectName) + ","
        + "\"architectEmail\":" + JsonString(e.ArchitectEmail) + "}";
    }

    static LicenseEntry Deserialize(string json)
    {
      var key = ReadString(json, "\"key\"");
      var fp = ReadString(json, "\"fingerprint\"");
      var at = ReadString(json, "\"activatedAtUtc\"");
      var keyIndex = ReadInt(json, "\"keyIndex\"", -1);
      // key, fingerprint and activatedAtUtc are required; any missing makes the whole file read as
      // not activated.
      if (key == null || fp == null || at == null) return null;
      DateTime utc;
      if (!DateTime.TryParse(at, null, DateTimeStyles.RoundtripKind, out utc))
        return null;
      var office = ReadString(json, "\"officeName\"") ?? "";
      var name = ReadString(json, "\"architectName\"") ?? "";
      var email = ReadString(json, "\"architectEmail\"") ?? "";
      // keyIndex defaults to -1 when absent or unparsable.
      return new LicenseEntry(key, fp, utc.ToUniversalTime(), keyIndex,
        office, name, email);
    }

    static string JsonString(string s)
    {
      var sb = new StringBuilder(s.Length + 2);
      sb.Append('"');
      foreach (var c in s)
      {
        switch (c)
        {
          case '"': sb.Append("\\\""); break;
          case '\\': sb.Append("\\\\"); break;
          case '\n': sb.Append("\\n"); break;
          case '\r': sb.Append("\\r"); break;
          case '\t': sb.Append("\\t"); break;
          default: sb.Append(c); break;
        }
      }
      sb.Append('"');
      return sb.ToString();
    }

    static string ReadString(string json, string keyLiteral)
    {
      // The key is found by plain text search, so the same quoted text inside an earlier value
      // would match first.
      var at = json.IndexOf(keyLiteral, StringComparison.Ordinal);
      if (at < 0) return null;
      var colon = json.IndexOf(':', at);
      if (colon < 0) return null;
      var open = json.IndexOf('"', colon);
      if (open < 0) return null;
      var sb = new StringBuilder();
      int i = open + 1;
      while (i < json.Length)
      {
        var ch = json[i];
        if (ch == '\\' && i + 1 < json.Length)
        {
          var next = json[i + 1];
          if (next == '"') sb.Append('"');
          else if (next == '\\') sb.Append('\\');
          else if (next == 'n') sb.Append('\n');
          else if (next == 'r') sb.Append('\r');
          else if (next == 't') sb.Append('\t');
          else sb.Append(next);
          i += 2;
          continue;
        }
        if (ch == '"') return sb.ToString();
        sb.Append(ch);
        i++;
      }
      // An unterminated string yields null, so a truncated file reads as not activated.
      return null;
    }

    static int ReadInt(string json, string keyLiteral, int defaultValue)
    {
      var at = json.IndexOf(keyLiteral, StringComparison.Ordinal);
      if (at < 0) return defaultValue;
      var colon = json.IndexOf(':', at);
      if (colon < 0) return defaultValue;
      int i = colon + 1;
      while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
      int start = i;
      while (i < json.Length && (char.IsDigit(json[i]) || json[i] == '-')) i++;
      if (i == start) return defaultValue;
      int value;
      if (!int.TryParse(json.Substring(start, i - start), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out value))
        return defaultValue;
      return value;
    }
  }
}
