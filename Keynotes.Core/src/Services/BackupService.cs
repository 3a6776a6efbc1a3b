using Keynotes.Core.Interfaces;

namespace Keynotes.Core.Services;

/// <summary>Keeps timestamped copies of a file in a Backups folder beside it.</summary>
public sealed class BackupService : IBackupService
{
    public string CreateBackup(string filePath)
    {
        var dir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(filePath))!, "Backups");
        Directory.CreateDirectory(dir);
        var name = $"{Path.GetFileNameWithoutExtension(filePath)}_{DateTime.Now:yyyyMMdd_HHmmss_fff}{Path.GetExtension(filePath)}";
        var target = Path.Combine(dir, name);
        File.Copy(filePath, target, overwrite: true);
        return target;
    }
}
