using System;
using System.Linq;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Keynotes.Core.Interfaces;
using Keynotes.Revit.EventHandlers;
using Keynotes.Revit.Services;
using Keynotes.UI.App;
using Keynotes.UI.Views;

namespace Keynotes.Revit.App;

/// <summary>
/// Revit external application entry point.
/// Initializes DI container, registers ribbon panel, and sets up event bridge.
/// </summary>
public class KeynotesApplication : IExternalApplication
{
    // Per-project database: created/replaced when a project becomes active
    private static Keynotes.Data.SqliteConnectionFactory? _dbFactory;

    // Browser pane plumbing
    private static BrowserPanelHandler? _browserHandler;
    /// <summary>
    /// One external event is shared by every panel callback, so the request fields below are
    /// overwritten if two callbacks fire before the handler runs; the last request wins.
    /// </summary>
    private static ExternalEvent? _browserEvent;
    private static KeynoteBrowserPaneProvider? _browserPaneProvider;
    /// <summary>
    /// Zero is also the hash of an empty selection, so at startup an empty selection sends nothing
    /// to the panel.
    /// </summary>
    private static int _lastSelectionHash;
    /// <summary>
    /// The reload and regenerate flags are set from other contexts and read only in OnIdle, where
    /// Revit allows transactions.
    /// </summary>
    private static volatile bool _pendingKeynoteReload;
    private static string? _pendingReloadPath;
    private static volatile bool _pendingRegenerate;
    private static string? _regeneratePath;

    internal static RevitEventBridge? EventBridge { get; private set; }

    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            // Create tab first so panels can be added to it
            application.CreateRibbonTab("Smart Keynotes");

            // Build ribbon panels
            RibbonBuilder.Build(application);

            // Initialize event bridge for cross-context communication
            var handler = new RevitExternalEventHandler();
            var externalEvent = ExternalEvent.Create(handler);
            EventBridge = new RevitEventBridge(externalEvent, handler);

            // Register core services in DI container
            RegisterCoreServices();

            // Create dockable Keynote Browser pane (hidden by default)
            RegisterBrowserPane(application);

            // Start trial timer on first use
            try
            {
                var settingsForTrial = ServiceLocator.Resolve<ISettingsProvider>();
                Keynotes.Core.Services.LicenseGate.EnsureTrialStarted(settingsForTrial);
            }
            catch { /* non-critical */ }

            // Background update check
            CheckForUpdatesAsync();

            // Refresh the browser when a document opens, clear it when a document closes
            application.ControlledApplication.DocumentOpened += OnDocumentOpened;
            application.ControlledApplication.DocumentClosing += OnDocumentClosing;
            application.Idling += OnIdle;

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("Keynotes Error", $"Failed to initialize Keynotes add-in:\n{ex.Message}");
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        application.Idling -= OnIdle;
        application.ControlledApplication.DocumentOpened -= OnDocumentOpened;
        application.ControlledApplication.DocumentClosing -= OnDocumentClosing;
        ServiceLocator.Dispose();
        _dbFactory?.Dispose();
        return Result.Succeeded;
    }

    private static void RegisterBrowserPane(UIControlledApplication application)
    {
        _browserPaneProvider = new KeynoteBrowserPaneProvider();
        application.RegisterDockablePane(
            KeynoteBrowserPaneProvider.PaneId,
            "Keynote Browser",
            _browserPaneProvider);

        // External event for cross-context operations (apply, refresh)
        _browserHandler = new BrowserPanelHandler();
        _browserEvent = ExternalEvent.Create(_browserHandler);

        // Wire panel callbacks
        var panel = _browserPaneProvider.Panel;
        if (panel != null)
        {
            _browserHandler.Panel = panel;
            CloudSyncHelper.SyncStatusChanged += status => panel.ShowSyncStatus(status.Message);

            panel.OnRefreshRequested = () =>
            {
                _browserHandler.PendingRequest = BrowserPanelHandler.RequestType.Refresh;
                _browserEvent.Raise();
            };

            panel.OnApplyRequested = keynoteId =>
            {
                _browserHandler.PendingKeynoteId = keynoteId;
                _browserHandler.PendingRequest = BrowserPanelHandler.RequestType.Apply;
                _browserEvent.Raise();
            };

            panel.OnOpenManagerRequested = selectedId =>
            {
                _browserHandler.PendingKeynoteId = selectedId;
                _browserHandler.PendingRequest = BrowserPanelHandler.RequestType.OpenManager;
                _browserEvent.Raise();
            };

            panel.OnRenameRequested = (id, text) =>
            {
                _browserHandler.PendingKeynoteId = id;
                _browserHandler.PendingNewText = text;
                _browserHandler.PendingRequest = BrowserPanelHandler.RequestType.Rename;
                _browserEvent.Raise();
            };

            panel.OnPlaceUserKeynoteRequested = id =>
            {
                _browserHandler.PendingKeynoteId = id;
                _browserHandler.PendingRequest = BrowserPanelHandler.RequestType.PlaceUserKeynote;
                _browserEvent.Raise();
            };
        }
    }

    /// <summary>Signal that the browser tree needs refreshing (file may have changed).</summary>
    internal static void RaiseBrowserRefresh()
    {
        _pendingKeynoteReload = true;
    }

    /// <summary>Signal reload with a specific file path (from right-click regeneration menu).</summary>
    internal static void RaiseBrowserRefreshWithPath(string keynoteFilePath)
    {
        _pendingReloadPath = keynoteFilePath;
        // The path is stored before the flag is set so that OnIdle never sees the flag without the
        // path it belongs to.
        _pendingKeynoteReload = true;
    }

    private static void OnDocumentOpened(object? sender, DocumentOpenedEventArgs e)
    {
        RaiseBrowserRefresh();
    }

    private static void OnDocumentClosing(object? sender, DocumentClosingEventArgs e)
    {
        var panel = _browserPaneProvider?.Panel;
        panel?.Dispatcher.Invoke(() =>
        {
            panel.ClearTree();
        });
    }

    /// <summary>
    /// Point the IKeynoteRepository at the project's sidecar DB.
    /// Called when Keynote Manager opens with a known file path.
    /// </summary>
    internal static void InitializeProjectDatabase(string keynoteFilePath)
    {
        var dbPath = Keynotes.Core.Services.KeynoteFileService.GetSidecarDbPath(keynoteFilePath);
        var newFactory = new Keynotes.Data.SqliteConnectionFactory(dbPath);

        // Dispose old factory
        var oldFactory = System.Threading.Interlocked.Exchange(ref _dbFactory, newFactory);
        oldFactory?.Dispose();

        // Ensure schema exists before replacing the DI singleton
        Keynotes.Data.Schema.SchemaManager.EnsureCreated(newFactory);

        // Replace DI registration with new repository
        ServiceLocator.Register<Keynotes.Core.Interfaces.IKeynoteRepository>(() =>
            new Keynotes.Data.Repositories.KeynoteMetadataRepository(newFactory));
    }

    /// <summary>
    /// On each idle event, process pending panel requests, then check selection
    /// change for auto-navigation. Throttled by hash — only updates when element changes.
    /// </summary>
    private static void OnIdle(object? sender, IdlingEventArgs e)
    {
        try
        {
            var panel = _browserPaneProvider?.Panel;
            if (panel == null) return;

            var uiApp = sender as UIApplication;
            if (uiApp == null) return;

            // --- Process pending keynote reload (from Manager save) ---
            if (_pendingKeynoteReload)
            {
                // The flag and the path are cleared before the work starts, so a failed reload is
                // not retried on every idle tick.
                _pendingKeynoteReload = false;
                var path = _pendingReloadPath;
                _pendingReloadPath = null;
                try
                {
                    var revitDoc = uiApp.ActiveUIDocument?.Document;
                    if (revitDoc != null)
                    {
                        var keynoteService = new RevitKeynoteService(uiApp);
                        // A null path means a plain refresh, which uses the file path the project
                        // already has.
                        var actualPath = path ?? keynoteService.GetKeynoteFilePath();
                        if (!string.IsNullOrEmpty(actualPath) && System.IO.File.Exists(actualPath))
                        {
                            // Reload the keynote file via Revit's API
                            using (var t = new Transaction(revitDoc, "Reload Keynotes"))
                            {
                                t.Start();
                                keynoteService.ReloadKeynoteTable(actualPath);
                                t.Commit();
                            }

                            var entries = Keynotes.Core.Parsing.KeynoteTxtParser.ParseFile(actualPath);
                            var tree = new Keynotes.Core.Models.KeynoteTree(entries);
                            panel.Dispatcher.Invoke(() => panel.LoadTree(tree, actualPath));

                            // If this was a regeneration (right-click), also regenerate keynote tags
                            if (path != null)
                            {
                                _regeneratePath = actualPath;
                                _pendingRegenerate = true;
                            }
                        }
                    }
                }
                catch { /* best effort */ }
            }

            // --- Process pending regeneration ---
            if (_pendingRegenerate)
            {
                _pendingRegenerate = false;
                var path = _regeneratePath;
                _regeneratePath = null;
                try
                {
                    var revitDoc = uiApp.ActiveUIDocument?.Document;
                    if (revitDoc != null && !string.IsNullOrEmpty(path) &&
                        System.IO.File.Exists(path))
                    {
                        using var t = new Transaction(revitDoc, "Refresh Keynotes");
                        t.Start();
                        var keynoteService = new RevitKeynoteService(uiApp);
                        keynoteService.ReloadKeynoteTable(path);
                        revitDoc.Regenerate();
                        t.Commit();
                    }
                }
                catch { /* best effort */ }
            }

            // Selection tracking is skipped while the pane is hidden, but the pending work above
            // still runs.
            if (!uiApp.GetDockablePane(KeynoteBrowserPaneProvider.PaneId).IsShown())
                return;

            var uiDoc = uiApp.ActiveUIDocument;
            if (uiDoc == null) return;

            var selection = uiDoc.Selection.GetElementIds();
            int hash = ComputeSelectionHash(selection);
            // If two different selections give the same hash, the second one is missed until the
            // selection changes again.
            if (hash == _lastSelectionHash) return;
            _lastSelectionHash = hash;

            if (selection.Count == 0)
            {
                // InvokeAsync rather than Invoke, so the idle handler does not block on the
                // panel's UI thread.
                panel.Dispatcher.InvokeAsync(() => panel.UpdateSelectionData(null));
                return;
            }

            var doc = uiDoc.Document;
            var firstId = selection.First();
            var element = doc.GetElement(firstId);

            // Auto-highlight linked keynote in tree if IndependentTag
            if (element is IndependentTag tag)
            {
                // Only the first selected element is checked; a tag elsewhere in a multi-selection
                // does not move the tree.
                var kParam = tag.get_Parameter(
                    BuiltInParameter.KEY_VALUE);
                string? keyValue = kParam?.AsString();
                if (!string.IsNullOrEmpty(keyValue))
                {
                    panel.Dispatcher.InvokeAsync(() =>
                        panel.NavigateToKeynote(keyValue));
                }
            }

            // Gather BIM parameter data for element/BIM context chips
            string? bimSummary = GatherBimSummary(doc, uiDoc, selection);
            panel.Dispatcher.InvokeAsync(() => panel.UpdateSelectionData(bimSummary));
        }
        catch { /* idle events must not throw */ }
    }

    /// <summary>
    /// Compute a lightweight hash from selected element IDs.
    /// </summary>
    private static int ComputeSelectionHash(
        System.Collections.Generic.ICollection<ElementId> ids)
    {
        if (ids.Count == 0) return 0;
        // Seeding with the count makes a selection of N items hash differently from its prefix;
        // overflow wraps, since the project does not use checked arithmetic. Example: {5} gives
        // 1*31 + hash(5).
        int hash = ids.Count;
        foreach (var id in ids)
            hash = hash * 31 + id.Value.GetHashCode();
        return hash;
    }

    /// <summary>
    /// Gather BIM parameters from a single selected element.
    /// Returns a summary string like "Category: Walls | Type: 8\" Generic - 2 Hour | ..."
    /// </summary>
    private static string? GatherBimSummary(
        Document doc,
        UIDocument uidoc,
        System.Collections.Generic.ICollection<ElementId> ids)
    {
        // The caller has already returned when the selection is empty, so First() does not throw
        // here.
        var firstId = ids.First();
        var element = doc.GetElement(firstId);
        // An empty string, not null, is returned when the element cannot be resolved.
        if (element == null) return "";

        var category = element.Category?.Name ?? "Unknown";

        // Element type name
        string typeName = "Unknown";
        var typeId = element.GetTypeId();
        if (typeId != null && typeId != ElementId.InvalidElementId)
        {
            var type = doc.GetElement(typeId);
            typeName = type?.Name ?? "Unknown";
        }

        // Level name
        string? levelName = null;
        try
        {
            var levelId = element.LevelId;
            if (levelId != null && levelId != ElementId.InvalidElementId)
            {
                var level = doc.GetElement(levelId);
                levelName = level?.Name;
            }
        }
        catch { /* not all elements have levels */ }

        // Active view name
        string viewName = uidoc.ActiveGraphicalView?.Name ?? "Unknown";

        var summary = $"Category: {category} | Type: {typeName}";
        if (!string.IsNullOrEmpty(levelName))
            summary += $" | Level: {levelName}";
        summary += $" | View: {viewName}";

        if (ids.Count > 1)
            summary += $" | ({ids.Count} elements selected)";

        return summary;
    }

    /// <summary>
    /// async void is fire-and-forget: OnStartup does not wait for it, and the outer catch is the
    /// only thing stopping an exception from escaping.
    /// </summary>
    private static async void CheckForUpdatesAsync()
    {
        try
        {
            // Capture dispatcher on UI thread before going async
            var dispatcher = Dispatcher.CurrentDispatcher;
            var settings = ServiceLocator.Resolve<Keynotes.Core.Interfaces.ISettingsProvider>();
            var checker = new Keynotes.Core.Services.UpdateChecker(settings);
            var update = await checker.CheckAsync();
            if (update != null)
            {
                dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        var bar = new Keynotes.UI.Views.UpdateNotificationBar(update, version =>
                        {
                            checker.DismissVersion(version);
                        });
                        bar.Show();
                    }
                    catch { /* notification is best-effort */ }
                });
            }
        }
        catch { /* update check is best-effort */ }
    }

    private static void RegisterCoreServices()
    {
        // One SettingsStore is shared by the settings singleton, the AI service and the cloud
        // service.
        var settingsStore = new Keynotes.Data.SettingsStore();
        ServiceLocator.RegisterSingleton<Keynotes.Core.Interfaces.ISettingsProvider>(() => settingsStore);
        ServiceLocator.Register<Keynotes.Core.Interfaces.IBackupService>(() => new Keynotes.Core.Services.BackupService());
        ServiceLocator.Register<Keynotes.Core.Interfaces.IAIService>(() => new Keynotes.AI.Services.ProxyAIService(settingsStore));
        ServiceLocator.Register(() => new Keynotes.Core.Services.KeynoteFileService(
            ServiceLocator.Resolve<Keynotes.Core.Interfaces.IBackupService>()));
        ServiceLocator.Register(() => new Keynotes.Core.Services.MergeService());
        ServiceLocator.Register(() => new Keynotes.Core.Services.CleanupService());
        ServiceLocator.Register(() => new Keynotes.Core.Services.QAService(
            ServiceLocator.Resolve<Keynotes.Core.Services.CleanupService>()));

        // Cloud keynote service — registered as singleton
        ServiceLocator.RegisterSingleton(() => new Keynotes.AI.Services.CloudKeynoteService(settingsStore));
    }
}
