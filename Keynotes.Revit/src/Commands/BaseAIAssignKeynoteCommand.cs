/*
 * Runs a Revit command that profiles the selected elements and the project, lets the user draft a
 * keynote in an AI dialog, saves it into the project's keynote file, and then applies it according
 * to the subclass's Target. Execute stops early if the licence check fails, the selection is
 * empty, the AI service is unavailable, or no keynote file exists on disk. It then calls
 * GatherBIMContext, which fills a BIMElementContext through DetectUnitSystem and
 * ReadProjectLocation. That context reaches the dialog twice, as a one-line summary and as a
 * labeled block. On confirmation the tree is saved with a backup and synced, the keynote table is
 * reloaded, and BaseAssignKeynoteCommand's static helpers do the assignment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Models;
using Keynotes.Core.Services;
using Keynotes.Revit.Services;
using Keynotes.UI.App;
using Keynotes.UI.ViewModels;
using Keynotes.UI.Views;

namespace Keynotes.Revit.Commands;

/// <summary>
/// Subclasses supply only Target and share every other step. The User target never asks for
/// elements, because its keynote is reported or tagged rather than written to element parameters.
/// </summary>
public abstract class BaseAIAssignKeynoteCommand : IExternalCommand
{
    protected abstract KeynoteAssignTarget Target { get; }

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // License gate
            if (!Keynotes.Revit.Services.LicenseGuard.RequireLicense())
                return Result.Cancelled;
            var uiDoc = commandData.Application.ActiveUIDocument;
            var doc = uiDoc.Document;
            var selectedIds = new List<ElementId>(uiDoc.Selection.GetElementIds());
            // Elements already selected when the command starts are used as they are. Picking is
            // prompted only for the Element and Material targets when that selection is empty, and
            // pressing Esc during the pick ends the command as Cancelled.
            if (Target != KeynoteAssignTarget.User && selectedIds.Count == 0)
            {
                try
                {
                    selectedIds = uiDoc.Selection.PickObjects(
                        ObjectType.Element,
                        "Select elements to assign keynotes, then press Finish")
                        .Select(r => r.ElementId)
                        .ToList();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }

                if (selectedIds.Count == 0)
                {
                    TaskDialog.Show("Keynotes", "No elements selected.");
                    return Result.Cancelled;
                }
            }

            // Both checks are needed and both stop before any file is touched: the first covers a
            // service that was never registered, the second a registered service with no key set.
            if (!ServiceLocator.IsRegistered<IAIService>())
            {
                TaskDialog.Show("Keynotes", "AI service not available. Configure your API key first.");
                return Result.Cancelled;
            }

            var aiService = ServiceLocator.Resolve<IAIService>();

            if (!aiService.IsConfigured)
            {
                TaskDialog.Show("Keynotes", "OpenAI API key not configured.\nUse Configure AI to set it up.");
                return Result.Cancelled;
            }

            // Load current keynote file
            var svc = new RevitKeynoteService(commandData.Application);

            // Auto-connect to cloud if project is linked
            Keynotes.Revit.Services.CloudSyncHelper.TryAutoConnectCloudProject(commandData.Application);
            // The path comes from a RevitKeynoteService created for this application, and the file
            // must already exist on disk. The project database is initialized from that same path
            // before the tree is loaded from it.
            string keynoteFilePath = svc.GetKeynoteFilePath();
            if (string.IsNullOrEmpty(keynoteFilePath) || !File.Exists(keynoteFilePath))
            {
                TaskDialog.Show("Keynotes", "No valid keynote file found for this project.");
                return Result.Cancelled;
            }
            App.KeynotesApplication.InitializeProjectDatabase(keynoteFilePath);
            var fileService = ServiceLocator.Resolve<KeynoteFileService>();
            KeynoteTree tree = fileService.LoadTree(keynoteFilePath);
            var bimCtx = GatherBIMContext(doc, uiDoc, selectedIds);
            var aiDescSummary = bimCtx.ToDescriptionSummary();

            var aiVm = new AIGenerateKeynoteViewModel(aiService, tree,
                aiDescSummary, bimCtx.ToAIContextBlock());
            var dialog = new AIGenerateKeynoteDialog(aiVm);
            bool? dialogResult = dialog.ShowDialog();

            // A dialog result other than true, or any of the three confirmed values left blank,
            // ends the command with the file and the model unchanged.
            if (dialogResult != true || string.IsNullOrWhiteSpace(aiVm.ConfirmedText)
                || string.IsNullOrWhiteSpace(aiVm.ConfirmedParentId)
                || string.IsNullOrWhiteSpace(aiVm.ConfirmedId))
                return Result.Cancelled;

            string parentId = aiVm.ConfirmedParentId;
            string keynoteId = aiVm.ConfirmedId;

            // Save to keynote file
            var newEntry = new KeynoteEntry(keynoteId, parentId, aiVm.ConfirmedText);
            // The result of AddOrUpdate is assigned back to tree, so the saved file, the cloud
            // sync and the later assignment all use the tree that holds the new entry.
            tree = tree.AddOrUpdate(newEntry);
            fileService.SaveTree(tree, keynoteFilePath, backup: true);

            // Sync to cloud
            Keynotes.Revit.Services.CloudSyncHelper.SyncToCloud(tree, null);

            // Store metadata
            try
            {
                var repo = Keynotes.UI.App.ServiceLocator.Resolve<Keynotes.Core.Interfaces.IKeynoteRepository>();
                var metadata = new Keynotes.Core.Models.KeynoteMetadata
                {
                    KeynoteId = keynoteId,
                    SourceType = "Project",
                    StandardStatus = "Active",
                    Notes = "AI-generated",
                    ModifiedDate = DateTime.UtcNow
                };
                // The upsert runs on a pool thread and is not awaited, so the command can return
                // before the metadata is stored. Exceptions from the upsert, or from resolving the
                // repository, are swallowed and do not affect the assignment.
                Task.Run(async () => { try { await repo.UpsertAsync(metadata); } catch (Exception) { } });
            }
            catch (Exception) { }

            // Reload keynote table into Revit immediately before assigning
            try
            {
                // The reload runs in its own committed transaction before the assignment
                // transaction opens. If it fails, the failure is ignored and assignment still goes
                // ahead.
                using (var reloadTx = new Transaction(doc, "Reload Keynotes"))
                {
                    reloadTx.Start();
                    svc.ReloadKeynoteTable(null);
                    reloadTx.Commit();
                }
            }
            catch (Exception) { }

            // Only Element and Material write parameters, using the ID confirmed in the dialog.
            // User only reports the new keynote, and any other Target value returns Cancelled.
            return Target switch
            {
                KeynoteAssignTarget.Element => BaseAssignKeynoteCommand.AssignToElements(doc, selectedIds, keynoteId),
                KeynoteAssignTarget.User => HandleUserKeynote(keynoteId, aiVm.ConfirmedText),
                KeynoteAssignTarget.Material => BaseAssignKeynoteCommand.AssignToMaterials(doc, selectedIds, keynoteId),
                _ => Result.Cancelled
            };
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// Nothing is placed in the model here. The dialog shows the ID, the text and the menu path for
    /// placing a User Keynote tag by hand.
    /// </summary>
    private static Result HandleUserKeynote(string keynoteId, string keynoteText)
    {
        TaskDialog.Show("Keynotes",
            $"New keynote created: '{keynoteId}'\n{keynoteText}\n\n" +
            "To place as a User Keynote tag:\n" +
            "Annotate > Tag > Keynote > User Keynote");
        return Result.Succeeded;
    }

    // ── BIMElementContext + helpers ──────────────────────────────────────────

    /// <summary>
    /// Auto-detects imperial vs metric from Revit's project unit length format options.
    /// </summary>
    internal static bool DetectUnitSystem(Document doc)
    {
        // Only millimeters, centimeters and meters count as metric. Feet, inches, any other length
        // unit, or an exception while reading the units all return false, which callers treat as
        // imperial.
        try
        {
            var lengthUnit = doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
            return lengthUnit == UnitTypeId.Millimeters
                || lengthUnit == UnitTypeId.Centimeters
                || lengthUnit == UnitTypeId.Meters;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads project location info (Address parameter + inferred country).
    /// </summary>
    internal static void ReadProjectLocation(Document doc, BIMElementContext ctx)
    {
        // Country comes from the first non-blank of the Project Country and Country parameters, in
        // that order. Address inference runs only when both are missing or blank. For example, an
        // address ending ", TX 75001" with neither parameter set yields United States. An
        // exception leaves ctx filled only as far as it got.
        try
        {
            var pInfo = doc.ProjectInformation;
            if (pInfo == null) return;

            var addr = pInfo.Address;
            if (!string.IsNullOrWhiteSpace(addr))
                ctx.ProjectAddress = addr.Trim();

            // Try known project parameters that firms fill in with jurisdiction
            var countryGuesses = new[]
            {
                pInfo.LookupParameter("Project Country")?.AsString(),
                pInfo.LookupParameter("Country")?.AsString(),
            };

            string? country = countryGuesses.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));

            // Last resort: infer from address text patterns
            if (string.IsNullOrEmpty(country))
                country = InferCountryFromAddress(addr);

            if (!string.IsNullOrWhiteSpace(country))
                ctx.ProjectCountry = country.Trim();
        }
        catch { /* non-critical — project info unavailable */ }
    }

    private static string? InferCountryFromAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return null;
        // Country names and the ", US" and ", UK" markers are matched on an upper-cased copy, in
        // order, and the first match wins. For example, "..., San Jose, CA 95112" is not Canada
        // because the lookahead rejects ", CA " followed by five digits, so it falls through to
        // the postal-code checks.
        var upper = address.ToUpperInvariant();

        if (upper.Contains("UNITED STATES") || upper.Contains(", US") || upper.Contains("USA"))
            return "United States";
        // ", CA " followed by a ZIP is California, left to the US state + ZIP pattern below.
        if (upper.Contains("CANADA") || System.Text.RegularExpressions.Regex.IsMatch(upper, @", CA (?!\s*\d{5})"))
            return "Canada";
        if (upper.Contains("UNITED KINGDOM") || upper.Contains(", UK"))
            return "United Kingdom";
        if (upper.Contains("AUSTRALIA"))
            return "Australia";
        if (upper.Contains("GERMANY") || upper.Contains("DEUTSCHLAND"))
            return "Germany";
        if (upper.Contains("FRANCE"))
            return "France";

        // Postal code patterns in the last address segment
        var parts = address.Split(',');
        if (parts.Length >= 2)
        {
            var lastPart = parts[parts.Length - 1].Trim();
            // "TX 75001" or "NY 10001" — US state + ZIP
            if (System.Text.RegularExpressions.Regex.IsMatch(lastPart, @"^[A-Z]{2}\s+\d{5}"))
                return "United States";
            // Canadian postal code "A1A 1A1" (with or without internal space)
            if (System.Text.RegularExpressions.Regex.IsMatch(lastPart, @"[A-Z]\d[A-Z]\s*\d[A-Z]\d"))
                return "Canada";
            // UK postcode (e.g. SW1A 1AA, EC1A 1BB, M1 4BT) — letter+digit then space then digit+2letters
            if (System.Text.RegularExpressions.Regex.IsMatch(lastPart, @"[A-Z]{1,2}\d[A-Z\d]?\s*\d[A-Z]{2}"))
                return "United Kingdom";
        }

        return null;
    }

    /// <summary>
    /// Fills the context in three stages: unit system and location, then active-view data, then a
    /// per-element profile. With an empty selection, which the User target allows, it returns after
    /// the view stage and ElementCount stays at 0.
    /// </summary>
    private static BIMElementContext GatherBIMContext(Document doc, UIDocument uiDoc, IList<ElementId> selectedIds)
    {
        var ctx = new BIMElementContext();

        // Unit system
        bool isMetric = DetectUnitSystem(doc);
        ctx.UnitSystem = isMetric ? "Metric" : "Imperial";

        // Project location
        ReadProjectLocation(doc, ctx);

        // Active view context
        Autodesk.Revit.DB.View activeView = uiDoc.ActiveView;
        if (activeView != null)
        {
            ctx.ViewName = activeView.Name;
            ctx.ViewType = activeView.ViewType.ToString();
            try
            {
                var viewLevelParam = activeView.get_Parameter(BuiltInParameter.PLAN_VIEW_LEVEL);
                if (viewLevelParam != null)
                    ctx.ViewLevel = viewLevelParam.AsValueString();
            }
            catch { }
        }

        if (selectedIds.Count == 0) return ctx;

        // Gather profile from selected elements
        var categories = new HashSet<string>();
        var typeNames = new HashSet<string>();
        var materials = new HashSet<string>();
        var levels = new HashSet<string>();
        var assemblyCodes = new HashSet<string>();
        var existingKeynotes = new HashSet<string>();
        var wallTypeDetails = new HashSet<string>();
        var structuralUsages = new HashSet<string>();

        // IDs that no longer resolve to an element are skipped, but they still count toward
        // ElementCount, which is set from the selection size.
        foreach (var eid in selectedIds)
        {
            var el = doc.GetElement(eid);
            if (el == null) continue;

            // Category
            if (el.Category != null)
                categories.Add(el.Category.Name);

            // Type name + type properties
            var typeId = el.GetTypeId();
            if (typeId != ElementId.InvalidElementId)
            {
                var elType = doc.GetElement(typeId);
                if (elType != null)
                {
                    typeNames.Add(elType.Name);

                    // Keynote param from type (often carries a code even when instance doesn't)
                    var typeKeynote = elType.get_Parameter(BuiltInParameter.KEYNOTE_PARAM)?.AsString();
                    if (!string.IsNullOrEmpty(typeKeynote))
                        existingKeynotes.Add(typeKeynote);

                    // The ?? falls back to Assembly Code only when Assembly Description is missing
                    // or returns null. An empty description string is kept, then dropped by the
                    // check below with no fallback.
                    var assemblyCode = elType.LookupParameter("Assembly Description")?.AsString()
                                    ?? elType.LookupParameter("Assembly Code")?.AsString();
                    if (!string.IsNullOrEmpty(assemblyCode))
                        assemblyCodes.Add(assemblyCode);

                    // Wall type gets extra structural/thickness details
                    if (elType is WallType wt)
                    {
                        try
                        {
                            var compound = wt.GetCompoundStructure();
                            if (compound != null)
                            {
                                double width = compound.GetWidth();
                                // Compound width is in Revit's internal feet: multiplying by 304.8
                                // gives millimeters and by 12 gives inches. A 0.5 ft wall reads
                                // "152mm" in metric (152.4 rounded by F0) or 6.0" in imperial. A
                                // wall type with no compound structure adds nothing, and if
                                // reading the structure throws, only the type name is recorded.
                                string widthStr = isMetric
                                    ? $"{width * 304.8:F0}mm"
                                    : $"{width * 12:F1}\"";
                                wallTypeDetails.Add($"{wt.Name} ({widthStr} thick)");
                            }
                        }
                        catch { wallTypeDetails.Add(wt.Name); }
                    }
                }
            }

            // Level
            var levelId = el.LevelId;
            if (levelId != ElementId.InvalidElementId)
            {
                var level = doc.GetElement(levelId) as Level;
                if (level != null)
                    levels.Add(level.Name);
            }

            // Materials
            try
            {
                // GetMaterialIds(false) leaves out paint materials. An exception here skips only
                // this element's materials.
                var matIds = el.GetMaterialIds(false);
                foreach (var matId in matIds)
                {
                    var mat = doc.GetElement(matId) as Material;
                    if (mat != null)
                        materials.Add(mat.Name);
                }
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[AI Context] Keynotes exception: {ex.Message}"); }

            // Instance keynote param (what's already there)
            var instKeynote = el.get_Parameter(BuiltInParameter.KEYNOTE_PARAM)?.AsString();
            if (!string.IsNullOrEmpty(instKeynote))
                existingKeynotes.Add(instKeynote);

            // Structural usage (Framing / Posts / Columns / Footings / etc.) — high-value AI signal
            var structuralUsage = el.LookupParameter("Structural Usage")?.AsValueString();
            if (!string.IsNullOrEmpty(structuralUsage))
                structuralUsages.Add(structuralUsage);
        }

        ctx.ElementCount = selectedIds.Count;
        ctx.Categories = categories.ToList();
        ctx.FamilyTypes = typeNames.ToList();
        ctx.Materials = materials.ToList();
        ctx.Levels = levels.ToList();
        ctx.AssemblyDescriptions = assemblyCodes.ToList();
        ctx.ExistingKeynotes = existingKeynotes.ToList();
        ctx.WallTypeDetails = wallTypeDetails.ToList();
        ctx.StructuralUsages = structuralUsages.ToList();

        return ctx;
    }
}

/// <summary>
/// Rich context gathered from Revit elements for AI keynote generation.
/// </summary>
public sealed class BIMElementContext
{
    public List<string> Categories { get; set; } = new();
    public List<string> FamilyTypes { get; set; } = new();
    public List<string> Materials { get; set; } = new();
    public List<string> Levels { get; set; } = new();
    public List<string> AssemblyDescriptions { get; set; } = new();
    public List<string> ExistingKeynotes { get; set; } = new();
    public List<string> WallTypeDetails { get; set; } = new();
    public List<string> StructuralUsages { get; set; } = new();
    public int ElementCount { get; set; }
    public string? ViewName { get; set; }
    public string? ViewType { get; set; }
    public string? ViewLevel { get; set; }
    /// <summary>
    /// Defaults to Imperial, but GatherBIMContext always overwrites it, so ToAIContextBlock always
    /// emits a units line for gathered contexts.
    /// </summary>
    public string UnitSystem { get; set; } = "Imperial";

    /// <summary>
    /// Structured project location. Set by <see cref="BaseAIAssignKeynoteCommand.ReadProjectLocation"/> from
    /// Revit's ProjectInformation parameters (Address, Project Country, etc.).
    /// </summary>
    public string? ProjectAddress { get; set; }
    public string? ProjectCountry { get; set; }

    /// <summary>
    /// Joins the non-empty lists with " | " and uses only categories, types, wall details,
    /// materials and levels; an empty context gives "". Example: Categories [Walls] and FamilyTypes
    /// [Generic] give "Walls | Type: Generic".
    /// </summary>
    public string ToDescriptionSummary()
    {
        var parts = new List<string>();
        if (Categories.Count > 0) parts.Add(string.Join(", ", Categories));
        if (FamilyTypes.Count > 0) parts.Add($"Type: {string.Join(", ", FamilyTypes)}");
        if (WallTypeDetails.Count > 0) parts.Add(string.Join("; ", WallTypeDetails));
        if (Materials.Count > 0) parts.Add($"Materials: {string.Join(", ", Materials)}");
        if (Levels.Count > 0) parts.Add($"Level: {string.Join(", ", Levels)}");
        return parts.Count > 0 ? string.Join(" | ", parts) : "";
    }

    /// <summary>
    /// Emits one labeled line per populated field, in a fixed order, joined by newlines. The
    /// Selected line is always present, even as "0 element(s)". The view line needs a non-empty
    /// ViewName and shows ViewType in parentheses.
    /// </summary>
    public string ToAIContextBlock()
    {
        var lines = new List<string>();
        if (!string.IsNullOrEmpty(UnitSystem))
            lines.Add($"Project units: {UnitSystem}");
        if (!string.IsNullOrEmpty(ProjectCountry))
            lines.Add($"Project country: {ProjectCountry}");
        if (!string.IsNullOrEmpty(ProjectAddress))
            lines.Add($"Project address: {ProjectAddress}");
        lines.Add($"Selected: {ElementCount} element(s)");
        if (Categories.Count > 0)
            lines.Add($"Categories: {string.Join(", ", Categories)}");
        if (FamilyTypes.Count > 0)
            lines.Add($"Family/Types: {string.Join(", ", FamilyTypes)}");
        if (WallTypeDetails.Count > 0)
            lines.Add($"Wall details: {string.Join("; ", WallTypeDetails)}");
        if (AssemblyDescriptions.Count > 0)
            lines.Add($"Assembly: {string.Join(", ", AssemblyDescriptions)}");
        if (Materials.Count > 0)
            lines.Add($"Materials: {string.Join(", ", Materials)}");
        if (Levels.Count > 0)
            lines.Add($"Levels: {string.Join(", ", Levels)}");
        if (StructuralUsages.Count > 0)
            lines.Add($"Structural usage: {string.Join(", ", StructuralUsages)}");
        if (ExistingKeynotes.Count > 0)
            lines.Add($"Existing keynotes: {string.Join(", ", ExistingKeynotes)}");
        if (!string.IsNullOrEmpty(ViewName))
            lines.Add($"Active view: {ViewName} ({ViewType})");
        if (!string.IsNullOrEmpty(ViewLevel))
            lines.Add($"View level: {ViewLevel}");
        return string.Join("\n", lines);
    }
}
