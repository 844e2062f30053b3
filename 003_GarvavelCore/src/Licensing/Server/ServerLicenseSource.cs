/*
 * Obtains, verifies, stores and renews signed licence entitlements from a licensing server, in two
 * record shapes: key-bound V1 records and account-based V2 records. Activation, sign-in and every
 * refresh accept a server response only after checking its Ed25519 signature, its echoed nonce,
 * its install-id and fingerprint binding and, usually, its freshness; accepted responses are then
 * persisted through EntitlementStore. CheckCached later re-checks the stored record without
 * network access, against the clock guard and the last-seen anchor. Renewal paths all funnel into
 * RefreshOnce, which serializes on RefreshLock and shares the _clockUntrusted flag with
 * RefreshOnceCore and RefreshOfflineKey for one refresh. When AccountRefreshHooks members are set,
 * they replace the transport, clock, ids, keys and nonces used throughout.
 */
namespace Garvavel.Core.Licensing.Server
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Garvavel.Core.I18n;
    using Garvavel.Core.State;
    using Garvavel.Core.Telemetry;

    public static class ServerLicenseSource
    {
        /// <summary>
        /// Holds "key_displaced" or "key_released" after an explicit 403 refusal; ExpiredReason
        /// reports it in place of "expired" until ClearUnsignedRefusal runs after a successful
        /// activation or V1 refresh.
        /// </summary>
        private static string _unsignedRefusal;
        /// <summary>
        /// Guards every read and replacement of _renewLoop, which stays null until
        /// BeginLeaseRenewal or the test setter assigns it and returns to null in EndLeaseRenewal.
        /// </summary>
        private static readonly object RenewLoopLock = new object();
        private static LeaseRenewLoop _renewLoop;

        /// <summary>
        /// Each failure is thrown as a LicenseActivationException built by ActFail, which also logs
        /// a diagnostic reason. The checks run in this order: configuration, reachability, presence
        /// of an entitlement, signature and binding, revocation, then activity. The record is saved
        /// only when every check passes.
        /// </summary>
        public static SignedEntitlement Activate(string rawKey, string office, string architectName, string architectEmail)
        {
            if (!LicenseServerConfig.IsConfigured)
                throw ActFail(ActivationFailure.Unconfigured, "licensing server not provisioned", Core.Diagnostics.DiagReason.unconfigured);

            // The key is normalized before hashing so that the hash sent now equals the one
            // checked in the binding below and in later V1 refreshes; only the hash, not the raw
            // key, is passed to the client.
            string keyHash = LicenseHashing.Sha256Hex(LicenseManager.NormalizeKey(rawKey));
            string fingerprint = MachineFingerprint.Compute();
            string installId = InstallIdProvider.Get();

            var client = new LicenseServerClient();
            // LegacyProof adds the older machine fingerprint only when it exists and differs from
            // the current one; otherwise it passes null.
            var result = client.Activate(keyHash, installId, fingerprint, office, architectName, architectEmail, LegacyProof(fingerprint));

            if (!result.Reachable)
                throw ActFail(ActivationFailure.Network, "server unreachable", Core.Diagnostics.DiagReason.network);

            var ent = result.Entitlement;
            // A missing entitlement uses the server's ErrorKind as the message, falling back to
            // "invalid_key".
            if (ent == null)
                throw ActFail(ActivationFailure.UnknownKey, result.ErrorKind ?? "invalid_key", Core.Diagnostics.DiagReason.unknown_key);

            // With requireFreshness true, the response's iat must lie no more than 90 s in the
            // past or 30 s in the future of the local clock.
            if (!VerifySignatureAndBinding(ent, result.SentNonce, keyHash, installId, fingerprint, requireFreshness: true))
                throw ActFail(ActivationFailure.BadResponse, "response failed verification", Core.Diagnostics.DiagReason.bad_response);
            // Revocation is tested before activity so that a revoked key reports Revoked rather
            // than the generic UnknownKey.
            if (ent.IsRevoked)
                throw ActFail(ActivationFailure.Revoked, "key revoked", Core.Diagnostics.DiagReason.key_revoked);
            if (!ent.IsActive)
                throw ActFail(ActivationFailure.UnknownKey, "not active", Core.Diagnostics.DiagReason.unknown_key);

            EntitlementStore.Save(ent);
            ClearUnsignedRefusal();
            GarvavelLog.Write("license.activate.ok", "keyIndex=" + ent.KeyId);
            return ent;
        }

        /// <summary>
        /// Logs the failure and returns the exception without throwing it, so callers write "throw
        /// ActFail(...)" and the compiler still sees the throw.
        /// </summary>
        private static LicenseActivationException ActFail(ActivationFailure failure, string message, Core.Diagnostics.DiagReason reason)
        {
            LicDiag.Err("activate", "activate", reason);
            return new LicenseActivationException(failure, message);
        }

        /// <summary>
        /// Works only from stored state, with no network. It returns reason strings such as
        /// "unconfigured", "unreadable", "no_store", a soft-landing reason, "sig_invalid",
        /// "key_revoked", "fp_mismatch", "clock_rollback", an expiry reason or "ok". KeyId is -1
        /// whenever no V1 key id applies.
        /// </summary>
        public static LicenseCheckResult CheckCached()
        {
            if (!LicenseServerConfig.IsConfigured)
                return new LicenseCheckResult(false, -1, "unconfigured", null, null);

            var stored = EntitlementStore.LoadAny();
            // Separates a store file that exists but cannot be loaded ("unreadable") from the case
            // where no file exists ("no_store").
            if (stored == null)
                return new LicenseCheckResult(false, -1, EntitlementStore.FileExists ? "unreadable" : "no_store", null, null);

            // A soft landing set by a lease refresh ("sign_in_needed" or "held_elsewhere")
            // overrides even a validly signed V2 record; V1 records are not affected.
            if (stored.IsV2 && LeaseSoftLanding.Reason != null)
                return new LicenseCheckResult(false, -1, LeaseSoftLanding.Reason, null, null);

            if (stored.IsV2)
            {
                long now2 = NowSec();
                long lastSeen2 = TrialStore.LoadLastSeen();
                // After a recent online verification, now is raised to at least
                // ClockGuard.FloorOf(lastSeen, iat), so a local clock set back afterwards cannot
                // make the record look newer; Math.Max keeps a later local time.
                if (ClockGuard.VerifiedRecently()) now2 = Math.Max(now2, ClockGuard.FloorOf(lastSeen2, stored.V2.Iat));
                var v2 = stored.V2;
                // With the fingerprint hook set, the stored fingerprint must equal the hook's
                // value exactly; otherwise MachineFingerprint.Match must return Canonical. A
                // Legacy match therefore fails a V2 record, while V1 below accepts it.
                var checkedV2 = CheckV2(v2, AccountRefreshHooks.PublicKeys ?? LicenseServerConfig.PublicKeys(),
                    AccountRefreshHooks.InstallId?.Invoke() ?? InstallIdProvider.Get(),
                    AccountRefreshHooks.Fingerprint != null ? (Func<string, bool>)(fp => fp == AccountRefreshHooks.Fingerprint()) : fp => MachineFingerprint.Match(fp) == FingerprintMatch.Canonical,
                    now2, lastSeen2);
                // The anchor is not advanced when a rollback was detected, so last-seen is never
                // written from a clock judged to be behind it.
                if (checkedV2.Reason != "clock_rollback")
                    TrialStore.RaiseLastSeen(now2);
                return checkedV2;
            }

            var entV1 = stored.V1;
            // The V1 signature is verified before any of its fields are trusted.
            if (!SignatureValid(entV1))
                return new LicenseCheckResult(false, -1, "sig_invalid", null, null);

            int keyId = entV1.KeyId;
            // Revoked and inactive records both report "key_revoked".
            if (entV1.IsRevoked || !entV1.IsActive)
                return new LicenseCheckResult(false, keyId, "key_revoked", null, null);

            // Match yields Canonical, Legacy or None. Legacy passes here but starts the one-time
            // fingerprint migration once all remaining checks pass.
            var matched = AccountRefreshHooks.Fingerprint != null
                ? (entV1.Fingerprint == AccountRefreshHooks.Fingerprint() ? FingerprintMatch.Canonical : FingerprintMatch.None)
                : MachineFingerprint.Match(entV1.Fingerprint);
            if (matched == FingerprintMatch.None)
                return new LicenseCheckResult(false, keyId, "fp_mismatch", null, null);
            // An install-id mismatch reports the same "fp_mismatch" as a fingerprint mismatch.
            if (!string.Equals(entV1.InstallId, AccountRefreshHooks.InstallId?.Invoke() ?? InstallIdProvider.Get(), StringComparison.Ordinal))
                return new LicenseCheckResult(false, keyId, "fp_mismatch", null, null);

            long now = NowSec();
            long lastSeen = TrialStore.LoadLastSeen();
            if (ClockGuard.VerifiedRecently()) now = Math.Max(now, ClockGuard.FloorOf(lastSeen, entV1.Iat));
            // The rollback check runs before RaiseLastSeen, so a rolled-back reading is never
            // stored as the anchor.
            if (ClockGuard.IsRolledBack(now, lastSeen, entV1.Iat, out long deltaSec))
            {
                GarvavelLog.Write("license.clock_rollback", $"delta_sec={deltaSec}");
                return new LicenseCheckResult(false, keyId, "clock_rollback", null, null);
            }
            TrialStore.RaiseLastSeen(now);

            // Exp equal to now already counts as expired. The reason may be "key_displaced" or
            // "key_released" when a 403 refusal was noted.
            if (entV1.Exp <= now)
                return new LicenseCheckResult(false, keyId, ExpiredReason(), null, null);
            // Migration starts only for a record that is otherwise valid, and at most once per
            // process because of _fpMigrationStarted.
            if (matched == FingerprintMatch.Legacy)
                BeginFingerprintMigration();
            return new LicenseCheckResult(true, keyId, "ok", null, null) { ValidUntil = entV1.Exp };
        }

        public static void NoteUnsignedRefusal(int httpStatus, string reason)
        {
            // 403 only: the explicit "key_released / displaced" refusal is the authority to break
            // the saved link. A 404, a 5xx or an implausible answer says nothing about ownership and
            // must NOT sever a key that the customer still uses.
            if (httpStatus != 403) return;
            // Only the exact tokens "displaced" and "released" are recognized. Any other 403
            // reason leaves the previously noted value as it is.
            if (string.Equals(reason, "displaced", StringComparison.Ordinal)) _unsignedRefusal = "key_displaced";
            else if (string.Equals(reason, "released", StringComparison.Ordinal)) _unsignedRefusal = "key_released";
        }

        /// <summary>
        /// Example: after a 403 with reason "displaced", an expired V1 record reports
        /// "key_displaced" instead of "expired".
        /// </summary>
        public static string ExpiredReason() => _unsignedRefusal ?? "expired";

        public static void ClearUnsignedRefusal() => _unsignedRefusal = null;

        /// <summary>
        /// Receives keys, install id, fingerprint predicate and times as arguments, so both
        /// CheckCached and tests choose them. The checks run in order: signature, no subscription,
        /// inactive or plan none, binding, clock rollback, expiry. KeyId is -1 for V2 records, and
        /// DeviceId is returned on every path after the signature check.
        /// </summary>
        public static LicenseCheckResult CheckV2(SignedEntitlementV2 ent, byte[][] publicKeys,
            string installId, Func<string, bool> fingerprintMatches, long nowSec, long lastSeenSec = 0)
        {
            byte[] sig = ent.SignatureBytes();
            if (sig == null || !Ed25519Verifier.VerifyWithAny(publicKeys, ent.CanonicalBytes(), sig))
                return new LicenseCheckResult(false, -1, "sig_invalid", null, null);

            // Inactive record with plan none means no subscription — distinct from a wrong key.
            if (string.Equals(ent.Status, "inactive", StringComparison.Ordinal) && string.Equals(ent.Plan, "none", StringComparison.Ordinal))
                return new LicenseCheckResult(false, -1, "no_subscription", null, ent.DeviceId);
            // Once inactive-with-plan-none has been handled above, any other inactive status, or
            // an active record with plan "none", reports "key_revoked".
            if (!ent.IsActive || string.Equals(ent.Plan, "none", StringComparison.Ordinal))
                return new LicenseCheckResult(false, -1, "key_revoked", null, ent.DeviceId);
            if (!string.Equals(ent.InstallId, installId, StringComparison.Ordinal) || !fingerprintMatches(ent.Fingerprint))
                return new LicenseCheckResult(false, -1, "fp_mismatch", null, ent.DeviceId);
            long deltaSec;
            // lastSeenSec defaults to 0 for callers that have no anchor.
            if (ClockGuard.IsRolledBack(nowSec, lastSeenSec, ent.Iat, out deltaSec))
            {
                GarvavelLog.Write("license.clock_rollback", $"delta_sec={deltaSec}");
                return new LicenseCheckResult(false, -1, "clock_rollback", ent.Plan, ent.DeviceId);
            }
            // The nonce "offline_key" marks an offline-code entitlement. When expired, such a code
            // returns "offline_expired" together with ValidUntil and IsOfflineCode, so callers can
            // tell it apart from a lapsed account lease.
            bool offlineLike = string.Equals(ent.Nonce, "offline_key", StringComparison.Ordinal);
            if (ent.Exp <= nowSec)
                return offlineLike
                    ? new LicenseCheckResult(false, -1, "offline_expired", null, ent.DeviceId) { ValidUntil = ent.Exp, IsOfflineCode = true }
                    : new LicenseCheckResult(false, -1, "expired", null, ent.DeviceId);
            // Success carries the plan, the expiry and the tool list from the signed record.
            return new LicenseCheckResult(true, -1, "ok", ent.Plan, ent.DeviceId) { ValidUntil = ent.Exp, IsOfflineCode = offlineLike, Tools = ent.ToolList() };
        }

        /// <summary>
        /// Validates a freshly received V2 response: parse, signature, nonce, freshness, binding,
        /// then subject. Each rejection is logged through RejectV2 and returns Accepted false with
        /// a reason. A null storedSubject skips the subject check; sign-in passes null.
        /// </summary>
        public static LiveV2 AcceptLiveV2(string json, string sentNonce, string installId, string fingerprint,
            string storedSubject, long nowSec, byte[][] publicKeys, bool clockUntrusted = false)
        {
            var ent = SignedEntitlementV2.FromJson(json);
            if (ent == null) return RejectV2("malformed", Core.Diagnostics.DiagReason.malformed);
            byte[] sig = ent.SignatureBytes();
            if (sig == null || !Ed25519Verifier.VerifyWithAny(publicKeys, ent.CanonicalBytes(), sig))
                return RejectV2("sig_invalid", Core.Diagnostics.DiagReason.sig_invalid);
            // The nonce must equal the one sent with this request, which ties the response to it.
            if (!string.Equals(ent.Nonce, sentNonce, StringComparison.Ordinal))
                return RejectV2("nonce_mismatch", Core.Diagnostics.DiagReason.nonce_mismatch);
            // Example with a trusted clock and nowSec 1000: iat 950 gives age 50, accepted; iat
            // 900 gives 100, over 90, stale; iat 1040 gives -40, under -30, stale.
            long age = nowSec - ent.Iat;
            // Fresh machine clock: enforce the 90/30 s replay window. Untrusted machine
            // clock: the server's iat is an honest timestamp (an attacker cannot forge the Ed25519
            // signature), so accept it as the fresh authority and skip the freshness gate.
            if (!clockUntrusted && (age > 90 || age < -30)) return RejectV2("stale", Core.Diagnostics.DiagReason.stale);
            // Unlike the predicate used in CheckV2, the fingerprint here must match exactly.
            if (!string.Equals(ent.InstallId, installId, StringComparison.Ordinal) || !string.Equals(ent.Fingerprint, fingerprint, StringComparison.Ordinal))
                return RejectV2("binding_mismatch", Core.Diagnostics.DiagReason.binding_mismatch);
            // Prevents a response for a different account subject from replacing the stored one.
            if (storedSubject != null && !string.Equals(ent.Subject, storedSubject, StringComparison.Ordinal))
                return RejectV2("subject_changed", Core.Diagnostics.DiagReason.subject_changed);
            return new LiveV2 { Accepted = true, Reason = "ok", Entitlement = ent };
        }

        private static LiveV2 RejectV2(string reason, Core.Diagnostics.DiagReason code)
        {
            LicDiag.Err("licence_check", "accept_v2", code);
            return new LiveV2 { Reason = reason };
        }

        /// <summary>
        /// Maps the lease outcome to an AccountRefresh. NoDevice passes through, and the two
        /// soft-landing cases set LeaseSoftLanding, which CheckCached then reports for V2 records.
        /// Ok validates the response and stores it. Any other outcome returns Kept, leaving the
        /// stored record untouched.
        /// </summary>
        public static AccountRefresh RefreshAccount(ILeaseTransport transport, string installId,
            string fingerprint, byte[][] publicKeys, long nowSec, Func<string> nonce = null, bool clockUntrusted = false)
        {
            var session = new DeviceSession(transport, nonce);
            switch (session.Refresh(installId, fingerprint))
            {
                case LeaseOutcome.NoDevice:
                    return AccountRefresh.NoDevice;
                case LeaseOutcome.SignInNeeded:
                    LicDiag.Err("lease", "refresh", Core.Diagnostics.DiagReason.sign_in_needed);
                    LeaseSoftLanding.Set("sign_in_needed");
                    return AccountRefresh.SoftLanding;
                case LeaseOutcome.HeldElsewhere:
                    LicDiag.Err("lease", "refresh", Core.Diagnostics.DiagReason.held_elsewhere);
                    LeaseSoftLanding.Set("held_elsewhere", session.ActiveDeviceName);
                    return AccountRefresh.SoftLanding;
                case LeaseOutcome.Ok:
                {
                    // Null when no V2 record is stored, in which case AcceptLiveV2 skips the
                    // subject check.
                    string storedSubject = EntitlementStore.LoadAny()?.V2?.Subject;
                    var accepted = AcceptLiveV2(session.EntitlementJson ?? "", session.LastNonce,
                        installId, fingerprint, storedSubject, nowSec, publicKeys, clockUntrusted);
                    // A rejected response keeps whatever is already stored.
                    if (!accepted.Accepted)
                    {
                        GarvavelLog.Write("license.refresh.v2.rejected", accepted.Reason);
                        LicDiag.Err("lease", "refresh", Core.Diagnostics.DiagReason.refresh_v2_rejected);
                        return AccountRefresh.Kept;
                    }
                    // An active V1 key is not replaced by an account response that is inactive or
                    // has plan "none". KeyStands then lets RefreshOnceCore fall through to the key
                    // path.
                    var legacy = EntitlementStore.LoadAny();
                    if (legacy?.V1 != null && legacy.V1.IsActive &&
                        (!accepted.Entitlement.IsActive || string.Equals(accepted.Entitlement.Plan, "none", StringComparison.Ordinal)))
                    {
                        GarvavelLog.Write("license.refresh.v2.kept_key",
                            "status=" + accepted.Entitlement.Status + " plan=" + accepted.Entitlement.Plan);
                        LicDiag.Err("lease", "refresh", Core.Diagnostics.DiagReason.kept_key);
                        return AccountRefresh.KeyStands;
                    }
                    EntitlementStore.Save(accepted.Entitlement);
                    // With an untrusted clock, the server's signed iat becomes the new last-seen
                    // anchor.
                    if (clockUntrusted)
                    {
                        // The account sync just succeeded → restore the last-seen anchor (value +
                        // attestation) to the server's time. No-op on a trusted-clock machine.
                        TrialStore.SetLastSeen(accepted.Entitlement.Iat);
                        ClockGuard.MarkVerifiedOnline();
                    }
                    // Clearing the soft landing and the manager's cache makes the next check read
                    // the record just saved.
                    LeaseSoftLanding.Clear();
                    LicenseManager.InvalidateCache();
                    GarvavelLog.Write("license.refresh.v2", "status=" + accepted.Entitlement.Status + " plan=" + accepted.Entitlement.Plan);
                    return AccountRefresh.Stored;
                }
                default:
                    return AccountRefresh.Kept;
            }
        }

        /// <summary>
        /// Exchanges a sign-in code for a V2 entitlement. The acceptance callback captures either
        /// the accepted record or whether the rejection was "stale". Outcomes are handled in order:
        /// DeviceLimit, SignInFailed, no accepted record, Busy, then save; HeldElsewhere is saved
        /// but soft-landed.
        /// </summary>
        public static SignInResult CompleteSignIn(ILeaseTransport transport, string code, string codeVerifier,
            string installId, string fingerprint, byte[][] publicKeys, long nowSec, Func<string> nonce = null,
            bool displace = false, Action<System.Collections.Generic.IReadOnlyList<LimitDevice>, string> onDeviceLimit = null)
        {
            SignedEntitlementV2 accepted = null;
            bool clockOff = false;
            // The hash of any stored V1 key is passed to SignIn, or null when none is stored.
            string storedKeyHash = EntitlementStore.LoadAny()?.V1?.KeyHash;
            var session = new DeviceSession(transport, nonce);
            var outcome = session.SignIn(code, codeVerifier, installId, fingerprint, (json, n) =>
            {
                // A null stored subject lets any account sign in, and clockUntrusted is left
                // false, so freshness is enforced.
                var live = AcceptLiveV2(json, n, installId, fingerprint, null, nowSec, publicKeys);
                if (live.Accepted) { accepted = live.Entitlement; }
                else { clockOff = live.Reason == "stale"; GarvavelLog.Write("license.signin.rejected", live.Reason); }   // exact comparison, not a prefix.
                return live.Accepted;
            }, storedKeyHash, displace);
            if (outcome == LeaseOutcome.DeviceLimit)
            {
                LicDiag.Err("sign_in", "complete", Core.Diagnostics.DiagReason.device_limit);
                // The callback receives the listed devices and the id of the device that would be
                // displaced.
                onDeviceLimit?.Invoke(session.LimitDevices, session.DisplaceDeviceId);
                return SignInResult.DeviceLimit;
            }
            if (outcome == LeaseOutcome.SignInFailed)
            {
                LicDiag.Err("sign_in", "complete", clockOff ? Core.Diagnostics.DiagReason.clock_skew : Core.Diagnostics.DiagReason.sig_invalid);
                return clockOff ? SignInResult.ClockSkew : SignInResult.Failed;
            }
            // A non-failure outcome without an accepted entitlement is reported as Offline.
            if (accepted == null)
            {
                LicDiag.Err("sign_in", "complete", Core.Diagnostics.DiagReason.offline);
                return SignInResult.Offline;
            }
            if (outcome == LeaseOutcome.Busy)
            {
                LicDiag.Err("sign_in", "complete", Core.Diagnostics.DiagReason.offline);
                return SignInResult.Offline;
            }
            // The record is saved before the HeldElsewhere branch, so it is on disk while
            // CheckCached reports "held_elsewhere" through the soft landing.
            EntitlementStore.Save(accepted);
            LicenseManager.InvalidateCache();
            GarvavelLog.Write("license.signin", $"plan={accepted.Plan} lease={outcome}");
            if (outcome == LeaseOutcome.HeldElsewhere)
            {
                LicDiag.Err("sign_in", "complete", Core.Diagnostics.DiagReason.held_elsewhere);
                LeaseSoftLanding.Set("held_elsewhere", session.ActiveDeviceName);
                return SignInResult.HeldElsewhere;
            }
            LeaseSoftLanding.Clear();
            lock (RenewLoopLock) _renewLoop?.Resume();  // signing in overrides a soft-landed loop; no-op when the loop is inactive.
            return SignInResult.Stored;
        }

        /// <summary>
        /// Returns a function that runs the code exchange on the thread pool. The first attempt
        /// does not displace. On DeviceLimit, if confirmDisplace is given and the blocking device
        /// is found in the list, it is asked with a display name and a yes retries with displace
        /// set. onResult runs before any failure is thrown.
        /// </summary>
        public static Func<string, Task> SignInExchange(string codeVerifier, Action<SignInResult> onResult = null,
            Func<string, bool> confirmDisplace = null)
        {
            return code => Task.Run(() =>
            {
                System.Collections.Generic.IReadOnlyList<LimitDevice> limit = null;
                string target = null;
                // Rebuilds every dependency from the hooks or the defaults on each call; the
                // device-limit callback captures the list and the target id for the retry
                // decision.
                SignInResult DoComplete(bool displace) => CompleteSignIn(
                    AccountRefreshHooks.Transport?.Invoke() ?? new HttpLeaseTransport(), code, codeVerifier,
                    AccountRefreshHooks.InstallId?.Invoke() ?? InstallIdProvider.Get(),
                    AccountRefreshHooks.Fingerprint?.Invoke() ?? MachineFingerprint.Compute(),
                    AccountRefreshHooks.PublicKeys ?? LicenseServerConfig.PublicKeys(),
                    AccountRefreshHooks.Now?.Invoke() ?? NowSec(), AccountRefreshHooks.Nonce,
                    displace, (devices, t) => { limit = devices; target = t; });

                var result = DoComplete(false);
                // blocking stays null when no limit information arrived or the target id is not in
                // the list, and then no retry is offered.
                var blocking = target == null || limit == null ? null
                    : System.Linq.Enumerable.FirstOrDefault(limit, d => d.DeviceId == target);
                if (result == SignInResult.DeviceLimit && confirmDisplace != null && blocking != null)
                {
                    // A blank device name is replaced by localized text before being shown.
                    string name = string.IsNullOrWhiteSpace(blocking.Name) ? L.T("license.device.unnamed") : blocking.Name;
                    if (confirmDisplace(name)) result = DoComplete(true);
                }

                onResult?.Invoke(result);
                // Stored and HeldElsewhere complete the task normally; these four results fault
                // it.
                if (result == SignInResult.Failed || result == SignInResult.Offline || result == SignInResult.ClockSkew || result == SignInResult.DeviceLimit)
                {
                    LicDiag.Err("sign_in", "exchange", Core.Diagnostics.DiagReason.sign_in_not_completed);
                    throw new SignInNotCompletedException(result);  // the canceled sign-in page's message, not a generic network failure.
                }
            });
        }

        /// <summary>
        /// On Ok, clears the soft landing, refreshes the account with a trusted clock and resumes
        /// the renew loop. It returns Moved only if that refresh left no soft landing in place.
        /// </summary>
        public static MoveResult MoveLeaseHere(ILeaseTransport transport, string installId, string fingerprint,
            byte[][] publicKeys, long nowSec, Func<string> nonce = null)
        {
            var outcome = new DeviceSession(transport, nonce).MoveHere();
            switch (outcome)
            {
                case LeaseOutcome.NoDevice:
                    LicDiag.Err("lease", "move", Core.Diagnostics.DiagReason.no_device);
                    return MoveResult.NoDevice;
                case LeaseOutcome.SignInNeeded:
                    LicDiag.Err("lease", "move", Core.Diagnostics.DiagReason.sign_in_needed);
                    LeaseSoftLanding.Set("sign_in_needed");
                    return MoveResult.SignInNeeded;
                case LeaseOutcome.Ok:
                    LeaseSoftLanding.Clear();
                    RefreshAccount(transport, installId, fingerprint, publicKeys, nowSec, nonce);
                    lock (RenewLoopLock) _renewLoop?.Resume();
                    // The refresh may set a soft landing again, for example "held_elsewhere", and
                    // that turns the move into Failed.
                    if (LeaseSoftLanding.Reason != null) LicDiag.Err("lease", "move", Core.Diagnostics.DiagReason.move_failed); return LeaseSoftLanding.Reason != null ? MoveResult.Failed : MoveResult.Moved;   // moving this laptop here failed even after the refresh.
                case LeaseOutcome.Offline:
                    LicDiag.Err("lease", "move", Core.Diagnostics.DiagReason.offline);
                    return MoveResult.Offline;
                default:
                    LicDiag.Err("lease", "move", Core.Diagnostics.DiagReason.move_failed);
                    return MoveResult.Failed;
            }
        }

        /// <summary>
        /// Starts at most one renew loop: later calls return while a loop exists. Transport and
        /// clock are passed as factories, so each renewal reads the hooks current at that moment.
        /// Start-up exceptions are logged, not thrown.
        /// </summary>
        public static void BeginLeaseRenewal()
        {
            try
            {
                lock (RenewLoopLock)
                {
                    if (_renewLoop != null) return;
                    _renewLoop = new LeaseRenewLoop(
                        () => AccountRefreshHooks.Transport?.Invoke() ?? new HttpLeaseTransport(),
                        () => AccountRefreshHooks.Now?.Invoke() ?? NowSec(),
                        AccountRefreshHooks.Nonce, 5000);
                    _renewLoop.Start();
                }
            }
            catch (Exception ex) { LicDiag.Err("lease", "start", Core.Diagnostics.DiagReason.lease_start_failed, ex); }
        }

        /// <summary>
        /// Disposes the previous loop before installing the given one.
        /// </summary>
        public static void SetRenewLoopForTests(LeaseRenewLoop loop)
        {
            lock (RenewLoopLock) { _renewLoop?.Dispose(); _renewLoop = loop; }
        }

        public static bool RefreshOnceForTests() => RefreshOnce();

        public static void EndLeaseRenewalForTests() => EndLeaseRenewal();

        /// <summary>
        /// Disposing and clearing the loop lets a later BeginLeaseRenewal start a new one.
        /// </summary>
        public static void EndLeaseRenewal()
        {
            lock (RenewLoopLock) { _renewLoop?.Dispose(); _renewLoop = null; }
        }

        /// <summary>
        /// 0 until the first migration; Interlocked.Exchange lets exactly one caller start it per
        /// process, even if that migration fails.
        /// </summary>
        private static int _fpMigrationStarted;

        private static void BeginFingerprintMigration()
        {
            if (Interlocked.Exchange(ref _fpMigrationStarted, 1) == 1) return;
            try
            {
                // A background thread keeps CheckCached from waiting on the network and does not
                // keep the process alive.
                new Thread(() =>
                {
                    try
                    {
                        string fromLegacy = MachineFingerprint.ShortLabel(MachineFingerprint.ComputeLegacy());
                        string toCanonical = MachineFingerprint.ShortLabel(MachineFingerprint.Compute());
                        GarvavelLog.Write("license.fp.migrate.start", "legacy=" + fromLegacy + " → canonical=" + toCanonical);
                        // RefreshOnce is serialized with all other refreshes; rebound records
                        // whether the saved record now matches the canonical fingerprint.
                        bool refreshed = RefreshOnce();
                        var healed = EntitlementStore.LoadAny();
                        bool rebound = healed != null && MachineFingerprint.Match(healed.Fingerprint) == FingerprintMatch.Canonical;
                        GarvavelLog.Write("license.fp.migrate.done", $"refreshed={refreshed} rebound={rebound}");
                    }
                    catch (Exception ex) { LicDiag.Err("lease", "fp_migrate", Core.Diagnostics.DiagReason.fp_migration_failed, ex); }
                }) { IsBackground = true, Name = "Garvavel.License.FpMigrate" }.Start();
            }
            catch (Exception ex) { LicDiag.Err("lease", "fp_migrate", Core.Diagnostics.DiagReason.fp_migration_failed, ex); }
        }

        /// <summary>
        /// The refresh result is discarded. Exceptions inside the refresh are caught by
        /// RefreshOnceCore; this catch covers thread creation.
        /// </summary>
        public static void BeginBackgroundRefresh()
        {
            try
            {
                new Thread(() => RefreshOnce())
                { IsBackground = true, Name = "Garvavel.License.Refresh" }.Start();
            }
            catch (Exception ex) { LicDiag.Err("lease", "refresh", Core.Diagnostics.DiagReason.refresh_failed, ex); }
        }

        /// <summary>
        /// Only expiry, refusal and rollback reasons lead to an online attempt; "fp_mismatch", for
        /// example, is returned as is. After a refresh, failed or not, the cached check is run
        /// again, because a failed V1 refresh can still note a refusal that changes the reason.
        /// </summary>
        public static LicenseCheckResult CheckWithRenewal()
        {
            LicenseCheckResult result = CheckCached();
            if (result.Reason != "expired" && result.Reason != "offline_expired" &&
                result.Reason != "key_displaced" && result.Reason != "key_released" &&
                result.Reason != "clock_rollback")
                return result;
            // While throttled, the cached result is returned without any network call.
            if (!TryBeginRenewAttempt()) return result;

            // A rollback forces a full refresh on an untrusted clock, which skips the freshness
            // window and re-anchors last-seen to the server's iat.
            bool clockRollback = result.Reason == "clock_rollback";
            GarvavelLog.Write("license.renew.start", clockRollback
                ? "the clock is behind the newest time seen — revalidating online"
                : "cached entitlement TTL spent — revalidating online");
            // A rolled-back clock means the cache is spent no matter how recent it says it is —
            // only the newest time seen counts, so a fresh-by-cache renewal is not allowed here.
            if (!RefreshOnce(skipIfAlreadyFresh: !clockRollback, clockUntrusted: clockRollback))
                return CheckCached();
            result = CheckCached();
            GarvavelLog.Write("license.renew.done", $"activated={result.Activated} reason={result.Reason}");
            return result;
        }

        /// <summary>
        /// The timestamp is taken even if the refresh later fails. Example: attempts at minute 0, 3
        /// and 5 return true, false and true, because at 5 minutes the gap is no longer under
        /// RenewThrottle.
        /// </summary>
        private static bool TryBeginRenewAttempt()
        {
            lock (RenewGate)
            {
                DateTime now = DateTime.UtcNow;
                if (now - _lastRenewAttemptUtc < RenewThrottle) return false;
                _lastRenewAttemptUtc = now;
                return true;
            }
        }

        /// <summary>
        /// DateTime.MinValue makes the next attempt pass the throttle.
        /// </summary>
        public static void ResetRenewThrottle()
        {
            lock (RenewGate) { _lastRenewAttemptUtc = DateTime.MinValue; }
        }

        private static readonly TimeSpan RenewThrottle = TimeSpan.FromMinutes(5);
        private static DateTime _lastRenewAttemptUtc = DateTime.MinValue;
        private static readonly object RenewGate = new object();

        private static readonly object RefreshLock = new object();
        /// <summary>
        /// Set for the length of one RefreshOnceCore call and reset in finally; RefreshAccount and
        /// RefreshOfflineKey read it through that call.
        /// </summary>
        private static bool _clockUntrusted;   // serialized under RefreshLock.

        /// <summary>
        /// With skipIfAlreadyFresh, it returns true without network access when the stored record
        /// is active and its Exp is later than NowSec; that time is the raw clock, not the floored
        /// one.
        /// </summary>
        private static bool RefreshOnce(bool skipIfAlreadyFresh = false, bool clockUntrusted = false)
        {
            lock (RefreshLock)
            {
                if (skipIfAlreadyFresh)
                {
                    var fresh = EntitlementStore.LoadAny();
                    if (fresh != null && fresh.IsActive && fresh.Exp > NowSec()) return true;
                }
                _clockUntrusted = clockUntrusted;
                try { return RefreshOnceCore(); } finally { _clockUntrusted = false; }
            }
        }

        /// <summary>
        /// Tries the account lease first. Only NoDevice or KeyStands fall through to the stored
        /// record: a V2 offline code is revalidated, any other V2 record returns false, and a V1
        /// key is validated again by its hash. Any exception is logged and returns false.
        /// </summary>
        private static bool RefreshOnceCore()
        {
            try
            {
                if (!LicenseServerConfig.IsConfigured)
                { LicDiag.Err("lease", "refresh", Core.Diagnostics.DiagReason.unconfigured); return false; }

                // Migration runs first, so a legacy licence becomes a stored entitlement before
                // the lookup below.
                TryMigrateLegacy();

                ILeaseTransport transport = AccountRefreshHooks.Transport?.Invoke() ?? new HttpLeaseTransport();
                string installId = AccountRefreshHooks.InstallId?.Invoke() ?? InstallIdProvider.Get();
                string fingerprint = AccountRefreshHooks.Fingerprint?.Invoke() ?? MachineFingerprint.Compute();
                var accountResult = RefreshAccount(transport, installId, fingerprint,
                    AccountRefreshHooks.PublicKeys ?? LicenseServerConfig.PublicKeys(),
                    (AccountRefreshHooks.Now?.Invoke() ?? NowSec()), AccountRefreshHooks.Nonce, _clockUntrusted);
                // Stored returns true; Kept and SoftLanding return false.
                if (accountResult != AccountRefresh.NoDevice && accountResult != AccountRefresh.KeyStands) return accountResult == AccountRefresh.Stored;

                var licenseStored = EntitlementStore.LoadAny();
                if (licenseStored == null) return false;
                if (licenseStored.IsV2)
                {
                    // A V2 record that is not an offline code depends on the account lease alone,
                    // so nothing remains to refresh here.
                    if (!string.Equals(licenseStored.V2.Nonce, "offline_key", StringComparison.Ordinal))
                    {
                        LicDiag.Err("lease", "refresh", Core.Diagnostics.DiagReason.not_offline_key);
                        return false;
                    }
                    var oc = licenseStored.V2;
                    return RefreshOfflineKey(oc,
                        AccountRefreshHooks.InstallId?.Invoke() ?? InstallIdProvider.Get(),
                        AccountRefreshHooks.Fingerprint?.Invoke() ?? MachineFingerprint.Compute());
                }
                var ent = licenseStored.V1;

                string installIdV1 = AccountRefreshHooks.InstallId?.Invoke() ?? InstallIdProvider.Get();
                string fingerprintV1 = AccountRefreshHooks.Fingerprint?.Invoke() ?? MachineFingerprint.Compute();
                var client = AccountRefreshHooks.KeyClient?.Invoke() ?? new LicenseServerClient();
                var result = client.Validate(ent.KeyHash, installIdV1, fingerprintV1, LegacyProof(fingerprintV1));
                if (!result.Reachable)
                { LicDiag.Err("lease", "refresh", Core.Diagnostics.DiagReason.offline); return false; }

                var fresh = result.Entitlement;
                if (fresh == null)
                {
                    // An explicit refusal that proves the key belongs to another seat
                    // (or was released) ends that ownership on this machine — see NoteUnsignedRefusal.
                    NoteUnsignedRefusal(result.HttpStatus, result.Reason);
                    // The refusal token is turned into a diagnostic reason only when one was
                    // noted.
                    if (_unsignedRefusal != null) LicDiag.Err("lease", "refresh", LicDiag.FromToken(_unsignedRefusal));
                    return false;
                }
                // On an untrusted clock the freshness window is skipped, but the signature, nonce
                // and binding are still enforced.
                if (!VerifySignatureAndBinding(fresh, result.SentNonce, ent.KeyHash, installIdV1, fingerprintV1, requireFreshness: !_clockUntrusted))
                    return false;

                EntitlementStore.Save(fresh);
                // Re-anchors last-seen to the server's iat, as RefreshAccount does.
                if (_clockUntrusted)
                {
                    TrialStore.SetLastSeen(fresh.Iat);
                    ClockGuard.MarkVerifiedOnline();
                }
                ClearUnsignedRefusal();
                LicenseManager.InvalidateCache();
                GarvavelLog.Write("license.refresh", $"status={fresh.Status} keyIndex={fresh.KeyId}");
                return true;
            }
            catch (Exception ex) { LicDiag.Err("lease", "refresh", Core.Diagnostics.DiagReason.refresh_failed, ex); }
            return false;
        }

        /// <summary>
        /// Revalidates an offline code by its device id and requires the stored subject. If the
        /// server still reports it active, nothing is saved and the stored code stays. If not, the
        /// new record is saved so the next check reports it. Both accepted cases return true; an
        /// unreachable server or a rejected response returns false.
        /// </summary>
        private static bool RefreshOfflineKey(SignedEntitlementV2 code, string installId, string fingerprint)
        {
            var client = AccountRefreshHooks.KeyClient?.Invoke() ?? new LicenseServerClient();
            var live = client.ValidateOffline(code.DeviceId, installId, fingerprint);
            if (!live.Reachable)
            { LicDiag.Err("lease", "offline_key", Core.Diagnostics.DiagReason.offline); return false; }

            var accepted = AcceptLiveV2(live.Body, live.SentNonce, installId, fingerprint, code.Subject,
                (AccountRefreshHooks.Now?.Invoke() ?? NowSec()), AccountRefreshHooks.PublicKeys ?? LicenseServerConfig.PublicKeys(), _clockUntrusted);
            if (!accepted.Accepted)
            {
                GarvavelLog.Write("license.offline.validate.rejected", accepted.Reason);
                LicDiag.Err("lease", "offline_key", Core.Diagnostics.DiagReason.offline_rejected);
                return false;
            }
            if (_clockUntrusted)
            {
                TrialStore.SetLastSeen(accepted.Entitlement.Iat);
                ClockGuard.MarkVerifiedOnline();
            }

            if (accepted.Entitlement.IsActive)
            {
                LicenseManager.InvalidateCache();
                return true;
            }
            EntitlementStore.Save(accepted.Entitlement);
            LicenseManager.InvalidateCache();
            GarvavelLog.Write("license.offline.revoked", "status=" + accepted.Entitlement.Status);
            LicDiag.Err("lease", "offline_key", Core.Diagnostics.DiagReason.key_revoked);
            return true;
        }

        /// <summary>
        /// Runs only when no entitlement is stored and a legacy licence with a non-empty key
        /// exists. Activate throws on failure before LicenseStore.Clear, so the legacy file is
        /// cleared only after a successful activation. Activation failures are not logged again
        /// here, because ActFail already logged them.
        /// </summary>
        public static void TryMigrateLegacy()
        {
            try
            {
                if (EntitlementStore.LoadAny() != null) return;

                var legacy = LicenseStore.Load();
                if (legacy == null || string.IsNullOrEmpty(legacy.Key)) return;

                Activate(legacy.Key, legacy.OfficeName, legacy.ArchitectName, legacy.ArchitectEmail);
                LicenseStore.Clear();
                GarvavelLog.Write("license.migrate", "legacy license.dat → entitlement.dat");
            }
            catch (Exception ex) { if (!(ex is LicenseActivationException)) LicDiag.Err("licence_check", "migrate_legacy", Core.Diagnostics.DiagReason.legacy_migration_failed, ex); }
        }

        /// <summary>
        /// Returns null when there is no legacy value or when it equals the current fingerprint; a
        /// proof is sent only when the two differ.
        /// </summary>
        private static string LegacyProof(string fingerprint)
        {
            // With the fingerprint hook set, the legacy hook supplies the proof; otherwise the
            // machine's legacy fingerprint is sent until the legacy cutoff date.
            string legacy = AccountRefreshHooks.Fingerprint != null
                ? AccountRefreshHooks.LegacyFingerprint?.Invoke()
                : DateTime.UtcNow < MachineFingerprint.LegacyAcceptedUntilUtc ? MachineFingerprint.ComputeLegacy() : null;
            return !string.IsNullOrEmpty(legacy) && !string.Equals(legacy, fingerprint, StringComparison.Ordinal) ? legacy : null;
        }

        /// <summary>
        /// A missing signature fails at once; otherwise any of the configured public keys may
        /// verify it.
        /// </summary>
        private static bool SignatureValid(SignedEntitlement ent)
        {
            byte[] sig = ent.SignatureBytes();
            if (sig == null) return false;
            var keys = AccountRefreshHooks.PublicKeys ?? LicenseServerConfig.PublicKeys();
            return Ed25519Verifier.VerifyWithAny(keys, ent.CanonicalBytes(), sig);
        }

        /// <summary>
        /// The V1 counterpart of AcceptLiveV2. It checks the signature, nonce, key hash, install id
        /// and fingerprint in turn, each failure logged with its own reason. The freshness window
        /// is 90 s past and 30 s future of the raw NowSec, and the check runs only when
        /// requireFreshness is set.
        /// </summary>
        private static bool VerifySignatureAndBinding(SignedEntitlement ent, string sentNonce, string expectHash,
            string expectInstall, string expectFingerprint, bool requireFreshness)
        {
            if (!SignatureValid(ent))
                return VerifyFail(Core.Diagnostics.DiagReason.sig_invalid);
            if (!string.Equals(ent.Nonce, sentNonce, StringComparison.Ordinal))
                return VerifyFail(Core.Diagnostics.DiagReason.nonce_mismatch);
            if (!string.Equals(ent.KeyHash, expectHash, StringComparison.Ordinal))
                return VerifyFail(Core.Diagnostics.DiagReason.binding_mismatch);
            if (!string.Equals(ent.InstallId, expectInstall, StringComparison.Ordinal))
                return VerifyFail(Core.Diagnostics.DiagReason.binding_mismatch);
            if (!string.Equals(ent.Fingerprint, expectFingerprint, StringComparison.Ordinal))
                return VerifyFail(Core.Diagnostics.DiagReason.binding_mismatch);
            if (requireFreshness)
            {
                long age = NowSec() - ent.Iat;
                if (age > 90) return VerifyFail(Core.Diagnostics.DiagReason.stale);
                if (age < -30) return VerifyFail(Core.Diagnostics.DiagReason.stale);
            }
            return true;
        }

        private static bool VerifyFail(Core.Diagnostics.DiagReason reason)
        { LicDiag.Err("licence_check", "verify", reason); return false; }

        /// <summary>
        /// Exposes the same clock the checks use, including the hook override.
        /// </summary>
        public static long NowForCache() => NowSec();   // What the check stamps as "now".

        /// <summary>
        /// Unix seconds from the Now hook if set, otherwise from UTC; the cast drops fractional
        /// seconds.
        /// </summary>
        private static long NowSec()
        {
            if (AccountRefreshHooks.Now != null) return AccountRefreshHooks.Now();
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}
