/*
 * Signs the user out of the server license. It first checks the stored entitlement and device
 * state to see whether there is anything to sign out, then stops lease renewal. It asks the server
 * to release the device seat when both identifiers are known. It then clears the local device
 * state, the soft-landing state and, where it applies, the entitlement. The result tells whether
 * the server confirmed the release or only local data was cleared.
 */
using System;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.State;

namespace Garvavel.Core.Licensing.Server
{
    public static class AccountSignOut
    {
        public static bool HasSomethingToSignOut()
        {
            return HasSomethingToSignOut(EntitlementStore.LoadAny(), DeviceStore.Load());
        }

        private static bool HasSomethingToSignOut(StoredEntitlement ent, DeviceState dev)
        {
            // Something counts as signed in when there is a V2 entitlement, an entitlement file
            // that exists but loads as null, any loaded device state, or a device file on disk. A
            // non-V2 entitlement with no device data returns false.
            return ent?.IsV2 == true || (ent == null && EntitlementStore.FileExists) || dev != null || DeviceStore.FileExists;
        }

        public static SignOutResult Run(ILeaseTransport transport)
        {
            var ent = EntitlementStore.LoadAny();
            var dev = DeviceStore.Load();
            if (!HasSomethingToSignOut(ent, dev)) return SignOutResult.NotSignedIn;

            // Only a V2 or unloadable entitlement is cleared below, so a non-V2 entitlement
            // survives sign-out.
            bool hadV2 = ent?.IsV2 == true || (ent == null && EntitlementStore.FileExists);
            ServerLicenseSource.EndLeaseRenewal();

            // the server releases the seat first, otherwise it stays occupied.
            bool released = false;
            var deviceId = ent?.V2?.DeviceId ?? "";
            // The release request needs both the device token and the device id from the V2
            // entitlement; without either, sign-out is local only.
            if (dev != null && dev.DeviceToken.Length > 0 && deviceId.Length > 0)
            {
                try
                {
                    var r = transport.Post("/device/release",
                        "{\"device_id\":" + MiniJson.Q(deviceId) + ",\"device_token\":" + MiniJson.Q(dev.DeviceToken) + "}");
                    // 404 and 401 count as released alongside 204, so a seat the server no longer
                    // knows, or a token it rejects, still reports Released.
                    released = r.Reachable && (r.Status == 204 || r.Status == 404 || r.Status == 401);
                }
                catch (Exception ex) { LicDiag.Err("sign_out", "release", DiagReason.sign_in_failed, ex); }
            }

            // Local state is cleared whether the release succeeded, failed or threw.
            DeviceStore.Clear();
            if (hadV2) EntitlementStore.Clear();
            LeaseSoftLanding.Clear();
            GarvavelLog.Write("license.signout", "released=" + released);
            return released ? SignOutResult.Released : SignOutResult.LocalOnly;
        }
    }
}
