// Stand-in for the vendor's proxy server, which can't be had: AI drafting, cloud keynote projects,
// licence activation and the update feed, served on 127.0.0.1. Cloud projects are kept in memory
// while it runs; the AI answer is made from the request's own prompt; licence activation always
// refuses; the newest version is the one it was started with.
using System.Net;
using System.Text.Json;
using Keynotes.Core.Models;

namespace KeynotesProxy;

public sealed class ProxyServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly string _version;
    private readonly Dictionary<int, (string Name, List<KeynoteEntry> Entries)> _projects = new();
    private int _nextId = 1;

    public ProxyServer(int port, string version)
    {
        _version = version;
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ListenAsync);
    }

    public string Url { get; }

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var (status, body) = Route(context.Request);
            response.StatusCode = status;
            if (body != null)
            {
                response.ContentType = "application/json";
                var bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json);
                response.OutputStream.Write(bytes);
            }
        }
        catch (Exception ex)
        {
            response.StatusCode = 400;
            response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(new { error = ex.Message }, Json));
        }
        response.Close();
    }

    private (int Status, object? Body) Route(HttpListenerRequest request)
    {
        var parts = request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        var route = (request.HttpMethod, parts.Length, parts[0]);
        lock (_projects)
        {
            switch (route)
            {
                case ("POST", 2, "ai") when parts[1] == "complete":
                    var ai = Read<AIRequest>(request);
                    if (string.IsNullOrWhiteSpace(ai.SystemPrompt) || string.IsNullOrWhiteSpace(ai.UserPrompt))
                        return (400, new { error = "systemPrompt and userPrompt are required." });
                    return (200, new { text = Draft(ai.UserPrompt) });
                case ("POST", 2, "license") when parts[1] == "activate":
                    return (403, new { error = "Licence key not recognised." });
                case ("GET", 2, "updates") when parts[1] == "latest":
                    return (200, new { version = _version, downloadUrl = (string?)null });
                case ("POST", 1, "projects"):
                    var name = Read<ProjectRequest>(request).Name ?? "project";
                    var id = _nextId++;
                    _projects[id] = (name, new List<KeynoteEntry>());
                    return (200, new { id, projectName = name });
            }
            if (parts.Length < 3 || parts[0] != "projects" || parts[2] != "entries"
                || !int.TryParse(parts[1], out var projectId) || !_projects.TryGetValue(projectId, out var project))
                return (404, new { error = "Not found." });
            switch (request.HttpMethod, parts.Length)
            {
                case ("GET", 3):
                    return (200, new { projectName = project.Name, entries = project.Entries });
                case ("PUT", 3):
                    foreach (var entry in Read<List<KeynoteEntry>>(request))
                    {
                        var index = project.Entries.FindIndex(e => e.Id == entry.Id);
                        if (index >= 0) project.Entries[index] = entry;
                        else project.Entries.Add(entry);
                    }
                    return (204, null);
                case ("DELETE", 4):
                    return project.Entries.RemoveAll(e => e.Id == parts[3]) > 0 ? (204, null) : (404, new { error = "No such entry." });
            }
        }
        return (404, new { error = "Not found." });
    }

    /// <summary>
    /// The keynote the prompt asks for: its subject (after "for:" on the first line), in capitals,
    /// ending with a period.
    /// </summary>
    private static string Draft(string userPrompt)
    {
        var first = userPrompt.Split('\n')[0];
        var colon = first.IndexOf(':');
        var subject = (colon >= 0 ? first[(colon + 1)..] : first).Trim().Trim('"').TrimEnd('.').ToUpperInvariant();
        return subject + ".";
    }

    private static T Read<T>(HttpListenerRequest request) =>
        JsonSerializer.Deserialize<T>(request.InputStream, Json) ?? throw new InvalidOperationException("Empty body.");

    public void Dispose() => _listener.Close();

    private sealed record AIRequest(string? SystemPrompt, string? UserPrompt);

    private sealed record ProjectRequest(string? Name);
}
