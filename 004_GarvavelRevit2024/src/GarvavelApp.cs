/*
 * Revit external application that builds the add-in's ribbon tab on startup (brand/account, DWG
 * tools, Solrivel and office panels) and hooks theme, selection and document-change handlers, then
 * unhooks and stops them on shutdown. Each startup stage runs in its own try block, and failures
 * are counted through StartupFail so one broken stage does not stop the rest. Static fields keep
 * the application, the icon map, the tool splits and the account buttons. RefreshRibbonIcons and
 * RefreshAccountButton use them to reapply themed icons and sign-in state long after OnStartup
 * returns. Icons come through LoadIcon, which prefers a -dark or -light file and rescales to 96
 * DPI.
 */
using System.IO;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Fonts;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;
using Garvavel.Core.State;
using Garvavel.Core.Dwg;
using Garvavel.Core.Telemetry;
using Garvavel.Core.Updates;
using Garvavel.Revit2024.Events;
using Garvavel.Revit2024.Mcp;
using Garvavel.Revit2024.Telemetry;
using Garvavel.Revit2024.Updater;
using Garvavel.Revit2024.Solrivel;

namespace Garvavel.Revit2024;

/// <summary>
/// Entry point for the Garvavel add-in. Wires together the ribbon tab,
/// DWG-reload handler, update notifier, and Solrivel/license machinery.
/// </summary>
public class GarvavelApp : IExternalApplication
{
    /// <summary>
    /// Also used as the folder name under ApplicationData in LicenseStore_Folder, so changing it
    /// moves the session marker and makes the next startup count as a first session.
    /// </summary>
    private const string TabName = "Garvavel";

    /// <summary>
    /// Handler objects are created in OnStartup and released in OnShutdown; each stays null if its
    /// startup stage failed, and shutdown skips null ones.
    /// </summary>
    private DwgReloadHandler? _reloadHandler;
    private UpdateNotifier? _updateNotifier;
    private TelemetryNotifier? _telemetryNotifier;
    private McpBridge? _mcpBridge;
    private DwgSelectionTabSwitcher? _tabSwitcher;
    /// <summary>
    /// Lets the static SetMcpBridge reach the bridge; while it is null (before the bridge stage or
    /// after shutdown) that method only saves the setting.
    /// </summary>
    private static GarvavelApp? _instance;
    /// <summary>
    /// Stays empty until the brand panel stage assigns it; SetIcon and RefreshAccountButton load
    /// icons relative to this folder.
    /// </summary>
    private static string _assemblyDir = "";
    /// <summary>
    /// Maps a button id to its icon base name, filled by MakePush and by the language button;
    /// SetIcon only re-themes buttons whose id is found here.
    /// </summary>
    private static readonly Dictionary<string, string> IconById = new();
    /// <summary>
    /// Each successfully built tool split is paired with its action button, whose text and images
    /// the split face copies on every refresh.
    /// </summary>
    private static readonly List<(SplitButton Split, PushButton Face)> ToolSplits = new();

    /// <summary>
    /// Counts failed stages of one OnStartup; a nonzero count triggers the single "partial"
    /// diagnostic at the end.
    /// </summary>
    private int _startupFailed;
    private static PushButton? _signInButton;
    private static SplitButton? _account;
    private static PushButton? _signOutButton;
    private static UIControlledApplication? _app;

    /// <summary>
    /// Every recoverable stage failure goes through here, so the count and the diagnostic record
    /// stay in step.
    /// </summary>
    private void StartupFail(string stage, DiagReason reason, Exception ex)
    {
        _startupFailed++;
        Diag.Error("startup", stage, reason, ex);
    }

    public Result OnStartup(UIControlledApplication application)
    {
        // Reset so a second startup in the same process does not inherit the earlier count.
        _startupFailed = 0;
        var startupSw = System.Diagnostics.Stopwatch.StartNew();
        // Diagnostics first, so a startup crash is itself reportable.
        try { DiagnosticsHost.Install(application, startupSw); } catch { /* never fail startup */ }

        // Each of these steps is independent; a failure is recorded and the next step still runs.
        try { TelemetryService.Reload(); } catch (Exception ex) { StartupFail("telemetry", DiagReason.telemetry_init_failed, ex); }
        try { GarvavelEncodings.EnsureRegistered(); } catch (Exception ex) { StartupFail("encoding", DiagReason.encoding_register_failed, ex); }

        try { InstallChannelDetector.DetectAndCache(typeof(GarvavelApp).Assembly.Location); }
        catch (Exception ex) { StartupFail("channel", DiagReason.channel_detect_failed, ex); }

        try { ShxFontMapWriter.HostRevitVersion = application.ControlledApplication.VersionNumber; }
        catch (Exception ex) { StartupFail("host_version", DiagReason.host_version_failed, ex); }

        // Ribbon text must reflect the saved language before the panel is created below.
        try { L.Set(GarvavelConfig.Load().Language); }
        catch (Exception ex) { StartupFail("language", DiagReason.language_failed, ex); }

        // Every PushButtonData points at this assembly, and Revit resolves the command class names
        // inside it.
        var assemblyPath = Assembly.GetExecutingAssembly().Location;
        var assemblyDir = Path.GetDirectoryName(assemblyPath) ?? "";

        // Tab may already exist after a hot reload — that's fine.
        try { application.CreateRibbonTab(TabName); }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { /* already exists */ }

        // Outer guard for the whole brand panel; a failure creating the panel skips every brand
        // and account button.
        try
        {
        var brandPanel = application.CreateRibbonPanel(TabName, L.T("ribbon.panel.brand"));
        // The language button is built without MakePush, so its icon id is registered by hand here
        // and its label is not passed through Rtl.
        IconById["Garvavel_Language"] = "language";

        var languageButton = new PushButtonData("Garvavel_Language", L.ToggleLabel, assemblyPath, "Garvavel.Revit2024.Commands.LanguageToggleCommand")
        {
            ToolTip = Rtl(L.T("ribbon.language.tip")),
            Image = LoadIcon(assemblyDir, "language-16.png"),
            LargeImage = LoadIcon(assemblyDir, "language.png")
        };

        var about = MakePush(assemblyPath, assemblyDir, "Garvavel_About", "ribbon.about", "AboutCommand", "about");
        var reportIssue = MakePush(assemblyPath, assemblyDir, "Garvavel_ReportIssue", "ribbon.reportIssue", "ReportIssueCommand", "report-issue");
        var settings = MakePush(assemblyPath, assemblyDir, "Garvavel_Settings", "ribbon.settings", "SettingsCommand", "settings");
        var signIn = MakePush(assemblyPath, assemblyDir, "Garvavel_SignIn", "ribbon.signin", "SignInCommand", "signin");
        var activate = MakePush(assemblyPath, assemblyDir, "Garvavel_OfflineActivation", "ribbon.offline", "OfflineActivationCommand", "offline");
        var signOutBtn = MakePush(assemblyPath, assemblyDir, "Garvavel_SignOut", "ribbon.signout", "SignOutCommand", "signout");

        // Account buttons go into one split; if the host rejects it, they are added one by one.
        try
        {
            var split = (SplitButton)brandPanel.AddItem(new SplitButtonData("Garvavel_Account", Rtl(L.T("ribbon.account"))));
            // Keeps the split face from switching to whichever item was last clicked;
            // RefreshAccountButton sets the face explicitly.
            split.IsSynchronizedWithCurrentItem = false;
            _signInButton = split.AddPushButton(signIn);
            _account = split;
            split.AddPushButton(activate);
            _signOutButton = split.AddPushButton(signOutBtn);
        }
        catch (Exception exAccount)
        {
            // Fallback adds the three account buttons as plain panel items, each in its own try so
            // one failure does not block the others; _account stays null, so no split face is
            // refreshed.
            GarvavelLog.Exception("startup.accountSplit", exAccount);
            try { _signInButton = (PushButton)brandPanel.AddItem(signIn); }
            catch (Exception ex) { GarvavelLog.Exception("startup.signInButton", ex); StartupFail("signin_button", DiagReason.ribbon_button_failed, ex); }
            try { brandPanel.AddItem(activate); }
            catch (Exception ex) { GarvavelLog.Exception("startup.offlineButton", ex); StartupFail("offline_button", DiagReason.ribbon_button_failed, ex); }
            try { _signOutButton = (PushButton)brandPanel.AddItem(signOutBtn); }
            catch (Exception ex) { GarvavelLog.Exception("startup.signOutButton", ex); }
        }
        // Assigned before RefreshAccountButton, which loads its icons from this folder.
        _assemblyDir = assemblyDir;
        // Sets the initial label, icon and sign-out state from the stored entitlement.
        RefreshAccountButton();

        try
        {
            // Two stacks of two: language with settings, about with report issue.
            brandPanel.AddStackedItems(languageButton, settings);
            brandPanel.AddStackedItems(about, reportIssue);
        }
        catch (Exception exBrandStack)
        {
            GarvavelLog.Exception("startup.brandStack", exBrandStack);
            try
            {
                brandPanel.AddItem(languageButton);
                brandPanel.AddItem(settings);
                brandPanel.AddItem(about);
                brandPanel.AddItem(reportIssue);
            }
            catch (Exception ex) { StartupFail("brand_stack_fallback", DiagReason.ribbon_stack_failed, ex); }
            // Recorded even when the one-by-one fallback succeeded, so the buttons still appear
            // but startup is reported as partial.
            StartupFail("brand_stack", DiagReason.ribbon_stack_failed, exBrandStack);
        }
        }
        catch (Exception exBrand)
        {
            GarvavelLog.Exception("startup.brandPanel", exBrand);
            StartupFail("brand_panel", DiagReason.ribbon_panel_failed, exBrand);
        }

        try
        {
        // Each AddToolSplit pairs an action with the command that undoes it; a split that fails
        // falls back to two plain buttons inside AddToolSplit.
        var dwg = application.CreateRibbonPanel(TabName, L.T("ribbon.panel.dwg"));
        AddToolSplit(dwg, "Garvavel_FixTextSplit",
            MakePush(assemblyPath, assemblyDir, "Garvavel_FixGibberish", "ribbon.fixText", "FixGibberishCommand", "fix-text"),
            MakePush(assemblyPath, assemblyDir, "Garvavel_RestoreToOriginal", "ribbon.restore", "RestoreToOriginalCommand", "restore-original"));

        AddToolSplit(dwg, "Garvavel_CtbSplit",
            MakePush(assemblyPath, assemblyDir, "Garvavel_ApplyCtb", "ribbon.applyCtb", "ApplyCtbCommand", "apply-ctb"),
            MakePush(assemblyPath, assemblyDir, "Garvavel_RestoreCtb", "ribbon.restoreCtb", "RestoreCtbCommand", "restore-ctb"));

        AddToolSplit(dwg, "Garvavel_XrefSplit",
            MakePush(assemblyPath, assemblyDir, "Garvavel_XrefEdit", "ribbon.xrefEdit", "XrefEditCommand", "xref-edit"),
            MakePush(assemblyPath, assemblyDir, "Garvavel_RestoreXref", "ribbon.restoreXref", "RestoreXrefEditsCommand", "restore-xref"));

        AddToolSplit(dwg, "Garvavel_LayersSplit",
            MakePush(assemblyPath, assemblyDir, "Garvavel_LayerEdit", "ribbon.layerEdit", "LayerEditCommand", "layer-edit"),
            MakePush(assemblyPath, assemblyDir, "Garvavel_RestoreLayers", "ribbon.restoreLayers", "RestoreLayerEditsCommand", "restore-layers"));
        }
        catch (Exception exTools)
        {
            GarvavelLog.Exception("startup.toolsPanel", exTools);
            StartupFail("tools_panel", DiagReason.ribbon_panel_failed, exTools);
        }

        try
        {
        // Each single-button panel has its own guard so a failure here leaves the other panels in
        // place.
        var solrivelPanel = application.CreateRibbonPanel(TabName, L.T("ribbon.panel.solrivel"));
        solrivelPanel.AddItem(MakePush(assemblyPath, assemblyDir, "Garvavel_Solrivel", "ribbon.solrivel", "SolrivelCommand", "solrivel"));
        }
        catch (Exception exSolrivel)
        {
            GarvavelLog.Exception("startup.solrivelPanel", exSolrivel);
            StartupFail("solrivel_panel", DiagReason.ribbon_panel_failed, exSolrivel);
        }

        try
        {
        var officePanel = application.CreateRibbonPanel(TabName, L.T("ribbon.panel.office"));
        officePanel.AddItem(MakePush(assemblyPath, assemblyDir, "Garvavel_VitOffice", "ribbon.office", "VitOfficeCommand", "vitoffice-ribbon"));
        }
        catch (Exception exOffice)
        {
            GarvavelLog.Exception("startup.officePanel", exOffice);
            StartupFail("office_panel", DiagReason.ribbon_panel_failed, exOffice);
        }

        // Icons are reloaded whenever Revit switches between light and dark theme.
        try
        {
            // _app is stored before subscribing; RefreshRibbonIcons does nothing while it is null.
            _app = application;
            application.ThemeChanged += OnThemeChanged;
        }
        catch (Exception exTheme)
        {
            GarvavelLog.Exception("startup.themeChanged", exTheme);
        }

        try
        {
            // On failure the switcher is cleared so OnShutdown skips unsubscribing it.
            _tabSwitcher = new DwgSelectionTabSwitcher(application, TabName);
            application.SelectionChanged += _tabSwitcher.OnSelectionChanged;
        }
        catch (Exception exTab)
        {
            GarvavelLog.Exception("startup.dwgSelectTab", exTab);
            _tabSwitcher = null;
        }

        try
        {
            // The only stage that rethrows: a failure here ends OnStartup with the exception, and
            // the update notifier, license, bridge and telemetry stages never run.
            _reloadHandler = new DwgReloadHandler();
            _reloadHandler.Register();
            application.ControlledApplication.DocumentChanged += _reloadHandler.OnDocumentChanged;
        }
        catch (Exception ex)
        {
            StartupFail("reload_handler", DiagReason.subscribe_failed, ex);
            throw;
        }

        try
        {
            _updateNotifier = new UpdateNotifier();
            _updateNotifier.Start(application);
        }
        catch (Exception ex)
        {
            GarvavelLog.Exception("startup.updateNotifier", ex);
            StartupFail("update_notifier", DiagReason.updater_start_failed, ex);
        }

        // License refresh and lease renewal are started in the background and are not awaited
        // here.
        try { LicenseManager.BeginBackgroundRefresh(); }
        catch (Exception ex) { GarvavelLog.Exception("startup.licenseRefresh", ex); StartupFail("license_refresh", DiagReason.license_refresh_failed, ex); }

        try { Garvavel.Core.Licensing.Server.ServerLicenseSource.BeginLeaseRenewal(); }
        catch (Exception ex) { GarvavelLog.Exception("startup.leaseRenewal", ex); StartupFail("lease_renewal", DiagReason.lease_start_failed, ex); }

        try
        {
            // Set before the bridge is built so SetMcpBridge can reach it as soon as it exists.
            _instance = this;
            _mcpBridge = new McpBridge();
            // Prepare always runs; Start runs only when the saved setting is on, and SetMcpBridge
            // can start it later.
            _mcpBridge.Prepare();
            // A user who has switched it on gets the server as part of startup.
            if (GarvavelConfig.Load().McpBridgeEnabled) _mcpBridge.Start();
        }
        catch (Exception ex) { GarvavelLog.Exception("startup.mcpBridge", ex); StartupFail("mcp_bridge", DiagReason.mcp_start_failed, ex); }

        try
        {
            // The service is passed as a getter so it is read at use time, not captured now.
            SolrivelTelemetry.Instance.Attach(() => TelemetryService.Instance, TelemetryService.ConsentOn);
        }
        catch (Exception ex) { GarvavelLog.Exception("startup.solrivelTelemetry", ex); }

        try { SolrivelHost.OnStartup(application); }
        catch (Exception ex) { GarvavelLog.Exception("startup.solrivelHost", ex); }

        try
        {
            // A first session is any startup without the marker file; if writing it fails, the
            // next startup again counts as first.
            var firstSession = !File.Exists(Path.Combine(LicenseStore_Folder(), "session.touched"));
            if (firstSession)
            {
                try
                {
                    Directory.CreateDirectory(LicenseStore_Folder());
                    File.WriteAllText(Path.Combine(LicenseStore_Folder(), "session.touched"), DateTime.UtcNow.ToString("o"));
                }
                catch { /* best effort */ }
            }

            // Entry events wait until the first-use notice has been shown.
            if (GarvavelConfig.Load().TelemetryNoticeShown)
            {
                // "install" is sent only for a first session and only once the notice has been
                // shown; otherwise DeferStartup receives the flag, because the marker file is
                // already written and cannot report it later.
                if (firstSession) TelemetryService.Track("install");
                TelemetryService.Track("session_start", "is_first_session", firstSession);
                DiagnosticsHost.SendSnapshot();
            }
            else
            {
                TelemetryService.DeferStartup(firstSession);
            }

            // Runs in both branches, after the entry events have been sent or deferred.
            _telemetryNotifier = new TelemetryNotifier();
            _telemetryNotifier.Start(application);
        }
        catch (Exception ex) { GarvavelLog.Exception("startup.telemetry", ex); StartupFail("telemetry", DiagReason.telemetry_init_failed, ex); }

        // One summary event in addition to the per-stage errors already recorded.
        if (_startupFailed > 0)
            Diag.Error("startup", "partial", DiagReason.startup_partial, null);

        // Reports success even after partial failures; only a reload-handler failure escapes as an
        // exception.
        return Result.Succeeded;
    }

    /// <summary>
    /// The folder is only created when the session marker is first written.
    /// </summary>
    private static string LicenseStore_Folder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), TabName);

    /// <summary>Settings-page toggle; persists, then starts or stops the bridge.</summary>
    internal static void SetMcpBridge(bool on)
    {
        // Saves only when the value changes, but the start or stop call is made every time.
        var cfg = GarvavelConfig.Load();
        if (cfg.McpBridgeEnabled != on) { cfg.McpBridgeEnabled = on; cfg.Save(); }
        if (on) _instance?._mcpBridge?.Start(); else _instance?._mcpBridge?.Stop();
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        // Each unsubscribe and stop is guarded so a torn-down host cannot abort the rest of
        // shutdown.
        try { application.ThemeChanged -= OnThemeChanged; } catch { /* host already torn down */ }
        if (_tabSwitcher is not null)
        {
            try
            {
                application.SelectionChanged -= _tabSwitcher.OnSelectionChanged;
                _tabSwitcher.Detach();
            }
            catch { /* host already torn down */ }
            _tabSwitcher = null;
        }
        // Cleared so later RefreshRibbonIcons calls return at once.
        _app = null;
        if (_reloadHandler is not null)
        {
            // Removes the same handler instance that OnStartup added.
            application.ControlledApplication.DocumentChanged -= _reloadHandler.OnDocumentChanged;
            _reloadHandler = null;
        }
        if (_telemetryNotifier is not null)
        {
            try { _telemetryNotifier.Stop(); } catch { /* host already torn down */ }
            _telemetryNotifier = null;
        }
        if (_updateNotifier is not null)
        {
            try { _updateNotifier.Stop(); } catch { /* host already torn down */ }
            _updateNotifier = null;
        }
        try { SolrivelHost.OnShutdown(); } catch { /* host already torn down */ }
        if (_mcpBridge is not null)
        {
            try { _mcpBridge.Stop(); } catch { /* host already torn down */ }
            _mcpBridge = null;
        }
        // From here SetMcpBridge no longer reaches the stopped bridge.
        _instance = null;
        try { DiagnosticsHost.Shutdown(); } catch { /* host already torn down */ }
        try { TelemetryService.Shutdown(); } catch { /* never block shutdown */ }
        return Result.Succeeded;
    }

    /// <summary>
    /// Wraps each line in explicit RLE/PDF marks so right-to-left languages
    /// run right-to-left in the ribbon and tooltips; multi-line tooltips keep per-line alignment.
    /// </summary>
    private static string Rtl(string s)
    {
        // Text passes through unchanged when the language is not right-to-left, or when it is null
        // or empty.
        if (!L.IsRtl || string.IsNullOrEmpty(s)) return s;
        const string rle = "\u202B";
        const string pdf = "\u202C";
        // Each line gets its own marks, so "A\nB" becomes RLE+"A"+PDF, a newline, then
        // RLE+"B"+PDF.
        var lines = s.Split('\n');
        for (int i = 0; i < lines.Length; i++)
            lines[i] = rle + lines[i] + pdf;
        return string.Join("\n", lines);
    }

    private static void OnThemeChanged(object? sender, ThemeChangedEventArgs e) => RefreshRibbonIcons();

    /// <summary>
    /// Reloads the themed icons of every button on the tab, then refreshes the tool splits
    /// and the account button.
    /// </summary>
    internal static void RefreshRibbonIcons()
    {
        // Read once into a local so the whole refresh uses one application reference.
        var app = _app;
        if (app is null) return;

        // Number of buttons whose icons were reloaded, written to the log at the end.
        int rebound = 0;
        try
        {
            foreach (var panel in app.GetRibbonPanels(TabName))
            {
                foreach (var ri in panel.GetItems())
                {
                    // Split buttons are pulldowns, so their children are re-themed here and the
                    // split face itself is refreshed afterwards by RefreshToolSplits and
                    // RefreshAccountButton.
                    if (ri is PulldownButton pd)
                    {
                        foreach (var child in pd.GetItems()) rebound += SetIcon(child);
                    }
                    else rebound += SetIcon(ri);
                }
            }
        }
        catch (Exception ex)
        {
            GarvavelLog.Exception("ribbon.theme", ex);
        }

        // Runs even if the panel walk threw, so split faces and the account button are still
        // updated.
        RefreshToolSplits();
        RefreshAccountButton();
        GarvavelLog.Write("ribbon.theme", "theme=" + Theme() + " icons=" + rebound);
    }

    /// <summary>
    /// Builds an action/restore split whose face always shows the action button.
    /// </summary>
    private void AddToolSplit(RibbonPanel panel, string splitId, PushButtonData action, PushButtonData restore)
    {
        try
        {
            // The split starts with the action's text; RefreshToolSplit then copies the rest of
            // the face.
            var split = (SplitButton)panel.AddItem(new SplitButtonData(splitId, action.Text));
            split.IsSynchronizedWithCurrentItem = false;
            var face = split.AddPushButton(action);
            split.AddPushButton(restore);
            // Recorded only after both buttons were added, so every entry has a real split and
            // face.
            ToolSplits.Add((split, face));
            RefreshToolSplit(split, face);
        }
        catch (Exception ex)
        {
            GarvavelLog.Exception("startup.toolSplit." + splitId, ex);
            // Fallback buttons are not recorded in ToolSplits; theme changes reach them only
            // through SetIcon.
            try { panel.AddItem(action); } catch (Exception ex2) { StartupFail("tool_" + action.Name, DiagReason.ribbon_button_failed, ex2); }
            try { panel.AddItem(restore); } catch (Exception ex2) { StartupFail("tool_" + restore.Name, DiagReason.ribbon_button_failed, ex2); }
        }
    }

    private static void RefreshToolSplits()
    {
        foreach (var (split, face) in ToolSplits) RefreshToolSplit(split, face);
    }

    /// <summary>
    /// Copies the face button's text, tooltip and images onto the split. Synchronization is
    /// switched on only while CurrentButton is set, and the finally block switches it off again
    /// even if that assignment throws, so later clicks on the restore item do not take over the
    /// face.
    /// </summary>
    private static void RefreshToolSplit(SplitButton split, PushButton face)
    {
        try
        {
            split.ItemText = face.ItemText;
            split.ToolTip = face.ToolTip;
            split.LargeImage = face.LargeImage;
            split.Image = face.Image;
            split.IsSynchronizedWithCurrentItem = true;
            try { split.CurrentButton = face; }
            finally { split.IsSynchronizedWithCurrentItem = false; }
        }
        catch (Exception ex)
        {
            GarvavelLog.Exception("ribbon.toolSplit." + split.Name, ex);
        }
    }

    /// <summary>
    /// Returns 1 when icons were replaced and 0 for non-buttons or ids missing from IconById; for
    /// example "Garvavel_About" maps to "about", and the themed about.png and about-16.png are
    /// loaded.
    /// </summary>
    private static int SetIcon(RibbonItem item)
    {
        if (item is not RibbonButton btn || !IconById.TryGetValue(item.Name, out var icon)) return 0;
        btn.LargeImage = LoadIcon(_assemblyDir, icon + ".png");
        btn.Image = LoadIcon(_assemblyDir, icon + "-16.png");
        return 1;
    }

    /// <summary>
    /// Account button tracks the stored entitlement: label, tooltip and icon switch
    /// between signed out and signed in.
    /// </summary>
    internal static void RefreshAccountButton()
    {
        // Null when the sign-in button could not be added at startup; nothing is refreshed then.
        var button = _signInButton;
        if (button is null) return;
        try
        {
            var entitlement = Garvavel.Core.Licensing.Server.EntitlementStore.LoadAny();
            // Counts as signed in only when an entitlement exists and is V2; a null entitlement
            // means signed out.
            bool signedIn = entitlement?.IsV2 == true;

            // Signed out uses "ribbon.signin" and "ribbon.signin.tip" with signin.png and
            // signin-16.png; signed in uses the "ribbon.signedIn" keys and signed-in icons.
            string label = signedIn ? "ribbon.signedIn" : "ribbon.signin";
            string icon = signedIn ? "signed-in" : "signin";

            button.ItemText = Rtl(L.T(label));
            button.ToolTip = Rtl(L.T(label + ".tip"));
            button.LargeImage = LoadIcon(_assemblyDir, icon + ".png");
            button.Image = LoadIcon(_assemblyDir, icon + "-16.png");

            // Sign-out only has a target while a stored entitlement exists.
            if (_signOutButton is not null) _signOutButton.Enabled = signedIn;

            // The split shows its own face; copy the account button onto it.
            var account = _account;
            // The split face is refreshed the same way as a tool split, switching synchronization
            // on only while CurrentButton is set.
            if (account is not null)
            {
                account.ItemText = button.ItemText;
                account.ToolTip = button.ToolTip;
                account.LargeImage = button.LargeImage;
                account.Image = button.Image;
                account.IsSynchronizedWithCurrentItem = true;
                try { account.CurrentButton = button; }
                finally { account.IsSynchronizedWithCurrentItem = false; }
            }
            GarvavelLog.Write("ribbon.account", "signedIn=" + signedIn + " theme=" + Theme());
        }
        catch (Exception ex)
        {
            GarvavelLog.Exception("ribbon.account", ex);
        }
    }

    /// <summary>
    /// Registers the icon name for later re-theming and points the button at the command class of
    /// that name in the Commands namespace.
    /// </summary>
    private static PushButtonData MakePush(string assemblyPath, string assemblyDir, string id, string labelKey, string command, string icon)
    {
        IconById[id] = icon;
        return new PushButtonData(id, Rtl(L.T(labelKey)), assemblyPath, $"Garvavel.Revit2024.Commands.{command}")
        {
            ToolTip = Rtl(L.T(labelKey + ".tip")),
            LargeImage = LoadIcon(assemblyDir, icon + ".png"),
            Image = LoadIcon(assemblyDir, icon + "-16.png")
        };
    }

    /// <summary>Revit's current theme, light or dark — resolved at call time so an open Revit follows a switch.</summary>
    private static string Theme()
    {
        // Falls back to "light" if the theme cannot be read.
        try { return UIThemeManager.CurrentTheme == UITheme.Dark ? "dark" : "light"; }
        catch { return "light"; }
    }

    /// <summary>
    /// Per-theme icon, by filename: <c>account-dark.png</c> for a dark Revit theme,
    /// <c>account-light.png</c> for a light one. The plain name is the fallback when a
    /// themed variant is missing.
    /// </summary>
    private static ImageSource? LoadIcon(string dir, string file)
    {
        // Every caller passes a name ending in ".png"; the suffix is cut by length, so with a dark
        // theme "about-16.png" becomes "about-dark-16.png" and "about.png" becomes
        // "about-dark.png".
        var theme = Theme();
        var themed = file.EndsWith("-16.png")
            ? file.Substring(0, file.Length - "-16.png".Length) + "-" + theme + "-16.png"
            : file.Substring(0, file.Length - ".png".Length) + "-" + theme + ".png";
        // When the themed file is missing or fails to load, the plain file name is tried.
        return LoadImage(dir, themed) ?? LoadImage(dir, file);
    }

    /// <summary>
    /// Loads an icon from the Icons folder. Images not recorded at 96 DPI are re-encoded
    /// at 96 DPI so WPF does not rescale them.
    /// </summary>
    private static ImageSource? LoadImage(string dir, string file)
    {
        try
        {
            // Icons live in an Icons folder next to the assembly; a missing file returns null.
            var path = Path.Combine(dir, "Icons", file);
            if (!File.Exists(path)) return null;
            var decoded = new BitmapImage();
            decoded.BeginInit();
            // OnLoad decodes the whole file now, so the file is not kept open, and Freeze makes
            // the image immutable and usable from other threads.
            decoded.CacheOption = BitmapCacheOption.OnLoad;
            decoded.UriSource = new Uri(path, UriKind.Absolute);
            decoded.EndInit();
            decoded.Freeze();

            // Within half a dot of 96 on both axes, the decoded image is returned as is.
            if (Math.Abs(decoded.DpiX - 96) < 0.5 && Math.Abs(decoded.DpiY - 96) < 0.5)
                return decoded;

            // Conversion to Bgra32 fixes four bytes per pixel; a 32x32 icon gives a stride of 128
            // and a 4096-byte buffer.
            var bitmap = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                decoded, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int stride = bitmap.PixelWidth * 4;
            var pixels = new byte[stride * bitmap.PixelHeight];
            bitmap.CopyPixels(pixels, stride, 0);
            // The same pixels are wrapped as a 96 DPI bitmap, so it is displayed at its pixel
            // size.
            var normalized = System.Windows.Media.Imaging.BitmapSource.Create(
                bitmap.PixelWidth, bitmap.PixelHeight, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, pixels, stride);
            normalized.Freeze();
            return normalized;
        }
        catch
        {
            // Any decode or conversion failure yields null, so LoadIcon tries the plain file or
            // the button is left without that image.
            return null;
        }
    }
}
