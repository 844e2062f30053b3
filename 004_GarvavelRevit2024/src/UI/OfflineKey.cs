using System;
using System.Globalization;
using System.Text;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;
using Garvavel.Core.Licensing.Server;
using Garvavel.Core.State;
using Garvavel.Core.Telemetry;

namespace Garvavel.Revit2024.UI;

/// <summary>What <see cref="OfflineKey.ActivateHere"/> found; <see cref="Exp"/> is set for an expired code.</summary>
public sealed class OfflineKeyResult
{
    public bool Ok { get; set; }

    /// <summary>"ok", or why the code was refused: malformed, truncated, sig_invalid, fp_mismatch, install_mismatch, expired, or a licence check reason.</summary>
    public string Reason { get; set; } = "";

    /// <summary>The code's expiry (unix seconds).</summary>
    public long Exp { get; set; }
}

/// <summary>
/// Activation without network, for the offline-activation window. The member copies this
/// computer's code to the portal from a machine that is online; the portal hands back an
/// activation code: the account entitlement the licence server signs, bound to this install and
/// fingerprint, with the "offline_key" nonce. The code is taken only when the licence's public
/// keys verify it and the rest of the licence check passes; it is then stored as the
/// entitlement.
/// </summary>
public static class OfflineKey
{
    /// <summary>The nonce the server puts into offline codes.</summary>
    private const string OfflineNonce = "offline_key";

    /// <summary>This computer's code for the portal: install id and machine fingerprint.</summary>
    public static string MachineCodeHere() => InstallIdProvider.Get() + "." + MachineFingerprint.Compute();

    /// <summary>Checks the pasted code against this install and, when it passes, stores it as the licence.</summary>
    public static OfflineKeyResult ActivateHere(string pasted)
    {
        string installId = InstallIdProvider.Get();
        OfflineKeyResult r = Check(pasted, LicenseServerConfig.PublicKeys(), installId,
            fp => MachineFingerprint.Match(fp) == FingerprintMatch.Canonical,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(), TrialStore.LoadLastSeen(), out SignedEntitlementV2 ent);
        GarvavelLog.Write("license.offline.activate", "result=" + r.Reason);
        if (!r.Ok) { LicDiag.Err("sign_in", "offline_key", LicDiag.FromToken(r.Reason)); return r; }
        EntitlementStore.Save(ent);
        // A fresh record replaces any refusal or soft landing the old one left behind.
        ServerLicenseSource.ClearUnsignedRefusal();
        LeaseSoftLanding.Clear();
        LicenseManager.InvalidateCache();
        return r;
    }

    /// <summary>
    /// The check itself, without storing anything. The code may be pasted as the JSON record
    /// or as its base64 (or base64url) text.
    /// </summary>
    internal static OfflineKeyResult Check(string pasted, byte[][] publicKeys, string installId,
        Func<string, bool> fingerprintMatches, long nowSec, long lastSeenSec, out SignedEntitlementV2 entitlement)
    {
        entitlement = null;
        string json = Decode(pasted, out string failure);
        if (json == null) return Refused(failure);
        // A record cut short loses its closing brace.
        if (!json.TrimEnd().EndsWith("}", StringComparison.Ordinal)) return Refused("truncated");
        SignedEntitlementV2 ent = SignedEntitlementV2.FromJson(json);
        if (ent == null || !string.Equals(ent.Nonce, OfflineNonce, StringComparison.Ordinal)) return Refused("malformed");

        LicenseCheckResult verdict = ServerLicenseSource.CheckV2(ent, publicKeys, installId, fingerprintMatches, nowSec, lastSeenSec);
        if (verdict.Activated)
        {
            entitlement = ent;
            return new OfflineKeyResult { Ok = true, Reason = "ok", Exp = ent.Exp };
        }
        switch (verdict.Reason)
        {
            // The check names both bindings fp_mismatch; the member is told which one it was.
            case "fp_mismatch": return Refused(fingerprintMatches(ent.Fingerprint) ? "install_mismatch" : "fp_mismatch");
            case "offline_expired":
            case "expired": return new OfflineKeyResult { Ok = false, Reason = "expired", Exp = ent.Exp };
            default: return Refused(verdict.Reason);
        }
    }

    private static OfflineKeyResult Refused(string reason) => new OfflineKeyResult { Ok = false, Reason = reason };

    /// <summary>The record's JSON text, or null with the reason it is not one.</summary>
    private static string Decode(string pasted, out string failure)
    {
        failure = "malformed";
        string text = (pasted ?? "").Trim();
        if (text.Length == 0) return null;
        if (text[0] == '{') return text;
        var b64 = new StringBuilder(text.Length + 3);
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c)) continue;
            char d = c == '-' ? '+' : c == '_' ? '/' : c;
            if (d == '=') continue;
            if (!(d >= 'A' && d <= 'Z' || d >= 'a' && d <= 'z' || d >= '0' && d <= '9' || d == '+' || d == '/')) return null;
            b64.Append(d);
        }
        // One character past a whole group can never be base64: the end was cut off.
        if (b64.Length % 4 == 1) { failure = "truncated"; return null; }
        while (b64.Length % 4 != 0) b64.Append('=');
        string json;
        try { json = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(b64.ToString())); }
        catch (Exception) { return null; }
        return json.TrimStart().StartsWith("{", StringComparison.Ordinal) ? json.Trim() : null;
    }
}

/// <summary>The text the offline-activation window shows for a refused code.</summary>
public static class OfflineKeyMessages
{
    public static string Body(string reason, long exp)
    {
        switch (reason)
        {
            case "ok":
            case "fp_mismatch":
            case "install_mismatch":
            case "truncated":
            case "malformed":
            case "sig_invalid":
                return L.T("license.offline." + reason);
            case "expired":
                return L.T("license.offline.expired").Replace("{date}",
                    DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
            default:
                // Any other licence check reason (revoked, no subscription, clock rollback) reads
                // as it does on the licence screens.
                return LicenseMessages.BlockedBody(reason, null);
        }
    }
}
