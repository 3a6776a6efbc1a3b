/*
 * Checks that KeynoteFileService and KeynoteTxtParser round-trip real tab-separated files in
 * temporary directories. They load lines into a KeynoteTree, save an unchanged tree back line for
 * line, and back up the old file before an edited save. New files can be generated blank, copied
 * from another project or taken from an office master.
 */
using Keynotes.Core.Models;
using Keynotes.Core.Parsing;
using Keynotes.Core.Services;

namespace Keynotes.Tests;

public class CoreFileTests
{
    /// <summary>
    /// One file service with its own BackupService serves all tests; each test still works in its
    /// own new directory.
    /// </summary>
    private readonly KeynoteFileService _files = new(new BackupService());

    [Fact]
    public void FileParsesSavesBackUnchangedAndBacksUpBeforeAnEdit()
    {
        var dir = TestEnv.NewDir();
        var path = TestEnv.WriteFile(dir, "k.txt", TestEnv.SampleLines);
        var tree = _files.LoadTree(path);
        Assert.Equal(4, tree.AllEntries.Count);
        Assert.Equal(new KeynoteEntry("03.01", "03", "PROVIDE CAST-IN-PLACE CONCRETE."), tree.GetById("03.01"));
        // A root line's empty third field loads as a null ParentId, not an empty string.
        Assert.Null(tree.GetById("03")!.ParentId);

        // Saving the tree without edits must reproduce the input lines exactly, order and trailing
        // empty fields included.
        _files.SaveTree(tree, path, backup: false);
        Assert.Equal(TestEnv.SampleLines, File.ReadAllLines(path));

        // AddOrUpdate's result is saved with backup: true. The new entry is written as the last
        // line, and the pre-save content is copied into a Backups folder beside the file.
        _files.SaveTree(tree.AddOrUpdate(new KeynoteEntry("09.02", "09", "SEAL CONCRETE FLOOR.")), path, backup: true);
        Assert.Equal("09.02\tSEAL CONCRETE FLOOR.\t09", File.ReadAllLines(path)[^1]);
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(dir, "Backups")));
        Assert.Equal(TestEnv.SampleLines, File.ReadAllLines(backup));
    }

    [Fact]
    public void GeneratesBlankCopiedAndOfficeMasterFiles()
    {
        var dir = TestEnv.NewDir();
        // The source file holds only the first two sample lines, so the copy check compares a tree
        // that differs from the master's.
        var source = TestEnv.WriteFile(dir, "other.txt", TestEnv.SampleLines[..2]);
        var master = TestEnv.WriteFile(dir, "master.txt", TestEnv.SampleLines);
        var outDir = Path.Combine(dir, "out");

        // The output directory does not exist yet. Each generator returns the full path of its
        // name plus .txt inside it.
        var blank = _files.GenerateBlankFile(outDir, "Blank");
        var copy = _files.CopyFromProject(source, outDir, "Copy");
        var office = _files.GenerateProjectFile(master, outDir, "Office");

        Assert.Equal(Path.Combine(outDir, "Blank.txt"), blank);
        Assert.Empty(_files.LoadTree(blank).AllEntries);
        Assert.Equal(Path.Combine(outDir, "Copy.txt"), copy);
        Assert.Equal(_files.LoadTree(source).AllEntries, _files.LoadTree(copy).AllEntries);
        Assert.Equal(Path.Combine(outDir, "Office.txt"), office);
        Assert.Equal(_files.LoadTree(master).AllEntries, _files.LoadTree(office).AllEntries);
    }

    [Fact]
    public void ParserSkipsMalformedLinesAndAMissingFileThrows()
    {
        // Trace: the empty line, the line without a tab and the line with an empty key yield no
        // entry. A two-field line gets a null parent, and a fourth field is ignored.
        var entries = KeynoteTxtParser.Parse(new[] { "", "no tab here", "\tno key", "A\tTOP", "A.1\tCHILD\tA\textra" });
        Assert.Equal(new[] { new KeynoteEntry("A", null, "TOP"), new KeynoteEntry("A.1", "A", "CHILD") }, entries);
        // Loading a nonexistent path throws rather than returning an empty tree.
        Assert.Throws<FileNotFoundException>(() => _files.LoadTree(Path.Combine(TestEnv.NewDir(), "none.txt")));
    }
}
