using System.Text;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Models;
using Keynotes.Core.Parsing;

namespace Keynotes.Core.Services;

/// <summary>Loads, saves and generates keynote files.</summary>
public sealed class KeynoteFileService
{
    private readonly IBackupService _backupService;

    public KeynoteFileService(IBackupService backupService)
    {
        _backupService = backupService;
    }

    public KeynoteTree LoadTree(string path) => new(KeynoteTxtParser.ParseFile(path));

    /// <summary>
    /// Writes the tree in file order; with backup, an existing file is copied aside first.
    /// </summary>
    public void SaveTree(KeynoteTree tree, string path, bool backup)
    {
        if (backup && File.Exists(path))
            _backupService.CreateBackup(path);
        var lines = tree.AllEntries.Select(e => $"{e.Id}\t{e.Text}\t{e.ParentId}");
        File.WriteAllLines(path, lines, Encoding.UTF8);
    }

    public string GenerateBlankFile(string targetDir, string name) =>
        Write(new KeynoteTree([]), targetDir, name);

    public string CopyFromProject(string sourcePath, string targetDir, string name) =>
        Write(LoadTree(sourcePath), targetDir, name);

    /// <summary>The project file starts with every entry of the office master.</summary>
    public string GenerateProjectFile(string officeMasterPath, string targetDir, string name) =>
        Write(LoadTree(officeMasterPath), targetDir, name);

    /// <summary>The per-project SQLite file beside the keynote file.</summary>
    public static string GetSidecarDbPath(string keynoteFilePath) =>
        Path.ChangeExtension(keynoteFilePath, ".db");

    private string Write(KeynoteTree tree, string targetDir, string name)
    {
        Directory.CreateDirectory(targetDir);
        var path = Path.Combine(targetDir, name + ".txt");
        SaveTree(tree, path, backup: false);
        return path;
    }
}
