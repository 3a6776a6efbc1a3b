namespace Keynotes.Core.Interfaces;

public interface IBackupService
{
    /// <summary>Copies the file aside and returns the copy's path.</summary>
    string CreateBackup(string filePath);
}
