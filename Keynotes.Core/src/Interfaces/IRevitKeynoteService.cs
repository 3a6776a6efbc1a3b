/*
 * Declares the Revit-side operations the add-in needs: finding, setting and reloading the keynote
 * file, finding which elements use which keynotes, assigning or clearing an element's keynote, and
 * selecting or zooming to elements by their long ids.
 */
using Keynotes.Core.Models;

namespace Keynotes.Core.Interfaces;

/// <summary>The project's keynote file and keynote use in the open Revit model.</summary>
public interface IRevitKeynoteService
{
    string? GetKeynoteFilePath();
    string? GetRawKeynoteFilePath();
    void SetKeynoteFilePath(string path);
    string ReloadKeynoteTable(string? explicitPath = null);
    IReadOnlyList<UsageRecord> FindElementsWithKeynote(string keynoteId);
    IReadOnlyList<UsageRecord> FindAllKeynotedElements();
    IReadOnlyList<string> GetAllUsedKeynoteIds();
    void SetElementKeynote(long elementId, string keynoteId);
    void ClearElementKeynote(long elementId);
    void SelectElements(IReadOnlyList<long> elementIds);
    void ZoomToElements(IReadOnlyList<long> elementIds);
    string? GetActiveDocumentPath();
    bool IsCloudModel();
    string? GetActiveDocumentDirectory();
}
