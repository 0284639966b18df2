using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Windows;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Services;
using BusbarPluginV2_R19_R20_R21.Structures;
using BusbarPluginV2_R19_R20_R21.UI;
using BusbarPluginV2_R19_R20_R21.Updaters;
using DB = Autodesk.Revit.DB;
using ItemEvent = Autodesk.Revit.UI.Events;

namespace BusbarPluginV2_R19_R20_R21
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class App : IExternalApplication
    {
        //Ensure Main Page won't appear on Revit start up
        bool _startupPaneClosed = false;

        // Tracks family editor transitions to detect when returning to the project document.
        // Set to true by OnViewActivated when a Family document is activated (enters family editor).
        bool _wasInFamilyEditor = false;

        /// <summary>
        /// Tracks the last known active project document (may differ from ActiveUIDoc
        /// after a family editor round-trip — used by OnIdling to restore busbar highlight).
        /// </summary>
        Document _activeProjectDoc = null;

        // Delayed pane visibility check — prevents instant exit on family editor round-trip.
        // OnViewActivated fires before ActiveUIDocument is updated, so the pane check must
        // survive one or more OnIdling cycles before deciding routing is over.
        DateTime _lastPaneCheck = DateTime.MinValue;
        int      _paneHideCount = 0;
        const int PaneHideThreshold = 5;      // consecutive not-shown checks before exiting
        const int PaneCheckIntervalMs = 300;  // minimum ms between pane checks

        // Highlight polling — runs during routing to detect when the user selects a
        // different busbar in the project tree outside the routing pane.
        DateTime _lastHighlight = DateTime.MinValue;
        const int HighlightIntervalMs = 250;

        // Hide menus that are not allowed during startup
        bool _hideStartupItemsPending = false;

        // Deferred update-prompt display state.
        // Set true by OnApplicationInitialized; the prompt is shown in OnIdling once.
        bool _appInitialized = false;
        bool _updatePromptHandled = false;

        // Timestamp of the last UIElementActivated event on a Revit ribbon item.
        // Used to detect when the user clicks outside Revit (e.g. a form button) while
        // a busbar transaction is in progress, so routing can be exited safely even
        // though OnUIElementActivated may not fire again when they return.
        DateTime _uiClickedAt = DateTime.MinValue;

        // Startup sequence: reference data load, session restore, update check,
        // pane / updater / event registration and ribbon creation.
        // Ribbon visibility changes and the update prompt are deferred to OnIdling.
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // ── Process-wide HTTP settings for all plugin requests. ──
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;
                // These are static ServicePointManager settings, so they apply to every request in
                // the add-in's AppDomain, not only to this plugin's calls. The assignment above
                // replaces the protocol set with TLS 1.2 only, rather than adding it.
                System.Net.ServicePointManager.DefaultConnectionLimit = 20;
                System.Net.ServicePointManager.CheckCertificateRevocationList = false;
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.UseNagleAlgorithm = false;

                // Store Revit context
                RevitContext.UIControlledApp = application;
                RevitContext.Revit_Version = application.ControlledApplication.VersionNumber;
                RevitContext.AddInId = application.ActiveAddInId;

                // Load all reference data (gear icons, manufacturing methods, etc.) from the server.
                try
                {
                    var api = new ApiService();
                    Exception? loadEx = null;
                    bool loadOk = false;

                    // Up to 3 attempts with a 2 s sleep between them. OnStartup is synchronous, so
                    // a server that fails all three times adds 4 s of sleep plus the time of each
                    // failed request to Revit's startup.
                    for (int attempt = 1; attempt <= 3 && !loadOk; attempt++)
                    {
                        try
                        {
                            // GetAwaiter().GetResult() blocks until the task ends and rethrows the
                            // task's own exception rather than an AggregateException, so loadEx
                            // holds the real failure.
                            api.LoadAllDataToMemoryAsync().GetAwaiter().GetResult();
                            loadOk = true;
                        }
                        catch (Exception ex)
                        {
                            loadEx = ex;
                            if (attempt < 3)
                                System.Threading.Thread.Sleep(2000); // wait 2s between retries
                        }
                    }

                    if (!loadOk)
                        throw loadEx!; // signal failure to outer catch for the warning dialog

                    // A server-supplied warning is shown only after a successful load; a failed
                    // load skips this and shows the connection warning instead.
                    if (!string.IsNullOrEmpty(PluginDataStore.IntegrationMappings.Warning))
                        VELVERENDialog.ShowWarning(PluginDataStore.IntegrationMappings.Warning, "Warning");
                }
                catch (Exception connectionEx)
                {
                    VELVERENDialog.ShowWarning(
                        $"Some plugin data could not be loaded from the server.\n" +
                        $"The ribbon may appear empty or have limited functionality.\n" +
                        $"Please check your network connection and restart Revit.\n\nError detail:\n{connectionEx.Message}",
                        "Startup Warning");
                }

                // Load busbar size parameters from JSON
                try { BusbarParameters.Initialize(); }
                catch { }

                // Prepare plugin working folders and reset per-session Revit state.
                try
                {
                    // If InitializeFolders throws, ResetParameterFile is skipped as well, because
                    // both share one try.
                    StorageService.InitializeFolders();
                    SharedParameterService.ResetParameterFile();
                }
                catch (Exception) { }

                // Restore the saved session and load the user's data from the server.
                try
                {
                    // The blocked-email check runs on the stored email before any server call, so
                    // a blocked account never reaches GetPluginUserAsync.
                    var (hasSavedSession, email, password) = StorageService.ReadUserSession();
                    if (hasSavedSession)
                    {
                        // If this email was blocked for the console, it may appear here
                        // through offline session restore. Revoke it before the user can
                        // start APS or load console projects.
                        if (EmailAccessPolicy.IsBlocked(email))
                        {
                            UserContext.Email      = email;
                            UserContext.IsLoggedIn = false;
                            // The saved session is cleared so the next startup does not restore
                            // the blocked email again. UserContext.Email is still set, but
                            // IsLoggedIn stays false.
                            StorageService.ClearUserSession();
                            EmailAccessPolicy.ShowUpdateRequired();
                        }
                        else
                        {
                            var authService = new ApiService();
                            var userData    = authService.GetPluginUserAsync(email).GetAwaiter().GetResult();
                            // This check is repeated on the email the server returns, which can
                            // differ from the stored one. When userData is null, no UserContext
                            // field is set and the saved session is kept.
                            if (userData != null && EmailAccessPolicy.IsBlocked(userData.Email))
                            {
                                UserContext.Email      = userData.Email;
                                UserContext.IsLoggedIn = false;
                                StorageService.ClearUserSession();
                                EmailAccessPolicy.ShowUpdateRequired();
                            }
                            else if (userData != null)
                            {
                                PluginDataStore.PluginUserInfo = userData;
                                UserContext.Email      = userData.Email;
                                UserContext.FullName   = userData.Name;
                                UserContext.IsLoggedIn = true;

                                // Load per-user audit relationships and plugin project assignments.
                                authService.LoadUserMessagesAsync(userData.Id).GetAwaiter().GetResult();
                                // Plugin projects are loaded only when CurrentPluginInfo exists
                                // and its Id parses as an int; otherwise this step is skipped
                                // without a message.
                                if (PluginDataStore.CurrentPluginInfo is { } startupPluginInfo &&
                                    int.TryParse(startupPluginInfo.Id, out int startupPluginId))
                                    authService.LoadPluginProjectsAsync(userData.Id, startupPluginId).GetAwaiter().GetResult();

                                // Add VELVEREN Authority ribbon buttons if user is an authority
                                RibbonManager.AddMissingAuthorityButtons();
                            }
                        }
                    }
                }
                catch (Exception) { }

                // Check for updates.
                //    Non-fatal: if offline, version check is silently skipped.
                try
                {
                    VersionService.CheckVersion();
                    VersionService.CleanOldVersionFiles();
                    UpdateService.BeginStartupCheck();
                }
                catch (Exception) { }

                // Register the Busbar Routing pane (non-fatal)
                try
                {
                    // The external events are created in the same try, after pane registration. If
                    // RegisterDockablePane throws, none of the handlers get an Event and
                    // RegisterExitEvent does not run.
                    application.RegisterDockablePane(
                        BusbarRoutingPane.PaneId,
                        "Busbar Routing",
                        new BusbarRoutingPaneProvider());

                    // Create External Events for dock pane submissions
                    ModularParametersHandler.Event = ExternalEvent.Create(ModularParametersHandler.Instance);
                    BusbarProductPlaceHandler.Event = ExternalEvent.Create(BusbarProductPlaceHandler.Instance);
                    BusbarSwitchBranchHandler.Event = ExternalEvent.Create(BusbarSwitchBranchHandler.Instance);
                    BusbarInsertModuleHandler.Event = ExternalEvent.Create(BusbarInsertModuleHandler.Instance);
                    DrawRouteHandler.Event = ExternalEvent.Create(DrawRouteHandler.Instance);
                    CreateBusbarFilterEventHandler.Event = ExternalEvent.Create(CreateBusbarFilterEventHandler.Instance);
                    SavedProjectsInsertHandler.Event      = ExternalEvent.Create(SavedProjectsInsertHandler.Instance);
                    BusbarQuantityEventHandler.Event      = ExternalEvent.Create(BusbarQuantityEventHandler.Instance);
                    PlaceSupportsEventHandler.Event       = ExternalEvent.Create(PlaceSupportsEventHandler.Instance);
                    TapOfBoxEventHandler.Event            = ExternalEvent.Create(TapOfBoxEventHandler.Instance);
                    CreateBusbarSheetEventHandler.Event   = ExternalEvent.Create(CreateBusbarSheetEventHandler.Instance);
                    DesignShaftEventHandler.Event         = ExternalEvent.Create(DesignShaftEventHandler.Instance);
                    TransitionModuleEventHandler.Event    = ExternalEvent.Create(TransitionModuleEventHandler.Instance);
                    ShowBusbarPropertiesEventHandler.Event = ExternalEvent.Create(ShowBusbarPropertiesEventHandler.Instance);
                    InsertReducerEventHandler.Event       = ExternalEvent.Create(InsertReducerEventHandler.Instance);

                    // Wire exit-routing event so DuctUpdater (core) can fire it without
                    // depending on the UI assembly.
                    RoutingModeManager.RegisterExitEvent();
                }
                catch (Exception) { }

                // Register busbar data tracker and duct placement handler (non-fatal)
                try
                {
                    // If this registration throws, DuctUpdater, RouteUpdater and the OnBeforeReset
                    // hook are all skipped, because they share this try.
                    InstanceUpdater.Register(application.ActiveAddInId);

                    // register the faster duct handler that only tags ducts
                    DuctUpdater.Register(application.ActiveAddInId);
                    RouteUpdater.Register(application.ActiveAddInId);

                    // When a new route starts before the previous one finished, force-end
                    // and write the cached endpoints so the previous duct gets its data
                    // instead of Revit's auto-fused placeholder (a duct with no ductInfo).
                    RouteSession.OnBeforeReset = doc =>
                    {
                        // Order matters: the pending duct is force-ended before its parameters are
                        // finalized and before RAL values are applied. These three steps are not
                        // wrapped here, so an exception from them reaches whoever resets the
                        // session and skips the telemetry row.
                        DuctUpdater.ForceEndIfPending(doc);
                        RouteParameterFinalizer.ApplyAndVerify(doc);
                        RalParameterService.ApplyToCompletedRoute(doc);

                        // Log one "Draw finished" telemetry row for the route that just
                        // finished (i.e. it was never closed via FinalizeRoute). Elapsed
                        // is still measured from the first BPP button click.
                        try
                        {
                            UsageLogService.LogDrawTime(
                                RouteSession.Elapsed,
                                productGroupName: RouteSession.Combo?.ProductGroupName);
                        }
                        catch { }
                    };
                }
                catch (Exception) { }

                // Wire Revit events
                application.ViewActivated     += OnViewActivated;
                application.Idling            += OnIdling;
                application.ControlledApplication.DocumentSynchronizingWithCentral += OnDocumentSynchronizing;
                application.ControlledApplication.DocumentSynchronizedWithCentral  += OnDocumentSynchronized;
                application.ControlledApplication.DocumentOpening                  += OnDocumentOpening;
                application.ControlledApplication.DocumentOpened                   += OnDocumentOpened;
                application.ControlledApplication.DocumentClosing                  += OnDocumentClosing;
                application.ControlledApplication.DocumentClosed                   += OnDocumentClosed;

                // Track ribbon UI element activations — UIElementActivated fires on EVERY
                //    ribbon interaction (any tab click, button click, etc.), which is far more
                //    reliable than DocumentSynchronizingWithCentral for catching "user started
                //    doing something" events. Sets IsDocumentTransitioning synchronously so
                //    enqueued handlers (ModularParametersHandler, DrawRoute) bail immediately
                //    when they run.
                ComponentManager.UIElementActivated += OnUIElementActivated;

                // Create UI (ribbon must exist before login reveals menuItems)
                try
                {
                    // RevitContext.UIControlledApp was assigned near the top of OnStartup, so it
                    // is non-null here unless that assignment itself failed.
                    var ribbonManager = new RibbonManager(RevitContext.UIControlledApp!);
                    ribbonManager.CreateUI();
                }
                catch (Exception uiEx)
                {
                    VELVERENDialog.ShowErrorWithReport(uiEx,
                        $"The ribbon UI could not be created.\n\nError detail:\n{uiEx.Message}",
                        "UI Error", additionalInfo: "RibbonManager.CreateUI",
                        errorCode: "BBP-UI-002");
                }

                // Register ApplicationInitialized handler on the controlled application.
                // Post-startup ribbon work and the update prompt are deferred to OnIdling.
                application.ControlledApplication.ApplicationInitialized += OnApplicationInitialized;

                // Wire event handler: remember the selected combination when the
                // created-combinations combo changes.
                try
                {
                    // Use ActiveComboBoxes which stores the actual combo RibbonItem
                    if (UIContext.ActiveComboBoxes.TryGetValue(
                            "createdBusbarCombinations_btn", out ComboBox? trunkCombo))
                        trunkCombo.CurrentChanged += OnCreateCombinationComboChanged;
                }
                catch (Exception) { }
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex,
                    $"An unexpected error occurred during plugin startup.\n" +
                    $"Revit will continue running but the plugin may not work correctly.\n" +
                    $"Please restart Revit. If the problem persists contact VELVEREN support.\n\n" +
                    $"Error detail:\n{ex.Message}",
                    "Critical Startup Error",
                    additionalInfo: "OnStartup outer catch",
                    errorCode: "BBP-GEN-000");
            }
            // This always returns Succeeded, so Revit keeps the add-in loaded even after the
            // startup failures reported above.
            return Result.Succeeded;
        }

        void OnApplicationInitialized(object? sender, ApplicationInitializedEventArgs e)
        {
            // ApplicationInitialized fires on the CONTROLLED (non-UI) app. Keep this handler
            // UIApplication-free; the deferred OnIdling path owns UI work.
            if (sender is Autodesk.Revit.ApplicationServices.Application controlledApp)
                controlledApp.ApplicationInitialized -= OnApplicationInitialized;

            try
            {
                RevitShortcutService.Apply(RevitContext.Revit_Version);
            }
            catch
            {
                // Shortcut updates are best-effort and must not break startup.
            }

            // Defer ALL post-startup ribbon work to OnIdling, which runs inside the proper
            // UI context once the event pump is idle. This covers:
            //   • HideStartupHiddenItems — ribbon visibility reset after startup
            //   • ShowUpdatePromptIfNeeded — WPF dialog (must not fire inside OnStartup)
            _hideStartupItemsPending = true;
            // Both flags are consumed by OnIdling. _appInitialized gates the update prompt so it
            // never appears before ApplicationInitialized.
            _appInitialized          = true;
        }

        void ShowUpdatePromptIfNeeded(object? sender)
        {
            // Show after OnStartup returns, inside Revit's WPF context.
            // Idempotent: only shows once per session via _updatePromptHandled.
            if (!UpdateService.TryGetStartupOutcome(
                    out var pendingUpdate, out bool canPerformUpdate))
                return;

            // The flag is set only after an outcome is available. While TryGetStartupOutcome
            // returns false, the prompt is retried on every idle tick. Setting it before the
            // dialog means a modal ShowDialog or an exception cannot cause a second prompt.
            _updatePromptHandled = true;   // prevent repeat on subsequent Idling ticks

            try
            {
                // If OnStartup installed new DLLs, show ONE consolidated dialog.
                // The user chose "Update Now...", so don't follow it with a second
                // "update available" prompt for the same version.
                string? installedVersion = UpdateService.StartupInstalledVersion;
                // A null version means nothing was installed at startup. An empty version still
                // shows the message, only without the parenthesised version.
                if (installedVersion != null)
                {
                    VELVERENDialog.ShowSuccess(
                        "A new version of the VELVEREN Busbar Plug-In"
                        + (installedVersion.Length > 0 ? $" ({installedVersion})" : "")
                        + " has been installed.\n\n"
                        + "Please restart Revit to start using it. You can finish your current "
                        + "work first: the new version loads the next time Revit starts.",
                        "Update Installed");
                    return;
                }

                // No prompt appears when there is no pending update or the update cannot be
                // performed.
                if (pendingUpdate == null || !canPerformUpdate) return;

                var form = new UpdateVersionForm(pendingUpdate);

                // Own the window to Revit's main HWND so the dialog appears in front
                // and Revit warns before closing while it is open. Best-effort.
                try
                {
                    // Only OnIdling calls this, and its sender is the UIApplication. If the cast
                    // fails, the form opens without an owner.
                    if (sender is UIApplication uiApp)
                    {
                        var helper = new System.Windows.Interop.WindowInteropHelper(form);
                        helper.Owner = uiApp.MainWindowHandle;
                    }
                }
                catch { }

                form.ShowDialog();
            }
            catch (Exception) { }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            RibbonUIHelpers.ShutdownVideoToolTips();
            try { UpdateService.OnRevitShutdown(); } catch { }
            application.ViewActivated     -= OnViewActivated;
            application.Idling            -= OnIdling;
            application.ControlledApplication.DocumentSynchronizingWithCentral -= OnDocumentSynchronizing;
            application.ControlledApplication.DocumentSynchronizedWithCentral  -= OnDocumentSynchronized;
            application.ControlledApplication.DocumentOpening                  -= OnDocumentOpening;
            application.ControlledApplication.DocumentOpened                   -= OnDocumentOpened;
            application.ControlledApplication.DocumentClosing                  -= OnDocumentClosing;
            application.ControlledApplication.DocumentClosed                   -= OnDocumentClosed;
            // The combo lookup below uses the same key as OnStartup, so the handler is removed
            // only if it could have been attached.
            try { ComponentManager.UIElementActivated -= OnUIElementActivated; } catch { }
            // Unsubscribe combo handler
            if (UIContext.ActiveComboBoxes.TryGetValue(
                    "createdBusbarCombinations_btn", out ComboBox? destroyTrunkCombo))
                destroyTrunkCombo.CurrentChanged -= OnCreateCombinationComboChanged;

            // Unregister the data tracker
            InstanceUpdater.Unregister();

            // Unregister the faster duct handler
            DuctUpdater.Unregister();
            RouteUpdater.Unregister();

            return Result.Succeeded;
        }

        /// <summary>
        /// Fires whenever the selected item of the created-combinations combo changes.
        /// Stores the matching combination entry as the last selected one.
        /// </summary>
        void OnCreateCombinationComboChanged(object? sender, ComboBoxCurrentChangedEventArgs e)
        {
            // If the item name is not in ComboMemberMap, nothing is stored.
            if (e.NewValue == null) return;
            // Names missing from ComboMemberMap leave LastSelected unchanged.
            if (CreateBusbarCombination.ComboMemberMap.TryGetValue(e.NewValue.Name, out CombinationEntry? entry))
                CombinationSession.LastSelected = entry;
        }

        /// <summary>
        /// Runs when user changes the Active View.
        /// Manages IsDocumentTransitioning for family editor / project document transitions.
        /// All pane visibility and deactivation logic lives in OnIdling to ensure the
        /// UI queue is idle — calling hidePane() directly here crashes Revit when triggered
        /// by ribbon switches, family editor re-opens, or document switches.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        void OnViewActivated(object? sender, ViewActivatedEventArgs e)
        {
            try
            {
                CrashLog.Write("OnViewActivated",
                    $"DocTitle={e.Document?.Title}  IsFamily={e.Document?.IsFamilyDocument}");

                // ── Family editor: suppress all handlers, restore flag on return ──────
                if (!AppState.IsProjectDocument(e.Document))
                {
                    // Non-project document activated (family editor, isolated view).
                    // DocumentClosing/Opening do NOT fire for family editor sessions
                    // because Revit switches ActiveView rather than simulating a full
                    // document close-and-reopen cycle. We must manage the flag here.
                    AppState.IsDocumentTransitioning = true;
                    // Clearing _activeProjectDoc also stops the 2 s click reset in OnIdling,
                    // because that reset needs a valid project document. The flag therefore stays
                    // true until a project view activates again.
                    _activeProjectDoc    = null;   // not a project — stop highlight polling
                    _uiClickedAt         = DateTime.MinValue;
                    // The log entry is written once per stay in the family editor, not on every
                    // view switch inside it.
                    if (!_wasInFamilyEditor)
                    {
                        _wasInFamilyEditor = true;
                        CrashLog.Write("OnViewActivated", "Family editor detected — IsDocumentTransitioning=true");
                    }
                    return;
                }

                // Returning to project document from family editor
                _wasInFamilyEditor = false;
                _uiClickedAt       = DateTime.MinValue;  // clear stale click state
                // The flag is cleared directly on project view activation, even if a ribbon click
                // was recorded moments earlier.
                AppState.IsDocumentTransitioning = false;

                // Store as project doc — used by OnIdling for highlight restore and pane check
                _activeProjectDoc = e.Document;

                // Update context so highlight/routing works after the round-trip
                RevitContext.ActiveUIDoc = new UIDocument(e.Document);
                RevitContext.ActiveDoc   = e.Document;

                // Restore the plugin shared-parameter file pointer and re-apply our
                // dedicated parameters for the activated document.
                try { SharedParameterService.SetActiveSharedParameterFile(sender as UIApplication); } catch { }
                try { SharedParameterService.EnsureSharedParameters(sender as UIApplication, e.Document); } catch { }

                // Ensure Main Page won't appear on startup (idempotent after first hide)
                if (!_startupPaneClosed)
                {
                    // The flag is set before the attempt, so the startup hide is tried at most
                    // once even if GetDockablePane or Hide throws.
                    _startupPaneClosed = true;
                    try
                    {
                        Autodesk.Revit.UI.DockablePane? pane =
                            (sender as UIApplication)?.GetDockablePane(BusbarRoutingPane.PaneId);
                        if (pane is not null && pane.IsShown()) pane.Hide();
                    }
                    catch { }
                }
                // All pane visibility / deactivation logic lives in OnIdling.
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, ex.Message,
                    "OnViewActivated Error", additionalInfo: "OnViewActivated", errorCode: "BBP-RVT-001");
            }
        }

        /// <summary>
        /// Document is about to sync — block all handlers during the sync.
        /// </summary>
        void OnDocumentSynchronizing(object? sender, DocumentSynchronizingWithCentralEventArgs e)
        {
            try { AppState.IsSynchronizing = true; }
            catch (Exception ex)
            { VELVERENDialog.ShowErrorWithReport(ex, ex.Message, "OnDocumentSynchronizing Error", additionalInfo: "OnDocumentSynchronizing", errorCode: "BBP-RVT-001"); }
        }

        void OnDocumentSynchronized(object? sender, DocumentSynchronizedWithCentralEventArgs e)
        {
            try { AppState.IsSynchronizing = false; }
            catch (Exception ex)
            { VELVERENDialog.ShowErrorWithReport(ex, ex.Message, "OnDocumentSynchronized Error", additionalInfo: "OnDocumentSynchronized", errorCode: "BBP-RVT-001"); }
        }

        // Document lifecycle guards ------
        // Mark the document as transitioning while it opens or closes; after opening,
        // only a project document clears the flag.
        void OnDocumentOpening(object? sender, DocumentOpeningEventArgs e)
        {
            try { AppState.IsDocumentTransitioning = true; }
            catch (Exception ex)
            { VELVERENDialog.ShowErrorWithReport(ex, ex.Message, "OnDocumentOpening Error", additionalInfo: "OnDocumentOpening", errorCode: "BBP-RVT-001"); }
        }

        void OnDocumentOpened(object? sender, DocumentOpenedEventArgs e)
        {
            // A family document that opens keeps the flag true; only a project document clears it.
            try { AppState.IsDocumentTransitioning = !AppState.IsProjectDocument(e.Document); }
            catch (Exception ex)
            { VELVERENDialog.ShowErrorWithReport(ex, ex.Message, "OnDocumentOpened Error", additionalInfo: "OnDocumentOpened", errorCode: "BBP-RVT-001"); }
        }

        void OnDocumentClosing(object? sender, DocumentClosingEventArgs e)
        {
            try { AppState.IsDocumentTransitioning = true; }
            catch (Exception ex)
            { VELVERENDialog.ShowErrorWithReport(ex, ex.Message, "OnDocumentClosing Error", additionalInfo: "OnDocumentClosing", errorCode: "BBP-RVT-001"); }
        }

        void OnDocumentClosed(object? sender, DocumentClosedEventArgs e)
        {
            // No valid doc to inspect after close — just clear the flag.
            // OnViewActivated will set it false once the next project view activates.
            try { AppState.IsDocumentTransitioning = false; }
            catch (Exception ex)
            { VELVERENDialog.ShowErrorWithReport(ex, ex.Message, "OnDocumentClosed Error", additionalInfo: "OnDocumentClosed", errorCode: "BBP-RVT-001"); }
        }

        /// <summary>
        /// Fires after ANY ribbon item is activated (click, hover-execute, drop-list
        /// selection, etc.).
        ///
        /// Marks the document as transitioning and records *when* the user last touched
        /// the ribbon. OnIdling clears the flag again once the click is older than
        /// 2 seconds and a valid project document is active.
        /// </summary>
        void OnUIElementActivated(object? sender, UIElementActivatedEventArgs e)
        {
            try
            {
                // Keep IsDocumentTransitioning=true while the user is busy in the UI.
                // Delegates (ModularParametersHandler, DrawRoute) fire via ExternalEvent
                // from inside the Revit API context and would otherwise see the flag
                // momentarily cleared between ribbon clicks and bail immediately.
                // OnIdling clears the flag after 2 seconds so real Busbar handlers work.
                AppState.IsDocumentTransitioning = true;
                // UtcNow matches the comparison in OnIdling, so local clock changes do not affect
                // the 2 s window.
                _uiClickedAt = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, ex.Message,
                    "OnUIElementActivated Error", additionalInfo: "OnUIElementActivated",
                    errorCode: "BBP-UI-002");
            }
        }


        // Runs after revit finished to run checks by heart having constant 'beat'. By now it is used to verify whether custom pane is open or not
        /// <summary>
        /// Idling fires after every message-pump cycle when Revit is not busy.
        /// Routing exit is detected here: the pane-visibility check is safe in this context
        /// because Idling only fires when no modal dialog or busy operation is running.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        void OnIdling(object? sender, IdlingEventArgs e)
        {
            // ── 0. Deferred startup UI work — runs inside the idle context ───────
            // Ribbon visibility changes and the WPF update-prompt dialog are
            // intentionally deferred here so that no RibbonItem.Visible writes or
            // ShowDialog() calls occur inside OnStartup / ApplicationInitialized.
            if (_hideStartupItemsPending)
            {
                // The flag is cleared before the call, so the hide runs at most once even if it
                // throws.
                _hideStartupItemsPending = false;
                // Called synchronously (not via InvokeAsync) because OnIdling is the
                // last thing Revit does before going idle — posting async would cause
                // the visibility reset to land AFTER Revit has already painted the
                // ribbon tab, leaving the tab showing hidden panels.
                RibbonManager.HideStartupHiddenItems();
            }
            if (_appInitialized && !_updatePromptHandled)
                ShowUpdatePromptIfNeeded(sender);

            try
            {
                // ── 1. Click-based safety net ────────────────────────────────────
                // If IsDocumentTransitioning has been true for > 2 seconds after a
                // UIElementActivated event, the user interacted with something outside
                // Revit (or a modal dialog was dismissed without Revit re-firing the event).
                // The project document is no longer transitioning — reset the flag.
                if (AppState.IsDocumentTransitioning && _uiClickedAt != DateTime.MinValue &&
                    (DateTime.UtcNow - _uiClickedAt).TotalMilliseconds > 2_000)
                {
                    var doc = _activeProjectDoc;
                    // If no valid project document is remembered, both the flag and _uiClickedAt
                    // stay set, and this check repeats on each tick. Example: a click at t resets
                    // on the first idle tick after t + 2 s.
                    if (doc != null && doc.IsValidObject && !doc.IsFamilyDocument)
                    {
                        AppState.IsDocumentTransitioning = false;
                        // Clearing the timestamp means the reset and its log entry happen once per
                        // click.
                        _uiClickedAt = DateTime.MinValue;
                        CrashLog.Write("OnIdling", "IsDocumentTransitioning auto-reset after 2 s");
                    }
                }

                // ── 2. Nothing else runs while the document is transitioning ─────
                if (AppState.IsDocumentTransitioning)
                    return;

                // ── 3. Normal routing-pane check (outside transitioning guard) ───
                var msgDoc = _activeProjectDoc;
                if (msgDoc == null) return;
                // An invalid document, for example after it was closed, forces the transitioning
                // state. Only OnViewActivated on a project or a document open or close event
                // clears it; the 2 s reset cannot, because _activeProjectDoc is now null.
                if (!msgDoc.IsValidObject) { _activeProjectDoc = null; AppState.IsDocumentTransitioning = true; return; }
                // A family document is dropped without setting the flag, unlike the invalid case
                // above.
                if (msgDoc.IsFamilyDocument) { _activeProjectDoc = null; return; }

                // 3A. Ribbon toggle ↔ pane sync.
                BusbarRoutingPane.Instance.SynchronizeRibbonSelection();

                // The pane check and highlight polling below run only in routing mode; the ribbon
                // sync above runs on every untransitioned tick.
                if (!RoutingModeManager.IsRoutingActive) return;

                // Idling's sender is the UIApplication; without it the pane cannot be queried.
                var uiApp = sender as UIApplication;
                if (uiApp == null) return;

                var now = DateTime.UtcNow;

                // ── Delayed pane-visibility check ────────────────────────────────
                // Throttled to every PaneCheckIntervalMs AND requires PaneHideThreshold
                // consecutive not-shown results before exiting. This prevents the instant
                // exit that could occur during a family editor round-trip.
                // _paneHideCount is reset whenever the pane is seen as shown.
                try
                {
                    if (RouteSession.IsActive)
                    {
                        // A draw is in progress. Do NOT consult the pane here: the pane can be
                        // hidden by the transaction's own UI activity without the user
                        // finishing the route, and exiting here would tear down the session
                        // and start a new route that never gets a custom_id back.
                        _paneHideCount = 0;
                        // Resetting to MinValue makes the first check after the draw run
                        // immediately. The pane must then be seen hidden on five fresh checks.
                        _lastPaneCheck = DateTime.MinValue;
                    }
                    else if ((now - _lastPaneCheck).TotalMilliseconds >= PaneCheckIntervalMs)
                    {
                        _lastPaneCheck = now;
                        Autodesk.Revit.UI.DockablePane? pane =
                            uiApp.GetDockablePane(BusbarRoutingPane.PaneId);

                        // A null pane changes neither the counter nor the routing state.
                        if (pane != null)
                        {
                            if (!pane.IsShown())
                            {
                                _paneHideCount++;
                                // Checks are at least 300 ms apart, so five consecutive hidden
                                // results span at least 1.2 s, from the first check to the fifth.
                                if (_paneHideCount >= PaneHideThreshold)
                                {
                                    CrashLog.Write("OnIdling.PaneCheck", "Threshold reached — exiting routing");
                                    // The counter is reset before exiting so the next routing
                                    // session starts from zero.
                                    _paneHideCount = 0;
                                    // The route is finalized against msgDoc while routing mode is
                                    // still active, then routing mode is exited.
                                    RouteSession.FinalizeRoute(msgDoc!);
                                    RoutingModeManager.ExitRoutingMode();
                                }
                            }
                            else
                            {
                                // A single shown result cancels any partial count, so brief hides
                                // below the threshold never exit routing.
                                _paneHideCount = 0; // reset — pane is visible
                            }
                        }
                    }
                }
                catch { }

                // ── Highlight polling ────────────────────────────────────────────
                // When user selects a different busbar in the project tree (outside
                // the routing pane) the pane is bypassed entirely, so SelectionChanged
                // never fires and Highlight_btn_Click is never triggered. Polling here
                // at ~4 Hz keeps the plugin-item selection check and highlight in sync.
                if (_activeProjectDoc != null)
                {
                    // The 250 ms interval allows at most about four runs per second. Runs are tied
                    // to idle ticks, so the real rate can be lower.
                    if ((now - _lastHighlight).TotalMilliseconds >= HighlightIntervalMs)
                    {
                        _lastHighlight = now;
                        try
                        {
                            // ActiveUIDoc is the wrapper OnViewActivated created for
                            // _activeProjectDoc.
                            BusbarProductPlaceHandler.TryAutoHighlightFromSelection(RevitContext.ActiveUIDoc!);
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            { VELVERENDialog.ShowErrorWithReport(ex, ex.Message, "OnIdling Error", additionalInfo: "OnIdling", errorCode: "BBP-GEN-000"); }
        }
    }
}
