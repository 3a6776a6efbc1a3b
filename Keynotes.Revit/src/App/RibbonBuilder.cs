/*
 * Builds the add-in's ribbon buttons. Build adds three panels, in call order, to the "Smart
 * Keynotes" tab, which must already exist before CreateRibbonPanel can use its name. Each panel
 * method passes its button settings to AddButton, which ties the button to a command class in this
 * assembly by full name and attaches icons through LoadImage. LoadImage tries an embedded pack
 * resource first, then PNG files next to the assembly. If no icon loads, the button is still
 * added, just without an image.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace Keynotes.Revit.App;

/// <summary>
/// Builds the ribbon panels and buttons on the Smart Keynotes tab.
/// </summary>
public static class RibbonBuilder
{
    /// <summary>
    /// Read once. Revit loads each button's command class from this assembly file, and LoadImage
    /// uses its folder for the file fallback.
    /// </summary>
    private static readonly string AssemblyPath = Assembly.GetExecutingAssembly().Location;

    /// <summary>
    /// Panels appear left to right in this order. An exception from a builder propagates to the
    /// caller, so panels already built stay and later ones are skipped.
    /// </summary>
    public static void Build(UIControlledApplication app)
    {
        BuildManagePanel(app);
        BuildSmartKeynotePanel(app);
        BuildAuditPanel(app);
    }

    private static void BuildManagePanel(UIControlledApplication app)
    {
        var panel = app.CreateRibbonPanel("Smart Keynotes", "Manage");

        AddButton(panel, "KeynoteManager", "Keynote\nManager",
            "Keynotes.Revit.Commands.OpenKeynoteManagerCommand",
            "Open the Keynote Manager — browse, edit, audit, and manage all keynotes",
            "AppLogo16", "AppLogo32");
        AddButton(panel, "GenerateProjectFile", "Generate\nProject Keynotes",
            "Keynotes.Revit.Commands.GenerateProjectFileCommand",
            "Generate project keynotes from office standard — save locally or to the cloud",
            "Generate16", "Generate32");
        AddButton(panel, "KeynoteBrowser", "Keynote\nBrowser",
            "Keynotes.Revit.Commands.ToggleKeynoteBrowserCommand",
            "Toggle the dockable Keynote Browser panel — browse and apply keynotes without opening the full manager",
            "Search16", "Search32");

        panel.AddSeparator();

        AddButton(panel, "Settings", "Settings",
            "Keynotes.Revit.Commands.SettingsCommand",
            "Configure add-in settings",
            "Settings16", "Settings32");

        // Only the About button is guarded. If adding it throws, a dialog shows the exception and
        // Build still goes on to the remaining panels.
        try
        {
            // The newline followed by a space gives this label a blank second line, so it matches
            // the two-line labels of the other buttons.
            AddButton(panel, "About", "About\n ",
                "Keynotes.Revit.Commands.AboutCommand",
                "About Smart Keynotes — version, license, and copyright information",
                "Info16", "Info32");
        }
        catch (Exception ex)
        {
            TaskDialog.Show("About Button Error", ex.ToString());
        }
    }

    private static void BuildSmartKeynotePanel(UIControlledApplication app)
    {
        var panel = app.CreateRibbonPanel("Smart Keynotes", "Smart Keynotes");

        AddButton(panel, "SmartElementKeynote", "Element\nKeynote",
            "Keynotes.Revit.Commands.SmartElementKeynoteCommand",
            "Smart Element Keynote — browse, create, or AI-generate a keynote and assign to selected elements",
            "SmartKeynote_Element16", "SmartKeynote_Element32");
        AddButton(panel, "SmartUserKeynote", "User\nKeynote",
            "Keynotes.Revit.Commands.SmartUserKeynoteCommand",
            "Smart User Keynote — browse, create, or AI-generate a keynote for User Keynote tagging",
            "SmartKeynote_User16", "SmartKeynote_User32");
        AddButton(panel, "SmartMaterialKeynote", "Material\nKeynote",
            "Keynotes.Revit.Commands.SmartMaterialKeynoteCommand",
            "Smart Material Keynote — browse, create, or AI-generate a keynote and assign to materials",
            "SmartKeynote_Material16", "SmartKeynote_Material32");

        panel.AddSeparator();

        AddButton(panel, "SmartAssign", "Smart\nAssign",
            "Keynotes.Revit.Commands.SmartAssignCommand",
            "Select elements first, then pick a keynote to assign to all of them",
            "SmartAssign16", "SmartAssign32");
    }

    private static void BuildAuditPanel(UIControlledApplication app)
    {
        var panel = app.CreateRibbonPanel("Smart Keynotes", "Audit");

        AddButton(panel, "UsageInspector", "Usage\nInspector",
            "Keynotes.Revit.Commands.UsageInspectorCommand",
            "Find all elements using a specific keynote and navigate to them",
            "Search16", "Search32");
        AddButton(panel, "DuplicateNotes", "Duplicate\nNotes",
            "Keynotes.Revit.Commands.DuplicateNotesCommand",
            "Find keynotes with duplicate text in the current file",
            "Duplicate16", "Duplicate32");
        AddButton(panel, "MissingKeynotes", "Missing\nKeynotes",
            "Keynotes.Revit.Commands.MissingKeynotesCommand",
            "Find keynotes used in the model but missing from the keynote file",
            "Missing16", "Missing32");
        // The QA Report button reuses the Missing icons, just as Usage Inspector reuses the Search
        // icons. LoadImage loads the images again for each button.
        AddButton(panel, "QAReport", "QA\nReport",
            "Keynotes.Revit.Commands.QAReportCommand",
            "Check the keynote file against the model: missing, unused, orphaned, empty and duplicate keynotes",
            "Missing16", "Missing32");

        panel.AddSeparator();

        AddButton(panel, "OfficeStandard", "Office\nStandard",
            "Keynotes.Revit.Commands.OfficeStandardCommand",
            "Compare project keynotes against the office standard file",
            "OfficeStandard16", "OfficeStandard32");
        AddButton(panel, "PurgeUnused", "Purge\nUnused",
            "Keynotes.Revit.Commands.PurgeUnusedCommand",
            "Find and remove keynotes not assigned to any elements in the model",
            "Info16", "Info32");
    }

    private static void AddButton(
        RibbonPanel panel,
        string name,
        string text,
        string className,
        string tooltip,
        string? smallIconName = null,
        string? largeIconName = null)
    {
        // Revit finds the command by this full class name inside AssemblyPath, so the string must
        // match the command's namespace and class name exactly.
        var buttonData = new PushButtonData(name, text, AssemblyPath, className)
        {
            ToolTip = tooltip
        };

        // Both images are optional. A null name or a failed load leaves that image unset instead
        // of stopping the button from being added.
        if (largeIconName != null)
        {
            var largeImage = LoadImage(largeIconName);
            if (largeImage != null)
                buttonData.LargeImage = largeImage;
        }

        if (smallIconName != null)
        {
            var smallImage = LoadImage(smallIconName);
            if (smallImage != null)
                buttonData.Image = smallImage;
        }

        panel.AddItem(buttonData);
    }

    /// <summary>
    /// Load an icon from embedded resources, falling back to PNG files next to the assembly.
    /// </summary>
    private static BitmapImage? LoadImage(string imageName)
    {
        try
        {
            // The pack URI points into the Resources folder embedded in the Keynotes.Revit
            // assembly. For example, "Search32" maps to Resources/Search32.png there.
            var uri = new Uri(
                "pack://application:,,,/Keynotes.Revit;component/Resources/" + imageName + ".png",
                UriKind.Absolute);
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            // OnLoad reads the image during EndInit, so a missing resource throws inside this try
            // and moves control to the file fallback.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            image.Freeze();
            return image;
        }
        catch
        {
            try
            {
                var assemblyDir = Path.GetDirectoryName(AssemblyPath);
                // Location can be an empty string, for example for an assembly loaded from bytes.
                // Then there is no folder to search.
                if (string.IsNullOrEmpty(assemblyDir)) return null;

                // The Resources subfolder is checked before the assembly folder itself, and the
                // first existing file is used.
                var candidates = new[]
                {
                    Path.Combine(assemblyDir, "Resources", imageName + ".png"),
                    Path.Combine(assemblyDir, imageName + ".png")
                };

                foreach (var candidate in candidates)
                {
                    if (!File.Exists(candidate)) continue;

                    var image = new BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri(candidate);
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
            catch { /* icon is optional */ }

            // This is reached when no candidate file exists or the fallback itself throws.
            // AddButton treats the null as "no image".
            return null;
        }
    }
}
