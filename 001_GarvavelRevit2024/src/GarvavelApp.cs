using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Dwg;
using Garvavel.Core.Fonts;
using Garvavel.Core.I18n;
using Garvavel.Core.State;
using Garvavel.Core.Updates;
using Garvavel.Revit2024.Commands;
using Garvavel.Revit2024.Events;
using Garvavel.Revit2024.Updater;
using Garvavel.Core.Licensing;
using Garvavel.Core.Licensing.Server;
using Garvavel.Core.Telemetry;
using Garvavel.Revit2024.Mcp;
using Garvavel.Revit2024.Telemetry;
using Garvavel.Revit2024.Solrivel;

namespace Garvavel.Revit2024
{
    public class GarvavelApp : IExternalApplication
    {
        private const string TabName = "Garvavel";
        private DwgReloadHandler? _reloadHandler;
        private UpdateNotifier? _updateNotifier;
        private TelemetryNotifier? _telemetryNotifier;
        private McpBridge? _mcpBridge;
        private DwgSelectionTabSwitcher? _tabSwitcher;
        private static GarvavelApp? _instance;
        private int _startupFailed;

        // Records a named startup failure for the run; later stages still get
        // their chance to mount.
        private void StartupFail(string stage, DiagReason reason, Exception ex)
        {
            _startupFailed++;
            Diag.Error("startup", stage, reason, ex);
        }

        // Handle to the Sign In ribbon button so we can refresh its image on theme change.
        private static PushButton? _signInButton;
        // The split button that carries the single adaptive account control.
        private static SplitButton? _account;
        // Second face of the split: available only inside a server-backed session.
        private static PushButton? _signOutButton;
        // Held so the theme handler can re-apply icons without needing the
        // application parameter Revit passes elsewhere.
        private static UIControlledApplication? _app;

        public Result OnStartup(UIControlledApplication application)
        {
            // The count is reset so each load reports only its own failures.
            _startupFailed = 0;
            var sw = Stopwatch.StartNew();

            // The very first stage; it is never allowed to break startup.
            try { DiagnosticsHost.Install(application, sw); } catch { }

            // Reload the opt-out mark before any tracking happens.
            try { TelemetryService.Reload(); }
            catch (Exception ex) { StartupFail("telemetry", DiagReason.Telemetryload, ex); }

            // Make the extra code pages resolvable for SHX text.
            try { GarvavelEncodings.EnsureRegistered(); }
            catch (Exception ex) { StartupFail("encoding", DiagReason.Silentfailure, ex); }

            // Detect and cache the install channel once at startup.
            try { InstallChannelDetector.DetectAndCache(typeof(GarvavelApp).Assembly.Location); }
            catch (Exception ex) { StartupFail("channel", DiagReason.Loadfailure, ex); }

            // Tell the font map writer which Revit version hosts it.
            try { ShxFontMapWriter.HostRevitVersion = application.ControlledApplication.VersionNumber; }
            catch (Exception ex) { StartupFail("host_version", DiagReason.Missingdependency, ex); }

            // Resolve the UI language once at load (a changed language takes effect
            // on the next Revit start).
            try { L.Set(GarvavelConfig.Load().Language); }
            catch (Exception ex) { StartupFail("language", DiagReason.Startuptimeout, ex); }

            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            string? assemblyDirNullable = Path.GetDirectoryName(assemblyPath);
            string assemblyDir = assemblyDirNullable ?? "";

            // The tab itself; it may already exist.
            try { application.CreateRibbonTab(TabName); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { } // already exists

            // --- Brand panel: identity + language + sign in + tools. ---
            RibbonPanel panel;
            try
            {
                panel = application.CreateRibbonPanel(TabName, L.T("ribbon.panel.brand"));

                IconById["Garvavel_Language"] = "language";
                var languageButton = new PushButtonData(
                    "Garvavel_Language",
                    L.ToggleLabel,
                    assemblyPath,
                    "Garvavel.Revit2024.Commands.LanguageToggleCommand")
                {
                    ToolTip = Rtl(L.T("ribbon.language.tip")),
                    Image = LoadIcon(assemblyDir, "language-16.png"),
                    LargeImage = LoadIcon(assemblyDir, "language.png"),
                };
                PushButtonData aboutButton = MakePush(assemblyPath, assemblyDir, "Garvavel_About", "ribbon.about", nameof(AboutCommand), "about");
                PushButtonData reportButton = MakePush(assemblyPath, assemblyDir, "Garvavel_ReportIssue", "ribbon.reportIssue", nameof(ReportIssueCommand), "report-issue");
                PushButtonData settingsButton = MakePush(assemblyPath, assemblyDir, "Garvavel_Settings", "ribbon.settings", nameof(SettingsCommand), "settings");
                PushButtonData signInButton = MakePush(assemblyPath, assemblyDir, "Garvavel_SignIn", "ribbon.signin", nameof(SignInCommand), "signin");
                PushButtonData offlineButton = MakePush(assemblyPath, assemblyDir, "Garvavel_OfflineActivation", "ribbon.offline", nameof(OfflineActivationCommand), "offline");
                PushButtonData signOutButton = MakePush(assemblyPath, assemblyDir, "Garvavel_SignOut", "ribbon.signout", nameof(SignOutCommand), "signout");

                // Account: one adaptive split button, not three buttons competing.
                // If the split cannot be created, fall back to direct buttons.
                try
                {
                    // The sign-in button must be added first. RefreshAccountButton later forces it
                    // to be the current face, and sign-out is only enabled for a server-backed
                    // session.
                    var split = (SplitButton)panel.AddItem(new SplitButtonData(
                        "Garvavel_Account", Rtl(L.T("ribbon.account"))));
                    split.IsSynchronizedWithCurrentItem = false;
                    _signInButton = split.AddPushButton(signInButton);
                    _account = split;
                    split.AddPushButton(offlineButton);
                    _signOutButton = split.AddPushButton(signOutButton);
                }
                catch (Exception accountEx)
                {
                    GarvavelLog.Exception("startup.accountSplit", accountEx);
                    try { _signInButton = (PushButton)panel.AddItem(signInButton); }
                    catch (Exception ex) { GarvavelLog.Exception("startup.signInButton", ex); StartupFail("signin_button", DiagReason.Mcprequesttimeout, ex); }
                    try { panel.AddItem(offlineButton); }
                    catch (Exception ex) { GarvavelLog.Exception("startup.offlineButton", ex); StartupFail("offline_button", DiagReason.Mcprequesttimeout, ex); }
                    try { _signOutButton = (PushButton)panel.AddItem(signOutButton); }
                    catch (Exception ex) { GarvavelLog.Exception("startup.signOutButton", ex); }
                }
                // This must be set before RefreshAccountButton runs, because that method loads
                // icons from _assemblyDir. While it is still empty, the icon lookups fail and the
                // images come back null.
                _assemblyDir = assemblyDir;
                RefreshAccountButton();

                try
                {
                    // Stacking puts two small buttons in one column. If that fails, the same
                    // buttons are added one at a time so they stay reachable, and the failure is
                    // still recorded.
                    panel.AddStackedItems(languageButton, settingsButton);
                    panel.AddStackedItems(aboutButton, reportButton);
                }
                catch (Exception stackEx)
                {
                    GarvavelLog.Exception("startup.brandStack", stackEx);
                    try
                    {
                        panel.AddItem(languageButton);
                        panel.AddItem(settingsButton);
                        panel.AddItem(aboutButton);
                        panel.AddItem(reportButton);
                    }
                    catch (Exception fallbackEx)
                    {
                        StartupFail("brand_stack_fallback", DiagReason.Capabilitymismatch, fallbackEx);
                    }
                    StartupFail("brand_stack", DiagReason.Capabilitymismatch, stackEx);
                }
            }
            catch (Exception brandEx)
            {
                GarvavelLog.Exception("startup.brandPanel", brandEx);
                StartupFail("brand_panel", DiagReason.Missingasset, brandEx);
            }

            // --- DWG tools. Each action is primary, previous state is restore. ---
            RibbonPanel toolsPanel;
            try
            {
                toolsPanel = application.CreateRibbonPanel(TabName, L.T("ribbon.panel.dwg"));
                AddToolSplit(toolsPanel, "Garvavel_FixTextSplit",
                    MakePush(assemblyPath, assemblyDir, "Garvavel_FixGibberish", "ribbon.fixText", nameof(FixGibberishCommand), "fix-text"),
                    MakePush(assemblyPath, assemblyDir, "Garvavel_RestoreToOriginal", "ribbon.restore", nameof(RestoreToOriginalCommand), "restore-original"));
                AddToolSplit(toolsPanel, "Garvavel_CtbSplit",
                    MakePush(assemblyPath, assemblyDir, "Garvavel_ApplyCtb", "ribbon.applyCtb", nameof(ApplyCtbCommand), "apply-ctb"),
                    MakePush(assemblyPath, assemblyDir, "Garvavel_RestoreCtb", "ribbon.restoreCtb", nameof(RestoreCtbCommand), "restore-ctb"));
                AddToolSplit(toolsPanel, "Garvavel_XrefSplit",
                    MakePush(assemblyPath, assemblyDir, "Garvavel_XrefEdit", "ribbon.xrefEdit", nameof(XrefEditCommand), "xref-edit"),
                    MakePush(assemblyPath, assemblyDir, "Garvavel_RestoreXref", "ribbon.restoreXref", nameof(RestoreXrefEditsCommand), "restore-xref"));
                AddToolSplit(toolsPanel, "Garvavel_LayersSplit",
                    MakePush(assemblyPath, assemblyDir, "Garvavel_LayerEdit", "ribbon.layerEdit", nameof(LayerEditCommand), "layer-edit"),
                    MakePush(assemblyPath, assemblyDir, "Garvavel_RestoreLayers", "ribbon.restoreLayers", nameof(RestoreLayerEditsCommand), "restore-layers"));
            }
            catch (Exception toolsEx)
            {
                GarvavelLog.Exception("startup.toolsPanel", toolsEx);
                StartupFail("tools_panel", DiagReason.Missingasset, toolsEx);
            }

            // The Solrivel assistant gets its own ribbon panel - a first-class surface,
            // not something buried among the file tools.
            try
            {
                RibbonPanel solrivelPanel = application.CreateRibbonPanel(TabName, L.T("ribbon.panel.solrivel"));
                solrivelPanel.AddItem(MakePush(assemblyPath, assemblyDir, "Garvavel_Solrivel", "ribbon.solrivel", nameof(SolrivelCommand), "solrivel"));
            }
            catch (Exception solrivelPanelEx)
            {
                GarvavelLog.Exception("startup.solrivelPanel", solrivelPanelEx);
                StartupFail("solrivel_panel", DiagReason.Missingasset, solrivelPanelEx);
            }

            // Garvavel Office in the ribbon.
            try
            {
                RibbonPanel officePanel = application.CreateRibbonPanel(TabName, L.T("ribbon.panel.office"));
                officePanel.AddItem(MakePush(assemblyPath, assemblyDir, "Garvavel_VitOffice", "ribbon.office", nameof(VitOfficeCommand), "vitoffice-ribbon"));
            }
            catch (Exception officePanelEx)
            {
                GarvavelLog.Exception("startup.officePanel", officePanelEx);
                StartupFail("office_panel", DiagReason.Missingasset, officePanelEx);
            }

            // Sub-systems. Each one is independent, so one failing subscription
            // does not leave the rest unmounted.
            try
            {
                _app = application;
                application.ThemeChanged += OnThemeChanged;
            }
            catch (Exception ex) { GarvavelLog.Exception("startup.themeChanged", ex); }

            try
            {
                // Switch the ribbon to the Garvavel tab when a DWG is selected.
                _tabSwitcher = new DwgSelectionTabSwitcher(application, TabName);
                application.SelectionChanged += _tabSwitcher.OnSelectionChanged;
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("startup.dwgSelectTab", ex);
                // If the subscription fails after the switcher is built, the reference is dropped
                // so that shutdown does not try to detach it.
                _tabSwitcher = null; // absent beats half-attached
            }

            try
            {
                _reloadHandler = new DwgReloadHandler();
                _reloadHandler.Register();
                application.ControlledApplication.DocumentChanged += _reloadHandler.OnDocumentChanged;
            }
            catch (Exception ex)
            {
                StartupFail("reload_handler", DiagReason.Workfailure, ex);
                // Rethrowing here is the only path that aborts OnStartup. Subsystems that come
                // later are never started in that case, while the panels already built stay in
                // place.
                throw; // auto-reload is its core job - not runnable without it
            }

            try
            {
                _updateNotifier = new UpdateNotifier();
                _updateNotifier.Start(application);
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("startup.updateNotifier", ex);
                StartupFail("update_notifier", DiagReason.Missingservice, ex);
            }

            try { LicenseManager.BeginBackgroundRefresh(); }
            catch (Exception ex)
            {
                GarvavelLog.Exception("startup.licenseRefresh", ex);
                StartupFail("license_refresh", DiagReason.Licenserejected, ex);
            }
            try { ServerLicenseSource.BeginLeaseRenewal(); }
            catch (Exception ex)
            {
                GarvavelLog.Exception("startup.leaseRenewal", ex);
                StartupFail("lease_renewal", DiagReason.Identityrejected, ex);
            }

            // Prepare the MCP Revit bridge and start it when enabled.
            try
            {
                // _instance is set before the bridge is built, so SetMcpBridge can reach this
                // instance. Until the assignment to _mcpBridge succeeds, that reference stays null
                // and SetMcpBridge toggles nothing.
                _instance = this;
                _mcpBridge = new McpBridge();
                _mcpBridge.Prepare();
                if (GarvavelConfig.Load().McpBridgeEnabled) _mcpBridge.Start();
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("startup.mcpBridge", ex);
                StartupFail("mcp_bridge", DiagReason.Testfailure, ex);
            }

            try
            {
                // Hand the Solrivel engine the telemetry sink and the consent check.
                SolrivelTelemetry.Instance.Attach(
                    () => TelemetryService.Instance, TelemetryService.ConsentOn);
            }
            catch (Exception ex) { GarvavelLog.Exception("startup.solrivelTelemetry", ex); }

            try { SolrivelHost.OnStartup(application); }
            catch (Exception ex) { GarvavelLog.Exception("startup.solrivelHost", ex); }

            // Fire install / session_start before the opt-in notice so the first
            // adoption signal is not tied to the notice being dismissed.
            try
            {
                // "Is first session" marker alongside the stored identity so we don't
                // re-fire `install` on every Revit launch.
                bool isFirstSession;
                // The marker file's presence alone decides "first session"; its timestamp content
                // is never read here. If writing it fails, every later launch counts as a first
                // session again.
                isFirstSession = !File.Exists(Path.Combine(LicenseStore_Folder(), "session.touched"));
                if (isFirstSession)
                {
                    // Best-effort create + stamp so the next launch reports false.
                    try
                    {
                        Directory.CreateDirectory(LicenseStore_Folder());
                        File.WriteAllText(
                            Path.Combine(LicenseStore_Folder(), "session.touched"),
                            DateTime.UtcNow.ToString("o"));
                    }
                    catch
                    {
                        // Diagnostics never break startup.
                    }
                }
                // When the notice has been shown, install (first session only) and session_start
                // are sent now. Otherwise the same first-session flag is handed on, so the
                // deferred events can be sent once the notice is acknowledged.
                if (GarvavelConfig.Load().TelemetryNoticeShown)
                {
                    // The notice is already acknowledged: report right away.
                    if (isFirstSession) TelemetryService.Track("install");
                    TelemetryService.Track("session_start",
                        "is_first_session", isFirstSession);
                    DiagnosticsHost.SendSnapshot();
                }
                else
                {
                    // First run: the notice is still pending. Hold the startup
                    // events until it is acknowledged.
                    TelemetryService.DeferStartup(isFirstSession);
                }

                _telemetryNotifier = new TelemetryNotifier();
                _telemetryNotifier.Start(application);
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("startup.telemetry", ex);
                StartupFail("telemetry", DiagReason.Telemetryload, ex);
            }

            // One run-level verdict: whether the load was clean.
            if (_startupFailed > 0)
            {
                // Startup still returns Succeeded when some stages failed. This single
                // partial-failure record is the only summary of that outcome.
                Diag.Error("startup", "partial", DiagReason.Partialfailure);
            }

            return Result.Succeeded;
        }

        private static string LicenseStore_Folder() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garvavel");

        /// <summary>Toggles the MCP bridge from Settings; persists the choice and starts/stops live.</summary>
        internal static void SetMcpBridge(bool on)
        {
            var cfg = GarvavelConfig.Load();
            // The config is saved only when the value actually changes. The live bridge is started
            // or stopped either way, and nothing happens when no instance or bridge exists.
            if (cfg.McpBridgeEnabled != on) { cfg.McpBridgeEnabled = on; cfg.Save(); }
            if (on) _instance?._mcpBridge?.Start();
            else _instance?._mcpBridge?.Stop();
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Unsubscribed first, so no theme event is dispatched to a control
            // that is already half pulled down.
            try { application.ThemeChanged -= OnThemeChanged; } catch { }
            if (_tabSwitcher is not null)
            {
                try
                {
                    application.SelectionChanged -= _tabSwitcher.OnSelectionChanged;
                    _tabSwitcher.Detach();
                }
                catch { }
                _tabSwitcher = null;
            }
            _app = null;
            if (_reloadHandler is not null)
            {
                // This unsubscribe is not wrapped in a try, unlike the others. An exception here
                // leaves the remaining subsystems below it running.
                application.ControlledApplication.DocumentChanged -= _reloadHandler.OnDocumentChanged;
                _reloadHandler = null;
            }
            if (_telemetryNotifier is not null)
            {
                try { _telemetryNotifier.Stop(); } catch { }
                _telemetryNotifier = null;
            }
            if (_updateNotifier is not null)
            {
                try { _updateNotifier.Stop(); } catch { }
                _updateNotifier = null;
            }
            try { SolrivelHost.OnShutdown(); } catch { }
            if (_mcpBridge is not null)
            {
                try { _mcpBridge.Stop(); } catch { }
                _mcpBridge = null;
            }
            _instance = null;
            // The diagnostics host and telemetry run for the whole session, not
            // per document - shut them down last.
            try { DiagnosticsHost.Shutdown(); } catch { }
            try { TelemetryService.Shutdown(); } catch { }
            return Result.Succeeded;
        }

        // Wraps each line in a right-to-left embedding so ribbon text reads
        // correctly when the UI language is right-to-left.
        private static string Rtl(string s)
        {
            // U+202B opens a right-to-left embedding and U+202C closes it. Each line is wrapped on
            // its own, because an embedding does not carry across a line break in the ribbon
            // label.
            if (!L.IsRtl || string.IsNullOrEmpty(s)) return s;
            string e = '\u202B'.ToString();
            string pop = '\u202C'.ToString();
            string[] lines = s.Split('\n');
            for (int i = 0; i < lines.Length; i++) lines[i] = e + lines[i] + pop;
            return string.Join("\n", lines);
        }

        // --- Theme-aware icons: the same icon, resolved per current theme. ---
        private static string _assemblyDir = "";
        private static readonly Dictionary<string, string> IconById = new();

        private static readonly List<(SplitButton Split, PushButton Face)> ToolSplits = new();

        /// <summary>Re-applies every Garvavel ribbon icon for the current theme
        /// (dark + light come from Revit's UIThemeManager, not the OS shell).</summary>
        private static void OnThemeChanged(object? sender, ThemeChangedEventArgs e) => RefreshRibbonIcons();

        internal static void RefreshRibbonIcons()
        {
            var app = _app;
            // _app is null before startup subscribes and after shutdown. A late theme event then
            // does nothing.
            if (app is null) return;
            int n = 0;
            try
            {
                foreach (RibbonPanel panel in app.GetRibbonPanels(TabName))
                    foreach (RibbonItem item in panel.GetItems())
                    {
                        // Children of pulldowns, which includes split buttons, are walked one by
                        // one, because the container item is not itself registered in IconById.
                        if (item is PulldownButton pd)
                            foreach (PushButton child in pd.GetItems()) n += SetIcon(child);
                        else n += SetIcon(item);
                    }
            }
            catch (Exception ex) { GarvavelLog.Exception("ribbon.theme", ex); }
            // Split faces and the account control are synced after the per-button icons, so they
            // copy the icons that have just been reloaded.
            RefreshToolSplits();
            RefreshAccountButton();
            GarvavelLog.Write("ribbon.theme", "theme=" + Theme() + " icons=" + n);
        }

        private void AddToolSplit(
            RibbonPanel panel,
            string splitId,
            PushButtonData action,
            PushButtonData restore)
        {
            try
            {
                // The split starts with the action's label. RefreshToolSplit then makes the action
                // the visible face.
                var split = (SplitButton)panel.AddItem(new SplitButtonData(splitId, action.Text));
                split.IsSynchronizedWithCurrentItem = false;
                PushButton face = split.AddPushButton(action);
                split.AddPushButton(restore); // second face, still reachable in place
                ToolSplits.Add((split, face));
                RefreshToolSplit(split, face);
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("startup.toolSplit." + splitId, ex);
                // If the split cannot be created, the action and restore buttons are added as
                // plain buttons. Each is attempted on its own, so one failure does not hide the
                // other.
                try { panel.AddItem(action); }
                catch (Exception itemEx) { StartupFail("tool_" + action.Name, DiagReason.Mcprequesttimeout, itemEx); }
                try { panel.AddItem(restore); }
                catch (Exception itemEx) { StartupFail("tool_" + restore.Name, DiagReason.Mcprequesttimeout, itemEx); }
            }
        }

        /// <summary>Keeps every folded tool on its primary action while keeping
        /// both actions reachable through one closed ribbon surface.</summary>
        private static void RefreshToolSplits()
        {
            foreach (var toolSplit in ToolSplits)
            {
                SplitButton split = toolSplit.Split;
                PushButton face = toolSplit.Face;
                RefreshToolSplit(split, face);
            }
        }

        private static void RefreshToolSplit(SplitButton split, PushButton face)
        {
            try
            {
                // The split copies its face's text, tooltip and images so the closed split looks
                // exactly like the primary action, even after icons are reloaded for a theme
                // change.
                split.ItemText = face.ItemText;
                split.ToolTip = face.ToolTip;
                split.LargeImage = face.LargeImage;
                split.Image = face.Image;
                // Changing CurrentButton only takes effect while synchronisation is on. It is
                // switched on just for this assignment and always turned back off in the finally
                // block, so clicking the restore face never replaces the primary action as the
                // split's face.
                split.IsSynchronizedWithCurrentItem = true;
                try { split.CurrentButton = face; }
                finally { split.IsSynchronizedWithCurrentItem = false; }
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("ribbon.toolSplit." + split.Name, ex);
            }
        }

        private static int SetIcon(RibbonItem item)
        {
            // Only buttons registered through IconById are touched. The return value, 1 or 0,
            // feeds the icon count that gets logged.
            if (item is not RibbonButton b || !IconById.TryGetValue(item.Name, out var file)) return 0;
            b.LargeImage = LoadIcon(_assemblyDir, file + ".png");
            b.Image = LoadIcon(_assemblyDir, file + "-16.png");
            return 1;
        }

        /// <summary>One account control: unsigned state can start sign-in; a
        /// server-backed session exposes an additional explicit sign-out face.</summary>
        internal static void RefreshAccountButton()
        {
            var btn = _signInButton;
            // Does nothing when no sign-in button was created. This covers both a failed brand
            // panel and a call before startup has built the ribbon.
            if (btn is null) return;
            try
            {
                // Only a stored entitlement with IsV2 counts as signed in. A missing entitlement
                // or any other kind leaves the unsigned label and keeps sign-out disabled.
                bool signedIn = EntitlementStore.LoadAny()?.IsV2 == true;
                string key = signedIn ? "ribbon.signedIn" : "ribbon.signin";
                string icon = signedIn ? "signed-in" : "signin";
                btn.ItemText = Rtl(L.T(key));
                btn.ToolTip = Rtl(L.T(key + ".tip"));
                btn.LargeImage = LoadIcon(_assemblyDir, icon + ".png");
                btn.Image = LoadIcon(_assemblyDir, icon + "-16.png");
                // Sign-out is disabled rather than removed, so the split keeps a stable set of
                // items across sign-in changes.
                if (_signOutButton is not null) _signOutButton.Enabled = signedIn;
                var account = _account;
                if (account is not null)
                {
                    account.ItemText = btn.ItemText;
                    account.ToolTip = btn.ToolTip;
                    account.LargeImage = btn.LargeImage;
                    account.Image = btn.Image;
                    // The same synchronisation toggle as the tool splits: the sign-in button is
                    // forced back to the front, and synchronisation is switched off again even if
                    // that assignment throws.
                    account.IsSynchronizedWithCurrentItem = true;
                    try { account.CurrentButton = btn; }
                    finally { account.IsSynchronizedWithCurrentItem = false; }
                }
                GarvavelLog.Write("ribbon.account", "signedIn=" + signedIn + " theme=" + Theme());
            }
            catch (Exception ex) { GarvavelLog.Exception("ribbon.account", ex); }
        }

        private static PushButtonData MakePush(string assemblyPath, string assemblyDir,
            string id, string labelKey, string command, string icon)
        {
            // Record the base icon name for later theme-aware re-application.
            IconById[id] = icon;
            // The command class name is built from the Commands namespace plus the type name.
            // Renaming or moving a command class therefore breaks its button.
            var data = new PushButtonData(id, Rtl(L.T(labelKey)), assemblyPath, "Garvavel.Revit2024.Commands." + command)
            {
                ToolTip = Rtl(L.T(labelKey + ".tip")),
                LargeImage = LoadIcon(assemblyDir, icon + ".png"),
                Image = LoadIcon(assemblyDir, icon + "-16.png"),
            };
            return data;
        }

        /// <summary>Current Revit UI theme: "dark" or "light".</summary>
        private static string Theme()
        {
            try { return UIThemeManager.CurrentTheme == UITheme.Dark ? "dark" : "light"; }
            catch { return "light"; }
        }

        /// <summary>Theme-matching icon (crisp at 16px/32px), falling back to the neutral file.</summary>
        private static ImageSource? LoadIcon(string dir, string file)
        {
            string th = Theme();
            // "icon-16.png" -> "icon-dark-16.png"; "icon.png" -> "icon-dark.png"
            string tinted = file.EndsWith("-16.png")
                ? file.Substring(0, file.Length - "-16.png".Length) + "-" + th + "-16.png"
                : file.Substring(0, file.Length - ".png".Length) + "-" + th + ".png";
            return LoadImage(dir, tinted) ?? LoadImage(dir, file);
        }

        private static ImageSource? LoadImage(string dir, string file)
        {
            try
            {
                string path = Path.Combine(dir, "Icons", file);
                if (!File.Exists(path)) return null;
                var raw = new BitmapImage();
                raw.BeginInit();
                raw.CacheOption = BitmapCacheOption.OnLoad;
                raw.UriSource = new Uri(path, UriKind.Absolute);
                raw.EndInit();
                // Freezing makes the image immutable and usable from any thread. The OnLoad cache
                // option reads the file fully during EndInit, so the icon file is not held open
                // afterwards.
                raw.Freeze();

                // The 0.5 tolerance accepts files whose stored DPI is rounded, such as 96.012.
                // Anything else is rebuilt, because Revit sizes a bitmap by its DPI and would
                // otherwise draw a 32px image at another size.
                if (Math.Abs(raw.DpiX - 96.0) < 0.5 && Math.Abs(raw.DpiY - 96.0) < 0.5)
                    return raw; // PNG already describes its 16pt/32pt button geometry at 96 DPI.

                // Rebuild the same pixels at 96 DPI so Revit does not rescale
                // them a second time, then hand it an immutable source.
                var normalized = new FormatConvertedBitmap(
                    raw, PixelFormats.Bgra32, null, 0);
                // Each Bgra32 pixel is 4 bytes. A 32x32 icon gives a stride of 128 and a 4096-byte
                // buffer.
                int stride = normalized.PixelWidth * 4;
                byte[] pixels = new byte[stride * normalized.PixelHeight];
                normalized.CopyPixels(pixels, stride, 0);
                var source = BitmapSource.Create(
                    normalized.PixelWidth, normalized.PixelHeight, 96.0, 96.0,
                    PixelFormats.Bgra32, null, pixels, stride);
                source.Freeze();
                return source;
            }
            catch { return null; }
        }
    }
}
