/*
 * Runs the device and lease protocol against the license server through ILeaseTransport. SignIn
 * exchanges an auth code for a device token, and AcquireAndStore then obtains a lease and writes
 * it to DeviceStore. Renew keeps that lease alive, Refresh fetches a new entitlement, and MoveHere
 * takes the lease by force. DeviceStore is the shared state, and every operation reloads it
 * instead of caching it. Each call returns a LeaseOutcome, and the public properties keep extra
 * detail from the latest responses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.State;

namespace Garvavel.Core.Licensing.Server
{
    public sealed class DeviceSession
    {
        private readonly ILeaseTransport _transport;
        /// <summary>
        /// Produces the nonce for exchange and refresh requests; defaults to MiniJson.NewNonce and
        /// can be replaced through the constructor.
        /// </summary>
        private readonly Func<string> _nonce;

        /// <summary>
        /// Nonce of the most recent exchange or refresh; SignIn passes it to verifyEntitlement so
        /// the returned entitlement can be checked against this request.
        /// </summary>
        public string LastNonce { get; private set; } = "";

        /// <summary>
        /// Replaced only by a 409 device_limit exchange; other calls leave the previous list in
        /// place.
        /// </summary>
        public IReadOnlyList<LimitDevice> LimitDevices { get; private set; } = new LimitDevice[0];

        /// <summary>
        /// Set by a 409 held-elsewhere answer from acquire or refresh; null when the body lacks
        /// active_device_name.
        /// </summary>
        public string ActiveDeviceName { get; private set; }

        /// <summary>
        /// Device id the server suggests from a device_limit answer; may be null.
        /// </summary>
        public string DisplaceDeviceId { get; private set; }

        /// <summary>
        /// Set from the 200 exchange before verification, so it holds the entitlement object even
        /// when verification then fails.
        /// </summary>
        public string ExchangeEntitlementJson { get; private set; }
        /// <summary>
        /// Whole response body of a verified exchange or a successful refresh.
        /// </summary>
        public string EntitlementJson { get; private set; }

        public DeviceSession(ILeaseTransport transport, Func<string> nonce = null)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _nonce = nonce ?? MiniJson.NewNonce;
        }

        /// <summary>
        /// Error text of a renew 410 whose error is neither lease_moved nor seat_released.
        /// </summary>
        public string RevokeReason { get; private set; }

        /// <summary>
        /// Sent as device_name; any failure reading the machine name yields an empty string.
        /// </summary>
        private static string SafeMachineName() { try { return Environment.MachineName ?? ""; } catch { return ""; } }

        /// <summary>
        /// DeviceStore.Renew calls the callback with the state it holds; a non-null return from the
        /// callback is the new state to store, and null stores nothing.
        /// </summary>
        public LeaseOutcome Renew()
        {
            // At most two passes: the only continue is the single resend after a 401, and every
            // other path returns.
            for (int resend = 0; ; resend++)
        {
            DeviceState current = DeviceStore.Load();
            if (current == null) return LeaseOutcome.NoDevice;

            // An empty lease id, as stored after a lease_held acquire, cannot be renewed, so a
            // plain acquire with the stored token is tried instead.
            if (current.LeaseId.Length == 0) return AcquireAndStore(current.DeviceToken, force: false);

            bool called = false;
            var sentToken = current.DeviceToken;
            LeaseOutcome? outcome = null;

            // The callback may receive a newer state than current, so sentToken records the token
            // actually sent. That token is what TokenChangedSince and the reacquire use. If the
            // callback is never run, called stays false and the result is Busy.
            if (DeviceStore.Renew(current, cur =>
            {
                called = true;
                sentToken = cur.DeviceToken;
                string body = "{\"device_token\":" + MiniJson.Q(cur.DeviceToken)
                            + ",\"lease_id\":" + MiniJson.Q(cur.LeaseId)
                            + ",\"seq\":" + cur.Seq.ToString(CultureInfo.InvariantCulture) + "}";

                TransportResult r = _transport.Post(
                    "/lease/renew", body);

                if (!r.Reachable) { outcome = LeaseOutcome.Offline; return null; }
                switch (r.Status)
                {
                    case 200:
                        {
                            string lease = MiniJson.String(r.Body, "lease_id");
                            long? seq = MiniJson.Long(r.Body, "seq");
                            // A 200 missing lease_id or seq is treated as Offline and nothing is
                            // stored, rather than saving a partial state.
                            if (string.IsNullOrEmpty(lease) || seq == null) { LicDiag.Err("lease", "renew", Garvavel.Core.Diagnostics.DiagReason.offline); outcome = LeaseOutcome.Offline; return null; }
                            // The device token is kept; only the lease id and seq come from the
                            // reply.
                            return new DeviceState { DeviceToken = cur.DeviceToken, LeaseId = lease, Seq = seq.Value };
                        }
                    case 401:
                        LicDiag.Err("lease", "renew", Garvavel.Core.Diagnostics.DiagReason.sign_in_needed);
                        outcome = LeaseOutcome.SignInNeeded; return null;
                    case 410:
                        {
                            string err = MiniJson.String(r.Body, "error");
                            // A 410 maps lease_moved to LeaseMoved and seat_released to
                            // SeatReleased. Any other non-empty error becomes Revoked, with its
                            // text kept in RevokeReason. A 410 with no error is LeaseLost.
                            outcome = err == "lease_moved" ? LeaseOutcome.LeaseMoved
                                    : err == "seat_released" ? LeaseOutcome.SeatReleased
                                    : !string.IsNullOrEmpty(err) ? LeaseOutcome.Revoked
                                    : LeaseOutcome.LeaseLost;
                            if (outcome == LeaseOutcome.Revoked) RevokeReason = err;
                            LicDiag.Err("lease", "renew",
                                outcome == LeaseOutcome.LeaseMoved ? DiagReason.lease_moved
                                : outcome == LeaseOutcome.SeatReleased ? DiagReason.seat_released
                                : outcome == LeaseOutcome.Revoked ? DiagReason.revoked
                                : DiagReason.lease_renew_failed);
                            return null;
                        }
                    // Every other status, such as 500, is reported as Offline.
                    default:
                        LicDiag.Err("lease", "renew", Garvavel.Core.Diagnostics.DiagReason.offline);
                        outcome = LeaseOutcome.Offline;
                        return null;
                }
            }) != null)
            {
                return LeaseOutcome.Ok;
            }

            if (!called)
            {
                LicDiag.Err("lease", "renew", Garvavel.Core.Diagnostics.DiagReason.busy);
                return LeaseOutcome.Busy;
            }

            // A 401 on the first pass, when the stored token is no longer the one sent, means the
            // token was replaced during the request. The loop retries once with the new token
            // instead of reporting SignInNeeded.
            if (outcome == LeaseOutcome.SignInNeeded && resend == 0 && TokenChangedSince(sentToken))
            {
                continue;
            }
            if (outcome == LeaseOutcome.LeaseMoved)
            {
                // The old lease id is passed as stale so AcquireAndStore will not accept it as
                // still valid and reuse it.
                var acq = AcquireAndStore(sentToken, force: false, staleLeaseId: current.LeaseId);
                if (acq == LeaseOutcome.Ok)
                {
                    GarvavelLog.Write("lease.reacquired", "after 410 lease_moved (expired lease)");
                    return LeaseOutcome.Ok;
                }
                // An Offline reacquire falls back to the original LeaseMoved; any other non-Ok
                // result is returned in its place.
                if (acq != LeaseOutcome.Offline) return acq;
                return outcome.Value;
            }
            return outcome ?? LeaseOutcome.Offline;
            }
        }

        /// <summary>
        /// Exchanges the code and verifier at /auth/exchange, optionally verifies the returned
        /// entitlement, then acquires a lease for the new device token.
        /// </summary>
        public LeaseOutcome SignIn(string code, string codeVerifier, string installId,
                                   string fingerprint, Func<string, string, bool> verifyEntitlement = null,
                                   string legacyKeyHash = null, bool displace = false)
        {
        // LastNonce is assigned inside the body expression, so it always equals the nonce sent in
        // this request.
        string exchangeBody = "{\"code\":" + MiniJson.Q(code)
                    + ",\"code_verifier\":" + MiniJson.Q(codeVerifier)
                    + ",\"install_id\":" + MiniJson.Q(installId)
                    + ",\"fingerprint\":" + MiniJson.Q(fingerprint)
                    + ",\"nonce\":" + MiniJson.Q(LastNonce = _nonce())
                    + ",\"device_name\":" + MiniJson.Q(SafeMachineName())
            + (string.IsNullOrEmpty(legacyKeyHash) ? "" : ",\"legacy_key_hash\":" + MiniJson.Q(legacyKeyHash))
            + (displace ? ",\"displace\":true" : "")
            + "}";

            TransportResult r = _transport.Post("/auth/exchange", exchangeBody);

            if (!r.Reachable) return LeaseOutcome.Offline;
            // 400 is the only status reported as SignInFailed here; other non-200 statuses, apart
            // from device_limit, report Offline.
            if (r.Status == 400) { LicDiag.Err("sign_in", "exchange", Garvavel.Core.Diagnostics.DiagReason.sign_in_failed); return LeaseOutcome.SignInFailed; }
            if (r.Status == 409 && MiniJson.String(r.Body, "error") == "device_limit")
            {
                LicDiag.Err("sign_in", "exchange", Garvavel.Core.Diagnostics.DiagReason.device_limit);
                var list = new List<LimitDevice>();
                // Each flat {...} object containing "device_id" becomes one entry; objects with
                // nested braces do not match. For example, a body with
                // "devices":[{"device_id":"a","name":"PC","last_seen":5}] yields one device,
                // because the outer object contains braces and is skipped. Missing fields default
                // to "" and 0.
                foreach (Match m in Regex.Matches(r.Body ?? "", "\\{[^{}]*\"device_id\"[^{}]*\\}"))
                    list.Add(new LimitDevice { DeviceId = MiniJson.String(m.Value, "device_id") ?? "",
                                               Name = MiniJson.String(m.Value, "name") ?? "",
                                               LastSeen = MiniJson.Long(m.Value, "last_seen") ?? 0 });
                LimitDevices = list;
                DisplaceDeviceId = MiniJson.String(r.Body, "displace_device_id");
                return LeaseOutcome.DeviceLimit;
            }
            if (r.Status != 200) { LicDiag.Err("sign_in", "exchange", Garvavel.Core.Diagnostics.DiagReason.offline); return LeaseOutcome.Offline; }
            var token = MiniJson.String(r.Body, "device_token");
            // A 200 without a device_token is reported as Offline, not as a failed sign-in.
            if (string.IsNullOrEmpty(token)) { LicDiag.Err("sign_in", "exchange", DiagReason.offline); return LeaseOutcome.Offline; }
            var ex = MiniJson.Object(r.Body, "entitlement");
            ExchangeEntitlementJson = ex;
            // With a verifier, a missing entitlement object or a failed check rejects sign-in
            // before any token is stored or lease acquired; without a verifier the entitlement is
            // not checked.
            if (verifyEntitlement != null && (ex == null || !verifyEntitlement(ex, LastNonce)))
            { LicDiag.Err("sign_in", "exchange", DiagReason.sign_in_failed); return LeaseOutcome.SignInFailed; }
            EntitlementJson = r.Body;
            // With no stale lease id, a stored lease for this same token is reused without a
            // request.
            return AcquireAndStore(token, staleLeaseId: null);
        }

        /// <summary>
        /// Runs inside DeviceStore.RunLocked, so the load, request and write form one locked step;
        /// if the lock body does not run, the result is Busy.
        /// </summary>
        private LeaseOutcome AcquireAndStore(string token, bool force = false, string staleLeaseId = null)
        {
            LeaseOutcome outcome = LeaseOutcome.Offline;
            bool ran = DeviceStore.RunLocked(() =>
            {
                DeviceState held = DeviceStore.Load();
                // Without force, a stored non-stale lease for the same token counts as Ok, and no
                // request is sent.
                if (!force && held != null && held.DeviceToken == token
                    && held.LeaseId.Length > 0 && held.LeaseId != staleLeaseId)
                { outcome = LeaseOutcome.Ok; return; }

                // force adds "force":true; only MoveHere sets it, to take the lease from another
                // device.
                string body = "{\"device_token\":" + MiniJson.Q(token) + (force ? ",\"force\":true" : "") + "}";

                TransportResult r = _transport.Post("/lease/acquire", body);
                if (r.Reachable && r.Status == 200)
                {
                    string lease = MiniJson.String(r.Body, "lease_id");
                    long? seq = MiniJson.Long(r.Body, "seq");
                    // A 200 without lease_id or seq falls through the later checks and ends as
                    // Offline.
                    if (!string.IsNullOrEmpty(lease) && seq != null)
                    {
                        DeviceStore.Write(new DeviceState { DeviceToken = token, LeaseId = lease, Seq = seq.Value });
                        outcome = LeaseOutcome.Ok; return;
                    }
                }
                if (r.Reachable && r.Status == 401)
                {
                    LicDiag.Err("lease", "acquire", DiagReason.sign_in_needed);
                    outcome = LeaseOutcome.SignInNeeded; return;
                }
                if (r.Reachable && r.Status == 409 && MiniJson.String(r.Body, "error") == "lease_held")
                {
                    LicDiag.Err("lease", "acquire", DiagReason.held_elsewhere);
                    ActiveDeviceName = MiniJson.String(r.Body, "active_device_name");
                    // Storing the token with an empty lease id and seq 0 keeps the device signed
                    // in but leaseless, so the next Renew tries acquire again.
                    DeviceStore.Write(new DeviceState { DeviceToken = token, LeaseId = "", Seq = 0 });
                    outcome = LeaseOutcome.HeldElsewhere; return;
                }
                // On other failures a new token is still saved so sign-in is not lost. An existing
                // state for the same token, with its lease, is left untouched.
                if (held == null || held.DeviceToken != token)
                    DeviceStore.Write(new DeviceState { DeviceToken = token, LeaseId = "", Seq = 0 });
                LicDiag.Err("lease", "acquire", DiagReason.offline);
                outcome = LeaseOutcome.Offline; return;
            });
            if (!ran) { LicDiag.Err("lease", "acquire", DiagReason.busy); }
            if (!ran) return LeaseOutcome.Busy;
            return outcome;
        }

        /// <summary>
        /// Forces the lease over to this device for the stored token, skipping the reuse check in
        /// AcquireAndStore.
        /// </summary>
        public LeaseOutcome MoveHere()
        {
            var d = DeviceStore.Load();
            if (d == null) return LeaseOutcome.NoDevice;
            return AcquireAndStore(d.DeviceToken, force: true);
        }

        /// <summary>
        /// Requests a fresh entitlement with the stored token and a new nonce; a 200 stores the
        /// body in EntitlementJson. As in Renew, one resend follows a 401 if the stored token
        /// changed meanwhile.
        /// </summary>
        public LeaseOutcome Refresh(string installId, string fingerprint)
        {
            for (int resend = 0; ; resend++)
        {
            DeviceState d = DeviceStore.Load();
            if (d == null) return LeaseOutcome.NoDevice;
            string body = "{\"device_token\":" + MiniJson.Q(d.DeviceToken)
                        + ",\"install_id\":" + MiniJson.Q(installId)
                        + ",\"fingerprint\":" + MiniJson.Q(fingerprint)
                        + ",\"nonce\":" + MiniJson.Q(LastNonce = _nonce()) + "}";

            TransportResult r = _transport.Post("/entitlement/refresh", body);

            if (!r.Reachable) return LeaseOutcome.Offline;
            if (r.Status == 200) { EntitlementJson = r.Body; return LeaseOutcome.Ok; }
            // This endpoint's held error is "lease_held_elsewhere", a different string from
            // acquire's "lease_held".
            if (r.Status == 409 && MiniJson.String(r.Body, "error") == "lease_held_elsewhere")
            { ActiveDeviceName = MiniJson.String(r.Body, "active_device_name"); return LeaseOutcome.HeldElsewhere; }
            if (r.Status == 401)
            {
                if (resend == 0 && TokenChangedSince(d.DeviceToken)) continue;
                return LeaseOutcome.SignInNeeded;
            }
            LicDiag.Err("lease", "refresh", DiagReason.offline);
            return LeaseOutcome.Offline;
            }
        }

        /// <summary>
        /// True only when a device state still exists and its token differs ordinally from the one
        /// sent; a cleared store gives false, so the 401 stands.
        /// </summary>
        private static bool TokenChangedSince(string sentToken)
        {
            DeviceState now = DeviceStore.Load();
            return now != null && !string.Equals(now.DeviceToken, sentToken, StringComparison.Ordinal);
        }
    }
}
