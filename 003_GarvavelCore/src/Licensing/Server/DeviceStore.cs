using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.State;

namespace Garvavel.Core.Licensing.Server
{
    /// <summary>
    /// The device sign-in of record, %AppData%\Garvavel\sign-in.json. Writers that talk to the
    /// server first run under one lock, in-process and across processes (Revit and the setup
    /// window), so two renewals never send the same lease at once.
    /// </summary>
    public static class DeviceStore
    {
        /// <summary>Test seam for the file's path. Left null, the data folder is used.</summary>
        internal static string PathOverride;

        private const string MutexName = @"Local\GarvavelDevice";
        private const int LockTimeoutMs = 3000;
        private static readonly object Gate = new object();

        private static string Path_ => PathOverride ?? Path.Combine(UserDataRoot.AppData(), "Garvavel", "sign-in.json");

        public static bool FileExists
        {
            get { try { return File.Exists(Path_); } catch { return false; } }
        }

        /// <summary>Null when there is no file, or it is unreadable or lacks a device token.</summary>
        public static DeviceState Load()
        {
            try
            {
                string path = Path_;
                if (!File.Exists(path)) return null;
                string text = File.ReadAllText(path, Encoding.UTF8);
                string token = MiniJson.String(text, "device_token");
                if (string.IsNullOrEmpty(token))
                {
                    LicDiag.Err("lease", "device_store", DiagReason.device_state_damaged);
                    return null;
                }
                return new DeviceState { DeviceToken = token, LeaseId = MiniJson.String(text, "lease_id") ?? "", Seq = MiniJson.Long(text, "seq") ?? 0 };
            }
            catch (Exception ex) { LicDiag.Err("lease", "device_store", DiagReason.device_load_failed, ex); return null; }
        }

        public static void Write(DeviceState state)
        {
            try
            {
                string path = Path_;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, "{\"device_token\":" + MiniJson.Q(state.DeviceToken ?? "")
                    + ",\"lease_id\":" + MiniJson.Q(state.LeaseId ?? "")
                    + ",\"seq\":" + state.Seq.ToString(CultureInfo.InvariantCulture) + "}", Encoding.UTF8);
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception ex) { LicDiag.Err("lease", "device_store", DiagReason.store_write_failed, ex); }
        }

        public static void Clear()
        {
            try { File.Delete(Path_); }
            catch (Exception ex) { LicDiag.Err("lease", "device_store", DiagReason.store_write_failed, ex); }
        }

        /// <summary>
        /// Under the lock, hands the state stored now (which may differ from <paramref name="current"/>,
        /// read before the lock) to <paramref name="renew"/> and writes what it returns. Returns
        /// the written state; null when the lock was not taken, nothing is stored any more, or
        /// renew returned null. In the first two cases renew is not called.
        /// </summary>
        public static DeviceState Renew(DeviceState current, Func<DeviceState, DeviceState> renew)
        {
            DeviceState written = null;
            RunLocked(() =>
            {
                DeviceState now = Load();
                if (now == null) return;
                written = renew(now);
                if (written != null) Write(written);
            });
            return written;
        }

        /// <summary>Runs the action under the lock; false when the lock was not taken in time.</summary>
        public static bool RunLocked(Action action)
        {
            if (!Monitor.TryEnter(Gate, LockTimeoutMs)) return false;
            Mutex mutex = null;
            bool held = false, gaveUp = false;
            try
            {
                try
                {
                    mutex = new Mutex(false, MutexName);
                    held = mutex.WaitOne(LockTimeoutMs);
                    gaveUp = !held;
                }
                catch (AbandonedMutexException) { held = true; }
                catch (Exception) { /* no named mutex on this system: the in-process lock alone */ }
                if (gaveUp)
                {
                    LicDiag.Err("lease", "device_store", DiagReason.mutex_timeout);
                    return false;
                }
                action();
                return true;
            }
            finally
            {
                try { if (held) mutex.ReleaseMutex(); } catch { }
                mutex?.Dispose();
                Monitor.Exit(Gate);
            }
        }
    }
}
