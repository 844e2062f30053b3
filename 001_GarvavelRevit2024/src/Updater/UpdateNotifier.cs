/*
 * Runs one update check per session and handles its outcome once, on the UI thread. Start
 * subscribes to Idling and launches a background task that reads the config and queries the
 * manifest; a version the user skipped is downgraded to a no-update result, which is stored in
 * _result. OnIdling does nothing until _result is set, then handles it once and unsubscribes. Only
 * a result with an available update opens the dialog, where the chosen link opens a browser or
 * saves the skipped version. Stop cancels the check and unsubscribes if that has not already
 * happened.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;
using Garvavel.Core.State;
using Garvavel.Core.Updates;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Updater
{
    /// <summary>
    /// Startup update notifier for Revit 2024.
    /// - startup does the network check on a background thread
    /// - popup is deferred to the first Idling (Revit API calls are main-thread only)
    /// - cached so a single check covers the session
    /// - popup decision lives in UpdateCheckResult.HasUpdate alone —
    ///   no min-build comparison here.
    /// </summary>
    public sealed class UpdateNotifier
    {
        /// <summary>
        /// Written by the background task and read in OnIdling; null means the check has not
        /// finished yet.
        /// </summary>
        private UpdateCheckResult _result;
        /// <summary>
        /// Prevents the result from being handled twice if Idling fires again before the
        /// unsubscribe takes effect.
        /// </summary>
        private bool _shown;
        private bool _subscribed;
        private UIControlledApplication _app;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public void Start(UIControlledApplication application)
        {
            _app = application;
            try
            {
                // Subscribed before the check starts, so the result is picked up on whichever
                // Idling follows its arrival.
                application.Idling += OnIdling;
                _subscribed = true;
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("update.subscribe", ex);
                LicDiag.Err("update_check", "subscribe", DiagReason.subscribe_failed, ex);
                // If subscribing fails, no check runs, because nothing could ever show its result.
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    var cfg = GarvavelConfig.Load();
                    if (!cfg.UpdateCheckEnabled)
                    {
                        GarvavelLog.Write("update.disabled", "UpdateCheckEnabled=false — skipping startup check");
                        // A failed result keeps the popup closed.
                        _result = UpdateCheckResult.Failed("0.6.1", "disabled by user");
                        return;
                    }

                    string url = ResolveManifestUrl(cfg);
                    GarvavelLog.Write("update.start", "checking " + url);
                    // _cts.Token lets Stop cancel the network check.
                    UpdateCheckResult res = await UpdateChecker.CheckAsync("0.6.1", url, _cts.Token).ConfigureAwait(false);

                    // Per-version skip is evaluated AFTER CheckAsync returns.
                    GarvavelConfig current = GarvavelConfig.Load();
                    // The config is reloaded after the await, so a skip saved after the first load
                    // is still seen. The version match is exact and case-sensitive.
                    if (res.HasUpdate && res.Info != null
                        && string.Equals(current.SkippedUpdateVersion, res.Info.LatestVersion, StringComparison.Ordinal))
                    {
                        GarvavelLog.Write("update.skipped", "version " + res.Info.LatestVersion + " previously skipped by user");
                        // Rewrapped as a no-update result with the same info, so OnIdling stays
                        // silent.
                        res = UpdateCheckResult.NoUpdate("0.6.1", res.Info);
                    }

                    _result = res;
                }
                catch (Exception ex)
                {
                    GarvavelLog.Exception("update.task", ex);
                    LicDiag.Err("update_check", "task", DiagReason.task_failed, ex);
                    _result = UpdateCheckResult.Failed("0.6.1", "unexpected error");
                }
            });
        }

        /// <summary>Cancels the pending check and unsubscribes from Idling.</summary>
        public void Stop()
        {
            try { _cts.Cancel(); } catch { }
            if (_subscribed && _app != null)
            {
                try { _app.Idling -= OnIdling; } catch { /* ignore */ }
                _subscribed = false;
            }
        }

        /// <summary>Resolves the manifest URL: config override > production default.</summary>
        public static string ResolveManifestUrl(GarvavelConfig cfg)
        {
            string overrideUrl = cfg.UpdateManifestUrlOverride;
            // A blank or whitespace-only override counts as absent; a set override is trimmed and
            // replaces the built-in address.
            if (!string.IsNullOrWhiteSpace(overrideUrl))
                return overrideUrl.Trim();
            return "https://updates.example/updates/manifest.json";
        }

        // ----------------------------------------------------- UI thread ---

        private void OnIdling(object sender, IdlingEventArgs e)
        {
            // Read once, so every check below sees the same result object.
            UpdateCheckResult res = _result;
            if (res == null) return;
            // Second exit for an Idling call that arrives after the result has already been
            // handled.
            if (_shown) { UnsubscribeOnce(); return; }

            // Marked before the dialog, so an exception while showing still counts as handled and
            // is not retried on the next Idling.
            _shown = true;
            try
            {
                // HasUpdate is the single popup contract — only available ⇒ popup;
                // failed / no_update / disabled / skipped ⇒ silent.
                if (res.HasUpdate && res.Info != null) ShowDialog(res);
                else if (!string.IsNullOrEmpty(res.Error))
                {
                    // No popup: log why.
                    GarvavelLog.Write("update.silent", "no popup (" + res.Error + ")");
                }
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("update.show", ex);
                LicDiag.Err("update_check", "show", DiagReason.show_failed, ex);
            }
            finally { UnsubscribeOnce(); }
        }

        private void UnsubscribeOnce()
        {
            if (_subscribed && _app != null)
            {
                try { _app.Idling -= OnIdling; }
                catch (Exception ex) { LicDiag.Err("update_check", "unsubscribe", DiagReason.subscribe_failed, ex); }
                _subscribed = false;
            }
        }

        private static void ShowDialog(UpdateCheckResult res)
        {
            var info = res.Info;
            var title = res.IsMandatory ? L.T("update.title.mandatory") : L.T("update.title.available");
            string head = L.T("update.available.prefix") + info.LatestVersion + L.T("update.available.suffix");
            // Win32 parenting: sync on the UI thread, no Revit API writes, so the modal is safe here.
            IntPtr owner = Process.GetCurrentProcess().MainWindowHandle;

            bool hasNotes = !string.IsNullOrEmpty(info.ReleaseNotesUrl);
            bool canSkip = !res.IsMandatory;
            // The store channel swaps the download link for a store link and leaves out the
            // SHA-256 text.
            InstallChannel installChannel = InstallChannelDetector.DetectAndCache(typeof(UpdateNotifier).Assembly.Location);
            bool isStoreChannel = installChannel == InstallChannel.AutodeskAppStore;
            bool hasStoreLink = isStoreChannel && !string.IsNullOrEmpty(info.StoreUrl);

            string body = L.T("update.currentPrefix") + res.CurrentVersion + ".\n"
                          + (res.IsMandatory ? L.T("update.mandatory.body") : L.T("update.optional.body"));
            if (isStoreChannel)
            {
                body += "\n\n" + L.T("update.store.body");
                // Without a store URL, the body explains that there is no link, and no primary
                // link is added below.
                if (!hasStoreLink) body += L.T("update.store.noLink");
            }
            else if (!string.IsNullOrEmpty(info.DownloadSha256Display))
                body += "\n\n" + L.T("update.sha256.label") + "\n" + info.DownloadSha256Display;

            // Link order doubles as the VitResult contract — keep skip LAST, after (possible) opener links.
            var dlg = new VitDialog(title)
                .Head(head).Text(body);
            bool hasPrimaryLink = !isStoreChannel || hasStoreLink;
            if (hasPrimaryLink)
                dlg.Link(isStoreChannel ? L.T("update.store.link") : L.T("update.link.download"), null);
            if (hasNotes) dlg.Link(L.T("update.link.notes"), null);
            if (canSkip) dlg.Link(L.T("update.link.skip"), L.T("update.skip.desc.prefix") + info.LatestVersion + L.T("update.skip.desc.suffix"));
            dlg.Primary(L.T("common.close"));

            // Link codes follow the order in which links were added. With download, notes and
            // skip, download is Link1, notes Link2 and skip Link1 + 2. With no primary link but
            // notes, notes is Link1 and skip Link1 + 1. -1 marks a missing notes link.
            int notesCode = hasNotes ? (hasPrimaryLink ? (int)VitResult.Link2 : (int)VitResult.Link1) : -1;
            int skipCode = (int)VitResult.Link1 + (hasNotes ? 1 : 0) + (hasPrimaryLink ? 1 : 0);

            VitResult choice = dlg.Show(owner);

            // Close, or any choice not matched here, does nothing.
            if (hasPrimaryLink && choice == VitResult.Link1)
                OpenInBrowser(isStoreChannel ? info.StoreUrl : info.DownloadUrl);
            else if (hasNotes && choice == (VitResult)notesCode)
                OpenInBrowser(info.ReleaseNotesUrl);
            else if (canSkip && choice == (VitResult)skipCode)
                PersistSkippedVersion(info.LatestVersion);
        }

        private static void OpenInBrowser(string url)
        {
            try
            {
                // Only absolute http or https URLs are opened. Anything else, including null, goes
                // to the catch, which shows the URL in an info dialog.
                if (!IsWebUrl(url)) throw new ArgumentException("unsupported url scheme");
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                GarvavelLog.Write("update.open", url);
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("update.open", ex);
                LicDiag.Err("update_check", "open", DiagReason.open_failed, ex);
                VitDialog.Info(Process.GetCurrentProcess().MainWindowHandle, "Garvavel",
                    L.T("update.openFail.prefix") + url + L.T("update.openFail.suffix"),
                    null, L.T("common.close"));
            }
        }

        private static bool IsWebUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }

        private static void PersistSkippedVersion(string version)
        {
            try
            {
                // Loads fresh config and changes only the skipped version, which later checks
                // compare against the latest version.
                GarvavelConfig cfg = GarvavelConfig.Load();
                cfg.SkippedUpdateVersion = version;
                cfg.Save();
                GarvavelLog.Write("update.skip", "user skipped version " + version);
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("update.skip", ex);
                LicDiag.Err("update_check", "skip", DiagReason.config_save_failed, ex);
            }
        }
    }
}
