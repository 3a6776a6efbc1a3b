namespace Keynotes.Core.Models;

/// <summary>A newer version of the add-in offered by the update feed.</summary>
public sealed record UpdateInfo(string Version, string? DownloadUrl);
