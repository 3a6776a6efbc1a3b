/*
 * Finds keynote entries with matching text, lets the user choose in a merge dialog which entries
 * to keep, and repoints the model's keynote parameters from each dropped entry to a kept or chosen
 * target. Execute checks the license and keynote file, loads the entry tree, groups the
 * duplicates, counts usages, and builds the view models the dialog edits. After the dialog is
 * confirmed, one transaction runs UpdateAllReferences for each dropped entry. That method passes
 * instances, types and materials through UpdateParameterValue, and a second transaction then
 * reloads the keynote table. In workshared documents, matches on elements owned by other users are
 * counted as skipped and reported by id.
 */
using System;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Keynotes.Core.Comparison;
using Keynotes.Revit.Services;
using Keynotes.UI;
using Keynotes.UI.Views;

namespace Keynotes.Revit.Commands;

/// <summary>
/// Finds duplicate keynote entries by text and opens a merge dialog.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class DuplicateNotesCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // A failed license check returns Cancelled before the document or keynote file is
            // touched.
            if (!Services.LicenseGuard.RequireLicense()) return Result.Cancelled;

            var uiApp = commandData.Application;
            var doc = uiApp.ActiveUIDocument.Document;
            var service = new RevitKeynoteService(uiApp);
            var filePath = service.GetKeynoteFilePath();

            // A null or empty path, or a path with no file on disk, ends the command before any
            // database initialisation.
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
            {
                TaskDialog.Show("Keynotes", "No valid keynote file found.");
                return Result.Cancelled;
            }

            // Open the file once to find duplicates
            App.KeynotesApplication.InitializeProjectDatabase(filePath);
            var keynoteService = Keynotes.UI.App.ServiceLocator.Resolve<Core.Services.KeynoteFileService>();
            var tree = keynoteService.LoadTree(filePath);
            var allEntries = tree.AllEntries.ToList();

            var duplicateGroups = DuplicateDetector.FindExactDuplicates(allEntries);
            // Finding no duplicates counts as success, and no transaction is ever opened.
            if (duplicateGroups.Count == 0)
            {
                TaskDialog.Show("Keynotes", "No duplicate keynote text found.");
                return Result.Succeeded;
            }

            // Scan usages before the transaction
            var usageCounts = KeynoteUsageScanner.CountAllUsages(doc);

            // Build ViewModels
            var viewModel = new DuplicateMergeViewModel();
            // Gives each group a key such as "DupGroup_0" or "DupGroup_1", which the group view
            // model and all of its entry view models share.
            var groupIndex = 0;

            foreach (var group in duplicateGroups)
            {
                var groupKey = $"DupGroup_{groupIndex++}";
                // Every entry starts with IsKept true, so nothing is dropped unless the user
                // unticks entries. An id missing from the usage scan shows a count of 0.
                var groupVM = new DuplicateGroupVM
                {
                    Text = group.Entries[0].Text,
                    GroupKey = groupKey,
                    Entries = group.Entries.Select(entry => new DuplicateEntryVM
                    {
                        Id = entry.Id,
                        UsageCount = usageCounts.TryGetValue(entry.Id, out var count) ? count : 0,
                        GroupKey = groupKey,
                        IsKept = true
                    }).ToList()
                };

                // Set Group reference on each entry
                foreach (var entryVM in groupVM.Entries)
                    entryVM.Group = groupVM;

                viewModel.Groups.Add(groupVM);
            }

            // Show the merge dialog
            var dialog = new DuplicateMergeDialog(viewModel);
            // A dialog result of false or null leaves the document unchanged.
            if (dialog.ShowDialog() != true) return Result.Cancelled;

            // Execute merges within a single Revit transaction
            var isWorkshared = doc.IsWorkshared;
            var totalReassigned = 0;
            var elementsSkipped = 0;
            var groupsMerged = 0;
            var skippedIds = new System.Collections.Generic.HashSet<string>();

            using var tx = new Transaction(doc, "Merge Duplicate Keynotes");
            tx.Start();

            foreach (var group in viewModel.Groups)
            {
                var kept = group.Entries.Where(e => e.IsKept).ToList();
                var dropped = group.Entries.Where(e => !e.IsKept).ToList();

                // Skips a group in which every entry is kept, or none is, and leaves it out of
                // groupsMerged. For example, with A and B kept and C dropped, the group is
                // processed; with all three kept, it is not.
                if (kept.Count == 0 || dropped.Count == 0) continue;

                foreach (var remove in dropped)
                {
                    // A remap target set in the dialog wins; otherwise references move to the
                    // first kept entry in the group.
                    var targetId = !string.IsNullOrEmpty(remove.RemapTargetId)
                        ? remove.RemapTargetId
                        : kept[0].Id;

                    var (updated, skipped) = UpdateAllReferences(
                        doc, remove.Id, targetId, isWorkshared);
                    totalReassigned += updated;
                    elementsSkipped += skipped;
                    // The HashSet lists each dropped id once, however many of its references could
                    // not be changed.
                    if (skipped > 0) skippedIds.Add(remove.Id);
                }
                groupsMerged++;
            }

            // Regenerates the model after all parameter writes, while the merge transaction is
            // still open.
            doc.Regenerate();
            tx.Commit();

            // The reload runs in its own transaction, started only after the merge has committed.
            using var reloadTx = new Transaction(doc, "Reload Keynotes");
            reloadTx.Start();
            service.ReloadKeynoteTable(null);
            reloadTx.Commit();

            // Report results
            var sb = new StringBuilder();
            sb.AppendLine($"Merged {groupsMerged} duplicate group(s):");
            sb.AppendLine();
            sb.AppendLine($"  {totalReassigned} element reference(s) reassigned");

            if (elementsSkipped > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"  ⚠ {elementsSkipped} element(s) could not be updated (owned by another user).");
                sb.AppendLine($"  The following keynote IDs still have active references:");
                foreach (var id in skippedIds)
                    sb.AppendLine($"    • {id}");
                sb.AppendLine();
                sb.AppendLine($"  Do NOT purge these IDs until those elements are editable.");
            }

            // The purge tip appears only when at least one reference moved and none were skipped,
            // so ids that are still referenced are never suggested for purging.
            if (totalReassigned > 0 && elementsSkipped == 0)
            {
                sb.AppendLine();
                sb.Append("Tip: Run 'Purge Unused' to remove entries that no longer have any usages.");
            }

            TaskDialog.Show("Merge Complete", sb.ToString());
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Any exception is returned to Revit as a Failed result carrying its message.
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// Makes three full passes over the document for one old id: instances through KEYNOTE_PARAM,
    /// then types and materials through ALL_MODEL_KEYNOTE, adding up the updated and skipped counts
    /// from every pass.
    /// </summary>
    private static (int updated, int skipped) UpdateAllReferences(
        Document doc, string oldId, string newId, bool isWorkshared)
    {
        var updated = 0;
        var skipped = 0;

        // Element instances (non-types)
        var elementInstances = new FilteredElementCollector(doc)
            .WhereElementIsNotElementType();

        foreach (var elem in elementInstances)
        {
            UpdateParameterValue(elem, BuiltInParameter.KEYNOTE_PARAM, oldId, newId,
                ref updated, ref skipped, doc, isWorkshared);
        }

        // Element types
        var elementTypes = new FilteredElementCollector(doc)
            .WhereElementIsElementType();

        foreach (var elem in elementTypes)
        {
            UpdateParameterValue(elem, BuiltInParameter.ALL_MODEL_KEYNOTE, oldId, newId,
                ref updated, ref skipped, doc, isWorkshared);
        }

        // Materials
        var materials = new FilteredElementCollector(doc).OfClass(typeof(Material));

        foreach (var mat in materials)
        {
            UpdateParameterValue(mat, BuiltInParameter.ALL_MODEL_KEYNOTE, oldId, newId,
                ref updated, ref skipped, doc, isWorkshared);
        }

        return (updated, skipped);
    }

    private static bool IsElementEditable(Document doc, ElementId id)
    {
        // Only OwnedByOtherUser blocks an edit; elements that are not owned, or are owned by the
        // current user, count as editable.
        var status = WorksharingUtils.GetCheckoutStatus(doc, id);
        return status != CheckoutStatus.OwnedByOtherUser;
    }

    private static void UpdateParameterValue(Element elem, BuiltInParameter bip, string oldId, string newId,
        ref int updated, ref int skipped, Document doc, bool isWorkshared)
    {
        var param = elem.get_Parameter(bip);
        // Leaves alone any parameter that is absent, read-only, or whose value is not exactly
        // oldId; the string comparison is ordinal and case-sensitive.
        if (param == null || param.IsReadOnly || param.AsString() != oldId) return;

        // Ownership is checked only in workshared documents and only after a match, so skipped
        // counts just the elements that would otherwise have changed.
        if (isWorkshared && !IsElementEditable(doc, elem.Id))
        {
            skipped++;
            return;
        }

        param.Set(newId);
        updated++;
    }
}
