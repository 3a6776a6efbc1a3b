/*
 * Moves keynote entries between the vendor proxy's cloud projects and local keynote files. Every
 * request goes through ProxyClient.SendAsync, which reads the proxy URL and licence key from
 * settings on each call and throws on any non-success status, so these methods only ever read
 * successful responses. Downloads turn a ProjectEntries body into a KeynoteTree, and uploads send
 * the tree's AllEntries list as the JSON body.
 */
using System.Net.Http.Json;
using Keynotes.AI.Models;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Models;
using Keynotes.Core.Services;

namespace Keynotes.AI.Services;

/// <summary>Cloud keynote projects kept by the vendor proxy.</summary>
public sealed class CloudKeynoteService
{
    private readonly ISettingsProvider _settings;

    public CloudKeynoteService(ISettingsProvider settings)
    {
        _settings = settings;
    }

    public async Task<CloudProjectInfo> CreateProjectAsync(string name)
    {
        // The anonymous object serializes to a JSON body with one name property; the response is
        // disposed once its body has been read.
        using var response = await ProxyClient.SendAsync(_settings, HttpMethod.Post, "/projects", new { name });
        return (await response.Content.ReadFromJsonAsync<CloudProjectInfo>())!;
    }

    /// <summary>The project's entries as a tree, and the project's name.</summary>
    public async Task<(KeynoteTree Tree, string ProjectName)> DownloadEntriesAsync(int projectId, CancellationToken ct)
    {
        using var response = await ProxyClient.SendAsync(_settings, HttpMethod.Get, $"/projects/{projectId}/entries", ct: ct);
        var project = (await response.Content.ReadFromJsonAsync<ProjectEntries>(cancellationToken: ct))!;
        return (new KeynoteTree(project.Entries), project.ProjectName);
    }

    /// <summary>Writes the project's entries as the keynote file at path.</summary>
    public async Task<KeynoteTree> DownloadToFileAsync(int projectId, string path, CancellationToken ct)
    {
        var (tree, _) = await DownloadEntriesAsync(projectId, ct);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // With backup: false an existing file at path is overwritten and no copy is kept; the file
        // service is built here, not taken from the constructor.
        new KeynoteFileService(new BackupService()).SaveTree(tree, path, backup: false);
        return tree;
    }

    public Task UploadFromFileAsync(int projectId, string path) =>
        UploadTreeAsync(projectId, new KeynoteFileService(new BackupService()).LoadTree(path));

    /// <summary>Adds or replaces each entry of the tree in the project.</summary>
    public async Task UploadTreeAsync(int projectId, KeynoteTree tree)
    {
        using var _ = await ProxyClient.SendAsync(_settings, HttpMethod.Put, $"/projects/{projectId}/entries", tree.AllEntries);
    }

    public async Task DeleteEntryAsync(int projectId, string keynoteId)
    {
        // The key is escaped so that a key holding '/' or spaces stays a single path segment.
        using var _ = await ProxyClient.SendAsync(_settings, HttpMethod.Delete,
            $"/projects/{projectId}/entries/{Uri.EscapeDataString(keynoteId)}");
    }

    private sealed record ProjectEntries(string ProjectName, List<KeynoteEntry> Entries);
}
