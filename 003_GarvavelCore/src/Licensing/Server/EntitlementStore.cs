using System;
using System.IO;
using System.Text;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.State;

namespace Garvavel.Core.Licensing.Server
{
    /// <summary>
    /// The signed entitlement of record, %AppData%\Garvavel\entitlement.dat: {"v":1 or 2,
    /// "entitlement":{the record as the server sent it}}. The record stays signed on disk; every
    /// reader verifies it again. A missing or unreadable file reads as null.
    /// </summary>
    public static class EntitlementStore
    {
        /// <summary>Test seam for the file's path. Left null, the data folder is used.</summary>
        internal static string PathOverride;

        private static string Path_ => PathOverride ?? Path.Combine(UserDataRoot.AppData(), "Garvavel", "entitlement.dat");

        public static bool FileExists
        {
            get { try { return File.Exists(Path_); } catch { return false; } }
        }

        public static StoredEntitlement LoadAny()
        {
            try
            {
                string path = Path_;
                if (!File.Exists(path)) return null;
                string text = File.ReadAllText(path, Encoding.UTF8);
                string raw = MiniJson.Object(text, "entitlement");
                long? v = MiniJson.Long(text, "v");
                if (raw != null && v == 2)
                {
                    var v2 = SignedEntitlementV2.FromJson(raw);
                    if (v2 != null) return new StoredEntitlement(v2);
                }
                else if (raw != null && v == 1)
                {
                    var v1 = SignedEntitlement.FromJson(raw);
                    if (v1 != null) return new StoredEntitlement(v1);
                }
                LicDiag.Err("licence_check", "entitlement_store", DiagReason.unreadable);
                return null;
            }
            catch (Exception ex) { LicDiag.Err("licence_check", "entitlement_store", DiagReason.store_read_failed, ex); return null; }
        }

        public static void Save(SignedEntitlement ent) => Write(1, ent.Json);

        public static void Save(SignedEntitlementV2 ent) => Write(2, ent.Json);

        public static void Clear()
        {
            try { File.Delete(Path_); }
            catch (Exception ex) { LicDiag.Err("licence_check", "entitlement_store", DiagReason.store_write_failed, ex); }
        }

        // Written to a temp file and moved over the old one, so a reader never sees half a record.
        private static void Write(int version, string json)
        {
            try
            {
                string path = Path_;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, "{\"v\":" + version + ",\"entitlement\":" + json + "}", Encoding.UTF8);
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception ex) { LicDiag.Err("licence_check", "entitlement_store", DiagReason.store_write_failed, ex); }
        }
    }
}
