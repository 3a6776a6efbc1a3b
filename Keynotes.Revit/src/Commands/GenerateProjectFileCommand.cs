/*
 * Builds a project keynote text file from one of three starting points and links it to the active
 * Revit model, either as a local file or backed by a newly created cloud project. Execute gathers
 * settings, the project directory and a default file name, then shows two prompts in order: the
 * source first, then cloud or local. The chosen path asks KeynoteFileService to write the file,
 * points Revit's keynote setting at it, and keeps the saved settings and the document's cloud link
 * in step with each other. A failed cloud setup falls back to the local path, and both paths end
 * by telling the keynote windows to refresh.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Models;
using Keynotes.Core.Services;
using Keynotes.Revit.Services;
using Keynotes.UI.App;

namespace Keynotes.Revit.Commands;

/// <summary>
/// Generate Project File command. Creates project keynote file from office master.
/// Cloud push requires a license.
/// Licensed users: choice between Save to Cloud or Save Locally.
/// Unlicensed users: local save only.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class GenerateProjectFileCommand : IExternalCommand
{
    /// <summary>
    /// Revit calls this when the command runs. An exception thrown before a path is chosen, or one
    /// thrown by GenerateToLocal, reaches the outer catch, which passes its message back to Revit
    /// through the ref parameter and reports Failed.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // A failed license check stops the command before any dialog appears; it returns
            // Cancelled rather than Failed, so no error message goes back to Revit.
            if (!LicenseGuard.RequireLicense()) return Result.Cancelled;

            var settingsProvider = ServiceLocator.Resolve<ISettingsProvider>();
            var settings = settingsProvider.Load();

            var uiApp = commandData.Application;
            var doc = uiApp.ActiveUIDocument.Document;

            // Get project info
            var revitService = new RevitKeynoteService(uiApp);
            var projectDir = revitService.GetActiveDocumentDirectory();
            // With no directory, a cloud model uses My Documents as the starting folder for the
            // save dialog, while any other model is refused until it has been saved.
            if (string.IsNullOrEmpty(projectDir))
            {
                if (revitService.IsCloudModel())
                    projectDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                else
                {
                    TaskDialog.Show("Keynotes", "Cannot determine project directory.\nPlease save the Revit model first.");
                    return Result.Cancelled;
                }
            }

            var projectPath = revitService.GetActiveDocumentPath();
            string modelName;
            // The model name becomes both the cloud project name and the default file name. A null
            // path becomes "project", and if parsing throws or gives a blank name the document
            // title is used instead. Example: a path ending in Tower.rvt gives "Tower", so the
            // default file is "Tower_keynotes.txt".
            try { modelName = Path.GetFileNameWithoutExtension(projectPath ?? "project"); }
            catch { modelName = doc.Title ?? "project"; }
            if (string.IsNullOrWhiteSpace(modelName)) modelName = doc.Title ?? "project";

            var projectFileName = modelName + "_keynotes.txt";

            // Step 1: Prompt for keynote source
            var sourceSelection = PromptKeynoteSource(settings);
            // Null means the user cancelled the source dialog or the file picker.
            if (sourceSelection == null) return Result.Cancelled;

            // sourceFilePath is set only for CopyFromProject and is null for the other two
            // sources.
            var (source, sourceFilePath) = sourceSelection.Value;

            // Validate office master path when needed
            if (source == KeynoteSource.OfficeMaster)
            {
                // Office-master generation needs a configured path and an existing file; checking
                // both now stops the command before any cloud project or output file is created.
                if (string.IsNullOrEmpty(settings.OfficeStandardPath))
                {
                    TaskDialog.Show("Keynotes", "Office standard file path is not configured.\nPlease set it in Settings first.");
                    return Result.Cancelled;
                }
                if (!File.Exists(settings.OfficeStandardPath))
                {
                    TaskDialog.Show("Keynotes", $"Office standard file not found:\n{settings.OfficeStandardPath}");
                    return Result.Cancelled;
                }
            }

            // Step 2: Cloud or Local choice
            var saveChoice = PromptCloudOrLocal(
                !string.IsNullOrWhiteSpace(settings.LicenseKey) && !string.IsNullOrWhiteSpace(settings.ProxyUrl));

            // The cloud option is treated as available only when both a license key and a proxy
            // URL are set. Null covers Cancel, closing the dialog, and picking cloud without that
            // configuration.
            if (saveChoice == null) return Result.Cancelled;

            // true selects the cloud path and false the local path.
            if (saveChoice == true)
                return GenerateToCloud(settings, settingsProvider, doc, revitService,
                    projectDir, modelName, projectFileName, source, sourceFilePath);
            else
                return GenerateToLocal(settings, revitService, projectDir, projectFileName,
                    source, sourceFilePath, doc);
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }

    // =========================================================================
    // PROMPTS
    // =========================================================================

    /// <summary>
    /// Step 1: Choose keynote source — Blank, Copy from Project, or Office Master.
    /// Returns (source, sourceFilePath) where sourceFilePath is only set for CopyFromProject.
    /// Returns null if cancelled.
    /// </summary>
    private static (KeynoteSource Source, string SourceFilePath)? PromptKeynoteSource(SettingsModel settings)
    {
        // With CommonButtons set to None, the command links are the only choices, so Cancel is
        // added as a link of its own.
        var dialog = new TaskDialog("Generate Project Keynotes")
        {
            MainInstruction = "How would you like to create your keynotes?",
            MainContent = "Choose a starting point for your project keynote file:",
            CommonButtons = TaskDialogCommonButtons.None
        };

        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
            "Create Blank",
            "Start with an empty keynote file.\nYou can add keynotes manually or with AI assistance.");

        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
            "Copy from Project",
            "Copy keynotes from another project's keynote file.\nBrowse to select an existing .txt keynote file.");

        // The office option is always listed, but when no path is set its label says so, and
        // choosing it is treated as a cancel below.
        var hasOffice = !string.IsNullOrEmpty(settings.OfficeStandardPath);
        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3,
            hasOffice ? "Create from Office Master" : "Create from Office Master (not configured)",
            hasOffice
                ? $"Generate from your office standard keynotes.\n{settings.OfficeStandardPath}"
                : "Set the office standard path in Settings first.");

        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "Cancel");

        var result = dialog.Show();

        // Maps the clicked link to a source. Blank and office master carry no file path, Copy from
        // Project hands off to the file picker, and Cancel, closing the dialog or an unconfigured
        // office master all give null.
        return result switch
        {
            TaskDialogResult.CommandLink1 => (KeynoteSource.Blank, null),
            TaskDialogResult.CommandLink2 => PromptSelectSourceProject(),
            TaskDialogResult.CommandLink3 => hasOffice ? (KeynoteSource.OfficeMaster, null) : null,
            _ => null
        };
    }

    /// <summary>
    /// Sub-step for "Copy from Project": opens a file picker to select the source .txt file.
    /// Returns null if cancelled.
    /// </summary>
    private static (KeynoteSource Source, string SourceFilePath)? PromptSelectSourceProject()
    {
        // The default filter shows .txt keynote files, with All Files as a second choice.
        var openDialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select Source Keynote File",
            Filter = "Keynote Files (*.txt)|*.txt|All Files (*.*)|*.*",
            DefaultExt = "txt"
        };

        // ShowDialog returns a nullable bool; anything but true, whether Cancel or closing the
        // window, counts as no selection.
        if (openDialog.ShowDialog() != true) return null;

        return (KeynoteSource.CopyFromProject, openDialog.FileName);
    }

    /// <summary>
    /// Step 2: Ask whether to save cloud or local.
    /// Unlicensed users get cloud disabled (greyed label).
    /// </summary>
    private static bool? PromptCloudOrLocal(bool isLicensed)
    {
        // Returns true for cloud, false for local and null for cancel. The cloud link is present
        // either way; only its wording depends on isLicensed, and the check after Show decides
        // whether it can actually be used.
        var dialog = new TaskDialog("Generate Project Keynotes")
        {
            MainInstruction = "Where would you like to save your project keynotes?",
            MainContent = "Choose how your team will access the keynote file:",
            CommonButtons = TaskDialogCommonButtons.None
        };

        // Cloud option — disabled look for unlicensed users
        if (isLicensed)
        {
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                "Save to Cloud",
                "Host keynotes on the cloud for team sharing.\nChanges sync on save. Last save wins — coordinate edits with your team.");
        }
        else
        {
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                "Save to Cloud (License Required)",
                "Cloud sync requires a Smart Keynotes license.\nVisit Settings to enter your license key, or vendor.example to purchase one.");
        }

        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
            "Save Locally",
            "Save to a local or network drive.\nTeam members access via shared folder, OneDrive, or ACC.");

        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Cancel");

        var result = dialog.Show();

        // Choosing cloud while unlicensed shows how to activate a license, then cancels the whole
        // command instead of falling back to local.
        if (result == TaskDialogResult.CommandLink1)
        {
            // Cloud selected — verify license
            if (!isLicensed)
            {
                TaskDialog.Show("Keynotes", "Cloud saving requires a Smart Keynotes license.\n\nTo activate:\n1. Open Settings from the Smart Keynotes ribbon\n2. Enter your license key\n\nIf you don't have a license, visit vendor.example to purchase one.");
                return null;
            }
            return true;
        }
        // The Cancel link and closing the dialog both end up as null.
        if (result == TaskDialogResult.CommandLink2) return false;
        return null;
    }

    // =========================================================================
    // GENERATION PATHS
    // =========================================================================

    /// <summary>
    /// Generate from the chosen source, push to cloud.
    /// The source choice still matters — it determines what content
    /// gets pushed to the cloud as the initial keynote file.
    /// </summary>
    private static Result GenerateToCloud(
        SettingsModel settings,
        ISettingsProvider settingsProvider,
        Document doc,
        RevitKeynoteService revitService,
        string projectDir,
        string modelName,
        string projectFileName,
        KeynoteSource source,
        string sourceFilePath)
    {
        try
        {
            // The service is resolved inside the try, so a failure to resolve it also takes the
            // local fallback in the catch below.
            var cloudService = ServiceLocator.Resolve<Keynotes.AI.Services.CloudKeynoteService>();

            // Check if model already has a cloud project ID
            var existingProjectId = CloudSettingsStorage.GetCloudProjectId(doc);

            // A project ID stored in the document means the model is already linked to a cloud
            // project. Replacing that link needs explicit confirmation, because the new project
            // takes it over.
            if (existingProjectId.HasValue)
            {
                // Model already has cloud keynotes — check if it still exists
                var existingProjectName = CloudSettingsStorage.GetCloudProjectName(doc)
                    ?? $"Project #{existingProjectId}";

                // Try to get entry count for context
                var entryInfo = "";
                try
                {
                    // The entry count only adds context to the dialog, and download failures are
                    // swallowed so the message just leaves the count out. Task.Run with
                    // GetAwaiter().GetResult() blocks the Revit thread until the async call
                    // finishes and rethrows the original exception rather than an
                    // AggregateException.
                    var (existingTree, _) = Task.Run(async () =>
                        await cloudService.DownloadEntriesAsync(existingProjectId.Value, CancellationToken.None))
                        .GetAwaiter().GetResult();

                    // Example: a tree with 120 entries adds "It contains 120 keynote entries."; an
                    // empty tree leaves the text blank.
                    if (existingTree.AllEntries.Any())
                        entryInfo = $"\nIt contains {existingTree.AllEntries.Count()} keynote entries.\n";
                }
                catch { /* Proceed even if we can't read the entries */ }

                var confirmDialog = new TaskDialog("Cloud Keynotes Already Exist")
                {
                    MainInstruction = "This model is already connected to a cloud keynote project.",
                    MainContent = $"Cloud project: {existingProjectName}\n{entryInfo}\n" +
                        "Generating new keynotes will create a new cloud project and disconnect the existing one. " +
                        "Other team members using this model may lose access to the current keynotes.\n\n" +
                        "What would you like to do?",
                    CommonButtons = TaskDialogCommonButtons.None
                };

                confirmDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                    "Replace with New Cloud Project",
                    "Create a new cloud project and overwrite the connection.\n" +
                    "The old cloud project will remain but will no longer be linked to this model.");

                confirmDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                    "Cancel",
                    "Keep the existing cloud keynotes.");

                var confirmResult = confirmDialog.Show();
                // Any choice other than Replace, including closing the dialog, cancels and leaves
                // the existing link untouched.
                if (confirmResult != TaskDialogResult.CommandLink1)
                    return Result.Cancelled;
            }

            // Create a new cloud project
            var cloudProject = Task.Run(async () =>
                await cloudService.CreateProjectAsync(modelName)).GetAwaiter().GetResult();

            // Generate file from the selected source into the cache directory
            var cacheDir = GetCloudCacheDir(cloudProject.Id);
            // Each cloud project gets its own cache folder, named by its ID. The extension is
            // stripped because GenerateFile takes the directory and the base name separately.
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(projectFileName);
            var fileService = ServiceLocator.Resolve<KeynoteFileService>();

            // Uses the same generator as the local path; only the target directory is different.
            var localPath = GenerateFile(fileService, source, sourceFilePath, settings.OfficeStandardPath, cacheDir, fileNameWithoutExt);

            // Push the generated file to cloud
            if (source != KeynoteSource.Blank)
            {
                // A blank file is not uploaded, so the new cloud project keeps whatever
                // CreateProjectAsync gave it. The other sources push the generated file's
                // contents.
                Task.Run(async () =>
                    await cloudService.UploadFromFileAsync(cloudProject.Id, localPath)).GetAwaiter().GetResult();
            }

            // Store configuration — Both Revit (document-level) and app (settings)
            revitService.SetKeynoteFilePath(localPath);
            // Settings keep the project ID and cache path for this user; GenerateToLocal clears
            // both fields again when a linked model is switched to a local file.
            settings.CloudProjectId = cloudProject.Id;
            settings.CloudCacheFilePath = localPath;
            settingsProvider.Save(settings);

            // Store cloud project ID in Revit Extensible Storage for cross-user auto-connect
            using (var trans = new Transaction(doc, "Set Cloud Keynote Project"))
            {
                // Writing to the document's storage changes the model, so Revit needs an open
                // transaction. Under TransactionMode.Manual, the command must start and commit
                // that transaction itself.
                trans.Start();
                CloudSettingsStorage.SetCloudProject(doc, cloudProject.Id, cloudProject.ProjectName);
                trans.Commit();
            }

            NotifyKeynoteFileChanged();

            var sourceDesc = GetSourceDescription(source);
            TaskDialog.Show("Keynotes", $"Project keynotes saved to cloud!\n\n" +
                $"Project: {cloudProject.ProjectName}\n" +
                $"Source: {sourceDesc}\n\n" +
                $"Changes sync to the cloud each time you save.\n" +
                $"Licensed team members will auto-connect when they open this model.\n\n" +
                $"Note: Cloud sync is last-save-wins. Coordinate edits with your team\n" +
                $"to avoid overwriting each other's changes.");
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Any failure, whether in creating, generating, uploading or storing, falls back to
            // the local path. No document is passed, so GenerateToLocal skips its cloud-switch
            // warning and leaves any stored cloud link in place.
            TaskDialog.Show("Keynotes", $"Cloud setup failed:\n{ex.Message}\n\nFalling back to local save...");
            return GenerateToLocal(settings, revitService, projectDir, projectFileName,
                source, sourceFilePath);
        }
    }

    /// <summary>
    /// Generate from the chosen source, save locally (no cloud).
    /// </summary>
    private static Result GenerateToLocal(
        SettingsModel settings,
        RevitKeynoteService revitService,
        string projectDir,
        string projectFileName,
        KeynoteSource source,
        string sourceFilePath,
        Document doc = null)
    {
        // Warn if switching from a cloud-connected model to local
        var existingCloudId = doc == null ? null : CloudSettingsStorage.GetCloudProjectId(doc);
        // doc is optional: Execute passes it and the cloud fallback does not. When the document
        // already holds a cloud project ID, the user must confirm the switch before anything is
        // written.
        if (doc != null)
        {
            if (existingCloudId.HasValue)
            {
                var projectName = CloudSettingsStorage.GetCloudProjectName(doc) ?? $"Project #{existingCloudId}";
                var switchWarning = new TaskDialog("Cloud Keynotes Active")
                {
                    MainInstruction = "This model is currently connected to cloud keynotes.",
                    MainContent = $"Cloud project: {projectName}\n\n" +
                    "Generating a local keynote file will disconnect from the cloud project. " +
                    "Changes will no longer sync to the cloud, and other team members will not " +
                    "see your edits.\n\nContinue with local file?",
                    CommonButtons = TaskDialogCommonButtons.None
                };
                switchWarning.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                    "Yes, Switch to Local",
                    "Generate a local keynote file and disconnect from the cloud project.");
                switchWarning.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                    "Cancel",
                    "Keep the existing cloud keynotes.");

                var switchResult = switchWarning.Show();
                // Any choice but the Yes link cancels, leaving the cloud link and settings as they
                // were.
                if (switchResult != TaskDialogResult.CommandLink1)
                    return Result.Cancelled;
            }
        }

        // Null means the save dialog was cancelled.
        var targetPath = PromptSaveLocation(projectDir, projectFileName);
        if (targetPath == null) return Result.Cancelled;

        // For an existing file, the user picks Overwrite or Backup. Only an explicit cancel stops
        // here, because PromptFileExists returns the same path for both other choices.
        if (File.Exists(targetPath))
        {
            if (PromptFileExists(targetPath) == null)
                return Result.Cancelled;
        }

        // The chosen path is split into directory and base name for the file service, and the path
        // it returns is the one Revit is pointed at. Example: C:\Jobs\Tower_keynotes.txt splits
        // into C:\Jobs and Tower_keynotes.
        var outputDir = Path.GetDirectoryName(targetPath);
        var outputName = Path.GetFileNameWithoutExtension(targetPath);

        var fileService = ServiceLocator.Resolve<KeynoteFileService>();
        var savedPath = GenerateFile(fileService, source, sourceFilePath,
            settings.OfficeStandardPath, outputDir, outputName);

        revitService.SetKeynoteFilePath(savedPath);
        // The cloud link is cleared only after the new local file exists and Revit points at it,
        // so an exception during generation leaves the cloud connection as it was.
        if (existingCloudId.HasValue)
        {
            using (var trans = new Transaction(doc, "Clear Cloud Keynote Project"))
            {
                trans.Start();
                CloudSettingsStorage.ClearCloudProject(doc);
                trans.Commit();
            }
            // The settings are cleared to match the document, then saved through a freshly
            // resolved provider, because this path is not given one.
            settings.CloudProjectId = null;
            settings.CloudCacheFilePath = null;
            ServiceLocator.Resolve<ISettingsProvider>().Save(settings);
        }
        NotifyKeynoteFileChanged();

        var sourceDesc = GetSourceDescription(source);
        TaskDialog.Show("Keynotes", $"Project keynotes generated ({sourceDesc}):\n{savedPath}\n\nRevit keynote settings updated.");
        return Result.Succeeded;
    }

    // =========================================================================
    // HELPERS
    // =========================================================================

    /// <summary>
    /// Local cache directory for a cloud project's keynote file; created if missing.
    /// </summary>
    private static string GetCloudCacheDir(int projectId)
    {
        // Example: project 42 gives a folder ending in Keynotes\CloudCache\42 under the roaming
        // application data folder.
        var cacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Keynotes", "CloudCache", projectId.ToString());
        if (!Directory.Exists(cacheDir))
            Directory.CreateDirectory(cacheDir);
        return cacheDir;
    }

    /// <summary>
    /// Generate a keynote file from the chosen source.
    /// </summary>
    private static string GenerateFile(
        KeynoteFileService fileService,
        KeynoteSource source,
        string sourceFilePath,
        string officeMasterPath,
        string targetDir,
        string modelName)
    {
        // An unknown source throws. In the cloud path that exception reaches its catch, and the
        // local retry there throws the same way, ending in Execute's catch.
        return source switch
        {
            KeynoteSource.Blank => fileService.GenerateBlankFile(targetDir, modelName),
            KeynoteSource.CopyFromProject => fileService.CopyFromProject(sourceFilePath, targetDir, modelName),
            KeynoteSource.OfficeMaster => fileService.GenerateProjectFile(officeMasterPath, targetDir, modelName),
            _ => throw new InvalidOperationException($"Unknown keynote source: {source}")
        };
    }

    /// <summary>
    /// Human-readable description of the source for user-facing messages.
    /// </summary>
    private static string GetSourceDescription(KeynoteSource source)
    {
        // Unlike GenerateFile, an unknown source gets generic wording here instead of throwing,
        // since the result only appears in messages.
        return source switch
        {
            KeynoteSource.Blank => "blank keynote file",
            KeynoteSource.CopyFromProject => "copied from another project",
            KeynoteSource.OfficeMaster => "generated from office master",
            _ => "keynote file"
        };
    }

    /// <summary>
    /// Prompt when the target project keynote file already exists.
    /// Returns the save path to use, or null if cancelled.
    /// </summary>
    private static string PromptFileExists(string targetPath)
    {
        // Returns targetPath for both Overwrite and Backup; the caller only tells null apart from
        // non-null.
        var dialog = new TaskDialog("Keynotes - File Exists")
        {
            MainInstruction = "Project keynote file already exists",
            MainContent = $"The file already exists:\n{targetPath}\n\nWhat would you like to do?",
            CommonButtons = TaskDialogCommonButtons.None
        };

        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Overwrite",
            "Replace the existing file with the new keynotes.");
        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Backup & Generate",
            "Create a .bak copy of the existing file, then generate new keynotes.");
        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Cancel",
            "Do not generate a new file.");

        var result = dialog.Show();
        if (result == TaskDialogResult.CommandLink3) return null;

        // The backup name is the target path plus .bak, e.g. Tower_keynotes.txt.bak, and it
        // replaces any earlier backup with that name. It is written before generation replaces the
        // original.
        if (result == TaskDialogResult.CommandLink2)
        {
            var bakPath = targetPath + ".bak";
            File.Copy(targetPath, bakPath, overwrite: true);
        }

        return targetPath;
    }

    /// <summary>
    /// Notify UI that keynote file has changed.
    /// </summary>
    private static void NotifyKeynoteFileChanged()
    {
        // Close unbound Keynote Manager — if one is open with stale data,
        // generating a new keynote file should invalidate it
        try { OpenKeynoteManagerCommand.CloseIfOpen(); }
        catch { /* Not critical */ }

        // Event-driven refresh for Browser and Office Checker
        try
        {
            // Each notification sits in its own try, so a failure to close the manager does not
            // stop the browser refresh.
            Keynotes.Revit.App.KeynotesApplication.RaiseBrowserRefresh();
        }
        catch { /* Not critical */ }
    }

    /// <summary>
    /// Returns the full path chosen in the save dialog, or null when the user cancels. The default
    /// directory is used only if it exists; otherwise the dialog starts in My Documents.
    /// </summary>
    private static string PromptSaveLocation(string defaultDirectory, string defaultFileName)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save Project Keynotes",
            Filter = "Keynote Files (*.txt)|*.txt|All Files (*.*)|*.*",
            DefaultExt = "txt",
            FileName = defaultFileName,
            InitialDirectory = defaultDirectory
        };
        if (!Directory.Exists(defaultDirectory))
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        if (dialog.ShowDialog() != true) return null;
        return dialog.FileName;
    }
}
