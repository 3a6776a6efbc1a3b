/*
 * Covers persistence in two places. A SQLite sidecar database beside a keynote file holds
 * metadata, revision history and usage counts through KeynoteMetadataRepository. The SettingsStore
 * JSON file under the user's application-data folder keeps the auth token encrypted. The schema
 * must be created before the repository touches the database.
 */
using Keynotes.Core.Models;
using Keynotes.Core.Services;
using Keynotes.Data;
using Keynotes.Data.Repositories;
using Keynotes.Data.Schema;

namespace Keynotes.Tests;

public class DataTests
{
    [Fact]
    public async Task ProjectDatabaseKeepsMetadataRevisionsAndUsage()
    {
        var keynoteFile = TestEnv.WriteFile(TestEnv.NewDir(), "Tower_keynotes.txt", TestEnv.SampleLines);
        // The database path is derived from the keynote file's path, so each keynote file gets its
        // own sidecar database.
        var dbPath = KeynoteFileService.GetSidecarDbPath(keynoteFile);
        var factory = new SqliteConnectionFactory(dbPath);
        SchemaManager.EnsureCreated(factory);
        // A second EnsureCreated on the existing database must neither fail nor wipe it.
        SchemaManager.EnsureCreated(factory);
        Assert.True(File.Exists(dbPath));
        var repo = new KeynoteMetadataRepository(factory);

        await repo.UpsertAsync(new KeynoteMetadata { KeynoteId = "03.01", Notes = "first", AIGeneratedFlag = true });
        // Upserting the same id twice replaces the row's notes rather than adding a row;
        // GetAllAsync later confirms there is still one row.
        await repo.UpsertAsync(new KeynoteMetadata { KeynoteId = "03.01", Notes = "second", AIGeneratedFlag = true });
        await repo.RecordRevisionAsync("03.01", "Edit", "OLD", "NEW", "me");
        // The upserts set no usage count, and after one increment of 3 the stored count reads 3.
        await repo.IncrementUsageCountAsync("03.01", 3);

        var meta = await repo.GetAsync("03.01");
        Assert.Equal("second", meta!.Notes);
        Assert.True(meta.AIGeneratedFlag);
        Assert.Equal(3, meta.UsageCount);
        var revision = Assert.Single(await repo.GetRevisionHistoryAsync("03.01"));
        Assert.Equal(("Edit", "OLD", "NEW"), (revision.ChangeType, revision.OldValue, revision.NewValue));
        Assert.Single(await repo.GetAllAsync());
        meta.SpecTitle = "CAST-IN-PLACE CONCRETE";
        // Bulk upsert of an already stored entry updates it in place, as the changed SpecTitle
        // shows.
        await repo.BulkUpsertAsync(new[] { meta });
        Assert.Equal("CAST-IN-PLACE CONCRETE", (await repo.GetAsync("03.01"))!.SpecTitle);

        // Deleting a keynote removes both its metadata row and its revision history.
        await repo.DeleteAsync("03.01");
        Assert.Null(await repo.GetAsync("03.01"));
        Assert.Empty(await repo.GetRevisionHistoryAsync("03.01"));
    }

    [Fact]
    public void SettingsSaveAndLoadEveryFieldWithTheTokenOnlyEncrypted()
    {
        // Every settings field gets a non-default value, so the save-and-load comparison would
        // catch any field that is dropped or reset.
        var store = new SettingsStore();
        var saved = new SettingsModel
        {
            OfficeStandardPath = "/office.txt", AIAssistEnabled = false, OpenAIModel = "m", MaxTokensPerRequest = 42,
            ProxyUrl = "http://127.0.0.1:1", LicenseKey = "KEY", AuthToken = "secret-token",
            AuthTokenExpiresAt = new DateTime(2027, 1, 2), DefaultKeynoteFileName = "kn", AutoBackupBeforeEdit = false,
            SearchDebounceMs = 7, TrialStartDate = new DateTime(2026, 12, 1), CloudProjectId = 5, CloudCacheFilePath = "/c.txt",
        };
        store.Save(saved);

        // The store writes a fixed file under the user's application-data folder. The test deletes
        // it at the end so later runs start without it.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Keynotes", "settings.json");
        var json = File.ReadAllText(file);
        // The raw JSON must not hold the plain token but must hold an encryptedAuthToken field.
        Assert.DoesNotContain("secret-token", json);
        Assert.Contains("encryptedAuthToken", json);

        var loaded = store.Load();
        // Reflection compares every public property, so a newly added property that is not
        // persisted fails here. EncryptedAuthToken is skipped because it holds the stored form
        // rather than the saved value.
        foreach (var property in typeof(SettingsModel).GetProperties().Where(p => p.Name != "EncryptedAuthToken"))
            Assert.Equal(property.GetValue(saved), property.GetValue(loaded));
        File.Delete(file);
    }
}
