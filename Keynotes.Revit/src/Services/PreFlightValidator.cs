using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Keynotes.Revit.Services;

/// <summary>
/// Validates preconditions before destructive Revit operations.
/// Prevents data loss from lock exceptions, write failures, and workshared model constraints.
/// </summary>
public sealed class PreFlightResult
{
    /// <summary>True if all preconditions are met and the operation may proceed.</summary>
    public bool CanProceed { get; init; }

    /// <summary>Human-readable reason, set when CanProceed is false.</summary>
    public string? FailureReason { get; init; }

    /// <summary>Elements that could not be checked out from central, if any.</summary>
    public IReadOnlyList<(ElementId Id, string Reason)> UneditableElements { get; init; }
        = Array.Empty<(ElementId, string)>();

    /// <summary>Whether the external txt file is accessible for read+write.</summary>
    public bool IsFileAccessible { get; init; } = true;
}

/// <summary>
/// Static validator for pre-flight checks before batch tagging,
/// keynote file rewrite, or other destructive operations.
/// </summary>
public static class PreFlightValidator
{
    /// <summary>
    /// Runs all pre-flight checks. Returns a result indicating whether the operation
    /// is safe to proceed. No changes are made on failure.
    /// </summary>
    public static PreFlightResult Validate(
        Document doc,
        IEnumerable<ElementId>? elementsToModify,
        string? keynoteFilePath)
    {
        // 1. External file checks
        if (!string.IsNullOrEmpty(keynoteFilePath))
        {
            // File checks run only when a path is given. A null or empty path skips all of them.
            if (!File.Exists(keynoteFilePath))
            {
                return Fail($"Keynote file not found: {keynoteFilePath}");
            }

            // Order matters: existence, then lock, then write permission. The first failure
            // returns, and nothing is changed.
            if (IsFileLocked(keynoteFilePath))
            {
                return Fail(
                    "The keynote file is currently in use by another process.\n" +
                    "No changes were made. Please try again later.");
            }

            if (!HasWritePermission(keynoteFilePath))
            {
                return Fail(
                    "No write permission to the keynote file.\n" +
                    "Check file permissions and try again.");
            }
        }

        // 2. Workshared model — check element editability
        if (elementsToModify != null && doc.IsWorkshared)
        {
            var uneditable = new List<(ElementId, string)>();

            foreach (ElementId id in elementsToModify)
            {
                CheckoutStatus status = WorksharingUtils.GetCheckoutStatus(doc, id);
                if (status == CheckoutStatus.OwnedByOtherUser)
                {
                    WorksharingTooltipInfo info = WorksharingUtils.GetWorksharingTooltipInfo(doc, id);
                    uneditable.Add((id, $"Owned by {info.Owner}"));
                }
            }

            if (uneditable.Count > 0)
            {
                // Each owner is listed once. For example, three elements held by two users give "3
                // element(s) are not editable — u1, u2".
                var owners = uneditable.Select(u => u.Item2).Distinct().ToList();
                string ownerSummary = owners.Count == 1
                    ? owners[0]
                    : string.Join(", ", owners);

                // IsFileAccessible keeps its default of true here, because the file checks passed
                // before this point.
                return new PreFlightResult
                {
                    CanProceed = false,
                    FailureReason =
                        $"{uneditable.Count} element(s) are not editable — {ownerSummary}.\n\n" +
                        "Ask them to Sync to Central so you can borrow the elements, then try again.",
                    UneditableElements = uneditable
                };
            }
        }

        return new PreFlightResult { CanProceed = true, IsFileAccessible = true };
    }

    /// <summary>Returns true if the file is locked by another process.</summary>
    public static bool IsFileLocked(string path)
    {
        try
        {
            // Sharing only Read makes this open fail when another handle already has write access.
            // Access-denied is also reported as locked.
            using var fs = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            return false; // No exception = not locked
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    private static bool HasWritePermission(string path)
    {
        try
        {
            // FileMode.Open neither creates nor truncates, so the file is opened and closed
            // without changing its contents.
            using var fs = File.Open(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only the file checks use this, so IsFileAccessible is always false on these failures.
    /// </summary>
    private static PreFlightResult Fail(string reason)
        => new() { CanProceed = false, FailureReason = reason, IsFileAccessible = false };
}
