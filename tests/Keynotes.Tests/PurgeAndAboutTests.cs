/*
 * Runs the purge-unused and about commands against an in-memory Revit document with the add-in's
 * services registered. Purge asks for confirmation through TaskDialog, writes the trimmed keynote
 * file with a backup, and reports through dialog output captured from the console. About prints
 * the version and licence status.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Services;
using Keynotes.Revit.Commands;
using Keynotes.Revit.Services;
using Keynotes.UI.App;

namespace Keynotes.Tests;

public class PurgeAndAboutTests
{
    [Fact]
    public void PurgeRemovesExactlyTheUnusedKeynotesAndKeepsGroupsThatHoldUsedOnes()
    {
        TestEnv.Settings();
        RevitEnv.RegisterServices();
        var dir = TestEnv.NewDir();
        // The file is the sample plus group 05 with child 05.01. The model uses 03.01 on a wall
        // and 05.01 on a material.
        var path = TestEnv.WriteFile(dir, "k.txt", TestEnv.SampleLines.Append("05\tMETALS\t").Append("05.01\tSTEEL.\t05").ToArray());
        var doc = new Document("Tower");
        RevitEnv.Keynoted(doc, "Wall", "03.01");
        doc.Add(new Material("Steel")).WithParameter(BuiltInParameter.ALL_MODEL_KEYNOTE, "05.01");
        var app = RevitEnv.Open(doc);
        new RevitKeynoteService(app).SetKeynoteFilePath(path);

        IReadOnlyList<string> removed = null!;
        var result = Result.Failed;
        // No dialog answer is queued, so the confirmation is declined. Purge returns Cancelled
        // after offering to remove two keynotes, and the file keeps all six lines.
        var output = RevitEnv.Console(() => result = PurgeUnusedCommand.Purge(app, out removed));
        Assert.Equal(Result.Cancelled, result);
        Assert.Contains("Remove 2 unused keynote(s)", output);
        Assert.Equal(TestEnv.SampleLines.Length + 2, File.ReadAllLines(path).Length);

        // Queuing Yes confirms the prompt. 09 and its child 09.01 are removed because neither is
        // used. 03 and 05 stay because each holds a used child, and one backup is written.
        TaskDialog.QueueResult(TaskDialogResult.Yes);
        output = RevitEnv.Console(() => result = PurgeUnusedCommand.Purge(app, out removed));
        Assert.Equal(Result.Succeeded, result);
        Assert.Equal(new[] { "09", "09.01" }, removed);
        Assert.Contains("Removed 2 unused keynote(s).", output);
        Assert.Equal(new[] { "03", "03.01", "05", "05.01" }, new KeynoteFileService(new BackupService()).LoadTree(path).AllEntries.Select(e => e.Id));
        Assert.Single(Directory.GetFiles(Path.Combine(dir, "Backups")));

        // A third run over the purged file finds nothing to remove.
        output = RevitEnv.Console(() => result = PurgeUnusedCommand.Purge(app, out removed));
        Assert.Contains("No unused keynotes found.", output);
    }

    [Fact]
    public void AboutReportsTheTrialStatusOfFreshSettings()
    {
        TestEnv.Settings();
        RevitEnv.RegisterServices();
        // Starts the trial on the freshly written settings so About reports a full 30 days.
        LicenseGate.EnsureTrialStarted(ServiceLocator.Resolve<ISettingsProvider>());
        var message = "";
        var result = Result.Failed;
        var output = RevitEnv.Console(() => result = new AboutCommand().Execute(new ExternalCommandData(RevitEnv.Open(new Document("Tower"))), ref message, new ElementSet()));
        Assert.Equal(Result.Succeeded, result);
        Assert.Contains("Version 1.0.0", output);
        Assert.Contains("Licence: Trial: 30 day(s) left.", output);
    }
}
