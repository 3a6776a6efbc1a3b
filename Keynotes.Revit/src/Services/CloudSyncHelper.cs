#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.UI;
using Keynotes.AI.Services;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Models;
using Keynotes.UI.App;

namespace Keynotes.Revit.Services;

/// <summary>
/// Status of a background cloud sync, reported through <see cref="CloudSyncHelper.SyncStatusChanged"/>.
/// </summary>
internal sealed class CloudSyncStatus
{
    public bool IsSuccess { get; init; }
    public bool IsSyncing { get; init; }
    public string Message { get; init; } = "";
    public int EntryCount { get; init; }
}

/// <summary>
/// Syncs local keynote data to the cloud project in the background.
/// Only runs when connected to a cloud project.
/// </summary>
internal static class CloudSyncHelper
{
    /// <summary>
    /// Shared by all syncs. It limits the warning popup to once per five minutes, while status
    /// events still fire on every failure.
    /// </summary>
    private static DateTime _lastFailureNotification = DateTime.MinValue;
    private static readonly TimeSpan FailureNotificationCooldown = TimeSpan.FromMinutes(5);

    /// <summary>Last sync error message, displayed in the cloud status indicator.</summary>
    public static string? LastSyncError { get; private set; }

    /// <summary>True while a background cloud sync is in progress or waiting for an earlier one.</summary>
    public static bool IsSyncing => Volatile.Read(ref _pendingSyncs) > 0;
    private static int _pendingSyncs;

    /// <summary>The last sync started; the next one waits for it, so uploads reach the cloud in save order.</summary>
    private static Task _lastSync = Task.CompletedTask;

    /// <summary>Fires when sync status changes (starting, complete, or failed).</summary>
    public static event Action<CloudSyncStatus>? SyncStatusChanged;

    private static void NotifyStatus(CloudSyncStatus status)
    {
        // Failures are reported from the pool thread inside Task.Run, so handlers are marshalled
        // to the WPF dispatcher. With no Application, they run inline on the calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(() => SyncStatusChanged?.Invoke(status));
        else
            SyncStatusChanged?.Invoke(status);
    }

    /// <summary>
    /// Fire-and-forget: syncs local tree changes to the cloud project.
    /// </summary>
    /// <param name="tree">The updated keynote tree (after save/reload from .txt).</param>
    /// <param name="deletedIds">Keynote IDs to delete from the cloud (may be null or empty).</param>
    public static void SyncToCloud(KeynoteTree tree, IReadOnlyList<string>? deletedIds = null)
    {
        // This catch covers only the synchronous setup (resolve, settings load). Failures inside
        // the background task are handled by its own catch.
        try
        {
            ISettingsProvider settingsProvider = ServiceLocator.Resolve<ISettingsProvider>();
            SettingsModel settings = settingsProvider.Load();

            if (!settings.CloudProjectId.HasValue)
                return; // No cloud project linked

            var cloudService = ServiceLocator.Resolve<CloudKeynoteService>();
            int projectId = settings.CloudProjectId.Value;

            LastSyncError = null;

            int entryCount = tree.AllEntries.Count;
            NotifyStatus(new CloudSyncStatus { IsSyncing = true, Message = $"Syncing {entryCount} keynotes to cloud..." });

            // Counted as the task starts and uncounted in its finally, so IsSyncing stays true
            // until the last queued upload and delete run ends.
            Interlocked.Increment(ref _pendingSyncs);
            // Not awaited. The caller returns at once and the task reports through NotifyStatus.
            var previous = _lastSync;
            _lastSync = Task.Run(async () =>
            {
                // Waits for the earlier sync to end, whether it succeeded or failed.
                await Task.WhenAny(previous);
                try
                {
                    // Deletions run only after the full upload succeeds. An upload failure skips
                    // them and goes straight to the failure path.
                    await cloudService.UploadTreeAsync(projectId, tree);

                    if (deletedIds is { Count: > 0 })
                    {
                        foreach (string id in deletedIds)
                        {
                            // An entry the cloud no longer holds is ignored, so one missing entry
                            // neither stops the rest nor marks the sync as failed; any other
                            // failure fails the sync.
                            try { await cloudService.DeleteEntryAsync(projectId, id); }
                            catch (System.Net.Http.HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound) { /* entry may already be gone */ }
                        }
                    }

                    LastSyncError = null;
                    NotifyStatus(new CloudSyncStatus { IsSuccess = true, Message = $"Cloud sync complete — {entryCount} keynotes uploaded", EntryCount = entryCount });
                }
                catch (Exception ex)
                {
                    LastSyncError = ex.Message;
                    NotifyStatus(new CloudSyncStatus { IsSuccess = false, Message = $"Cloud sync failed: {ex.Message}" });
                    if (DateTime.UtcNow - _lastFailureNotification > FailureNotificationCooldown)
                    {
                        _lastFailureNotification = DateTime.UtcNow;
                        var dispatcher = System.Windows.Application.Current?.Dispatcher;
                        dispatcher?.BeginInvoke(() =>
                        {
                            MessageBox.Show(
                                $"Your changes were saved locally but could not be uploaded to the cloud project. Changes will sync on the next save.\n\n{ex.Message}",
                                "Cloud Sync Warning",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                        });
                    }
                }
                finally
                {
                    Interlocked.Decrement(ref _pendingSyncs);
                }
            });
        }
        catch
        {
            // No cloud project linked or service unavailable — silently ignore.
        }
    }

    /// <summary>
    /// Auto-connects to a cloud project stored in the Revit document.
    /// Called when a document is opened to restore the cloud binding without user intervention.
    /// Returns true if a cloud project was successfully connected.
    /// </summary>
    public static bool TryAutoConnectCloudProject(UIApplication uiApp)
    {
        try
        {
            // With no active document there is nothing to read a binding from.
            var doc = uiApp.ActiveUIDocument?.Document;
            if (doc == null) return false;

            int? cloudProjectId = CloudSettingsStorage.GetCloudProjectId(doc);
            if (!cloudProjectId.HasValue) return false;

            var settingsProvider = ServiceLocator.Resolve<ISettingsProvider>();
            SettingsModel settings = settingsProvider.Load();

            // Already bound to the same project with its cache file on disk, so no download is
            // needed.
            if (settings.CloudProjectId == cloudProjectId &&
                !string.IsNullOrEmpty(settings.CloudCacheFilePath) &&
                File.Exists(settings.CloudCacheFilePath))
            {
                return true;
            }

            // A download needs both a licence key and a proxy URL. Without them the model's link
            // stays unconnected.
            if (string.IsNullOrWhiteSpace(settings.LicenseKey) || string.IsNullOrWhiteSpace(settings.ProxyUrl))
                return false;

            var cloudService = ServiceLocator.Resolve<CloudKeynoteService>();
            string projectName = CloudSettingsStorage.GetCloudProjectName(doc) ?? "cloud_project";

            // The cache folder is keyed by project ID, so projects sharing a name don't collide.
            // For example, a name like "A/B: Plan" becomes "A_B_ Plan_keynotes.txt".
            string cacheDir = GetCloudCacheDir(cloudProjectId.Value);
            string cachePath = Path.Combine(cacheDir, $"{ToFileNamePart(projectName)}_keynotes.txt");

            // The token cancels after 10 seconds. The download is started through Task.Run and
            // then blocked on, so its continuations don't need the calling thread.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            KeynoteTree? cloudTree;
            try
            {
                cloudTree = Task.Run(async () =>
                    await cloudService.DownloadToFileAsync(cloudProjectId.Value, cachePath, cts.Token))
                    .GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                // On timeout, fall back to a file cached by an earlier download of this project,
                // if there is one.
                if (File.Exists(cachePath))
                {
                    var cachedKeynoteService = new RevitKeynoteService(uiApp);
                    cachedKeynoteService.SetKeynoteFilePath(cachePath);
                    settings.CloudProjectId = cloudProjectId.Value;
                    settings.CloudCacheFilePath = cachePath;
                    settingsProvider.Save(settings);
                    return true;
                }
                return false;
            }

            var keynoteService = new RevitKeynoteService(uiApp);
            keynoteService.SetKeynoteFilePath(cachePath);

            // Persisting the binding lets the next open take the early return above.
            settings.CloudProjectId = cloudProjectId.Value;
            settings.CloudCacheFilePath = cachePath;
            settingsProvider.Save(settings);

            return true;
        }
        catch (Exception)
        {
            // Download errors other than cancellation, and any other failure, leave the project
            // unconnected.
            return false;
        }
    }

    private static string ToFileNamePart(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        char[] chars = name.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            // Separators are replaced explicitly, so a name can't add folders under the cache
            // directory.
            if (Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == Path.DirectorySeparatorChar || chars[i] == Path.AltDirectorySeparatorChar)
                chars[i] = '_';
        }
        return new string(chars);
    }

    private static string GetCloudCacheDir(int projectId)
    {
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Keynotes", "CloudCache", projectId.ToString());
        if (!Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        return dir;
    }
}
