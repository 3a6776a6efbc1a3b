using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Models;

namespace Keynotes.Revit.Services;

public sealed class RevitKeynoteService : IRevitKeynoteService
{
    private readonly UIApplication _uiApp;
    private Document Doc
    {
        get
        {
            var doc = _uiApp.ActiveUIDocument?.Document;
            if (doc == null)
                throw new InvalidOperationException("No active document is open in Revit.");
            return doc;
        }
    }

    public RevitKeynoteService(UIApplication uiApp)
    {
        _uiApp = uiApp;
    }

    // -------------------------------------------------------------------------
    // Keynote file
    // -------------------------------------------------------------------------

    // Session cache for cloud model keynote file discovery
    private static string? _cachedDcPath;
    private static string? _cachedDocTitle;

    // Last cloud keynote URI seen in the parameter
    private static string? _lastCloudUri;

    /// <summary>
    /// Return a usable filesystem path for the current keynote file.
    /// Handles cloud models (BIM 360 / ACC) by resolving Docs:// URIs
    /// through Autodesk Desktop Connector.
    ///
    /// Strategy:
    ///   1. If not a cloud model — use the simple DB API (fast).
    ///   2. Try reading the parameter as-is (may already be a local path).
    ///   3. If it's a Docs:// URI — resolve via Desktop Connector.
    ///   4. If nothing works — try to find the DC root and search for .txt.
    /// </summary>
    public string? GetKeynoteFilePath()
    {
        // Both the fast path and the parameter fallback read this table; it is fetched once so
        // later steps share the same element.
        var table = KeynoteTable.GetKeynoteTable(Doc);

        // ------------------------------------------------------------------
        // 1. Non-cloud models — fast path via DB API
        // ------------------------------------------------------------------
        if (!IsCloudModel())
        {
            try
            {
                var extRef = table.GetExternalFileReference();
                if (extRef != null && ExternalFileReference.IsValidExternalFileReference(extRef))
                {
                    var modelPath = extRef.GetAbsolutePath();
                    var visiblePath = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
                    if (!string.IsNullOrEmpty(visiblePath))
                    {
                        // A non-cloud model can still point at a Docs URI; if it cannot be
                        // resolved the raw URI is returned, so callers may receive a path that
                        // File.Exists rejects.
                        if (IsDocsUri(visiblePath))
                            return ResolveDesktopConnectorPath(visiblePath) ?? visiblePath;

                        if (File.Exists(visiblePath))
                            return visiblePath;
                    }
                }
            }
            catch { /* bad reference — fall through */ }
        }

        // ------------------------------------------------------------------
        // 2. Read parameter directly (cloud + fallback for non-cloud)
        // ------------------------------------------------------------------
        // For cloud models, getting the ExternalFileReference triggers network calls
        // that crash Revit asynchronously later.
        try
        {
            // Only string parameters are read and the first non-empty one that is a Docs URI or an
            // existing .txt path wins, so parameter order on the table decides which value is
            // used.
            foreach (Parameter p in table.Parameters)
            {
                if (p.StorageType == StorageType.String)
                {
                    var val = p.AsString();
                    if (!string.IsNullOrEmpty(val))
                    {
                        // Capture cloud URI for later discovery runs
                        if (IsDocsUri(val))
                        {
                            // The URI is remembered in a static field even if resolution fails, so
                            // a later call can still try Strategy B when the parameter is no
                            // longer read successfully.
                            _lastCloudUri = val;
                            var resolved = ResolveDesktopConnectorPath(val);
                            if (resolved != null)
                                return resolved;
                        }

                        // Direct local .txt path
                        if (val.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) && File.Exists(val))
                            return val;
                    }
                }
            }
        }
        catch { }

        // ------------------------------------------------------------------
        // 3. Cloud model — find keynote file on local DC mount
        // ------------------------------------------------------------------
        if (IsCloudModel())
        {
            var docTitle = Doc.Title ?? "";

            // Session cache: skip repeated slow searches
            if (_cachedDcPath != null && _cachedDocTitle == docTitle && File.Exists(_cachedDcPath))
                return _cachedDcPath;

            var dcRoot = GetDesktopConnectorRoot();
            if (dcRoot != null)
            {
                string? found = null;

                // Strategy A: use model title to construct likely keynote filename.
                // We search for any .txt whose name contains the model name followed by "keynote".
                var modelBase = Path.GetFileNameWithoutExtension(docTitle);
                if (!string.IsNullOrEmpty(modelBase))
                {
                    // Build a search pattern from model base name
                    var searchBase = "*" + modelBase + "*keynote*.txt";
                    try
                    {
                        // Search all cached DC directories (cap at 10 results to avoid timeout)
                        var candidates = Directory
                            .EnumerateFiles(dcRoot, searchBase, SearchOption.AllDirectories)
                            .Take(10)
                            .ToArray();

                        // Only the first ten matches are compared; with several, the most recently
                        // written file wins, so an older but correct copy can lose to a newer
                        // unrelated one.
                        if (candidates.Length == 1)
                            found = candidates[0];
                        else if (candidates.Length > 1)
                        {
                            found = candidates
                                .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                                .First();
                        }
                    }
                    catch { }
                }

                // Strategy B: try Docs:// URI path components
                if (found == null && _lastCloudUri != null)
                {
                    try
                    {
                        var uriNoProtocol = _lastCloudUri;
                        if (uriNoProtocol.StartsWith("Autodesk Docs://", StringComparison.OrdinalIgnoreCase))
                            uriNoProtocol = uriNoProtocol["Autodesk Docs://".Length..];
                        else if (uriNoProtocol.StartsWith("Docs://", StringComparison.OrdinalIgnoreCase))
                            uriNoProtocol = uriNoProtocol["Docs://".Length..];

                        // First path component is the project name
                        var parts = uriNoProtocol.Split(['/', '\\']);
                        var projectName = parts.FirstOrDefault();
                        if (!string.IsNullOrEmpty(projectName))
                        {
                            foreach (var mount in Directory.GetDirectories(dcRoot))
                            {
                                var projectDir = Path.Combine(mount, projectName);
                                if (!Directory.Exists(projectDir)) continue;
                                var candidates = Directory
                                    .EnumerateFiles(projectDir, "*keynote*.txt", SearchOption.AllDirectories)
                                    .Take(10).ToArray();
                                if (candidates.Length == 1) { found = candidates[0]; }
                                else if (candidates.Length > 1)
                                    found = candidates.OrderByDescending(f => File.GetLastWriteTimeUtc(f)).First();
                                // Stops at the first mount that yields a match, so mount
                                // enumeration order decides between projects with the same name.
                                if (found != null) break;
                            }
                        }
                    }
                    catch { }
                }

                // Only a found path is cached; a failed search is repeated on every call.
                if (found != null)
                {
                    _cachedDcPath = found;
                    _cachedDocTitle = docTitle;
                    return found;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Return the raw keynote file path / URI as stored in the Revit parameter.
    /// For cloud models this will be a Docs://... URI.
    /// For local models it will be the absolute .txt path.
    /// Returns null if not set.
    /// </summary>
    public string? GetRawKeynoteFilePath()
    {
        try
        {
            var table = KeynoteTable.GetKeynoteTable(Doc);
            foreach (Parameter p in table.Parameters)
            {
                if (p.StorageType == StorageType.String)
                {
                    var val = p.AsString();
                    if (!string.IsNullOrEmpty(val))
                    {
                        // Accept .txt paths AND Docs:// URIs (cloud models)
                        if (val.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || IsDocsUri(val))
                            return val;
                    }
                }
            }
        }
        catch { }
        return null;
    }

    private static bool IsDocsUri(string path) =>
        path.StartsWith("Docs://", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith("Autodesk Docs://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Points Revit's built‑in keynote table at the given .txt file.
    /// Supports local file paths and Autodesk Docs:// cloud URIs.
    /// </summary>
    public void SetKeynoteFilePath(string path)
    {
        // Remains the caller's string unless it is a Docs URI that resolves; an unresolved URI
        // throws rather than loading a cloud path.
        string? localPath = path;

        // Resolve Docs:// URIs to local DC mount paths
        if (IsDocsUri(path))
        {
            var resolved = ResolveDesktopConnectorPath(path);
            if (resolved != null)
                localPath = resolved;
            else
                throw new InvalidOperationException(
                    $"Cannot resolve Desktop Connector path: {path}\n\n" +
                    $"Make sure Autodesk Desktop Connector is running and the file is synced.\n" +
                    $"You can also browse to the file in the DC folder directly:\n  {GetDesktopConnectorRoot()}");
        }

        var currentTable = KeynoteTable.GetKeynoteTable(Doc);

        // Check checkout status on the Keynote Table element itself
        if (Doc.IsWorkshared)
        {
            // Checked before opening the transaction so the user gets the owner's name instead of
            // a generic load failure.
            var status = WorksharingUtils.GetCheckoutStatus(Doc, currentTable.Id);
            if (status == CheckoutStatus.OwnedByOtherUser)
            {
                var info = WorksharingUtils.GetWorksharingTooltipInfo(Doc, currentTable.Id);
                throw new InvalidOperationException(
                    $"Cannot update the keynote file path — the Keynote Table element is currently checked out by {info.Owner}.\n\n" +
                    $"Ask them to relinquish it, or try again after they sync to central.");
            }
        }

        var modelPath   = ModelPathUtils.ConvertUserVisiblePathToModelPath(localPath);
        var resourceType = ExternalResourceTypes.BuiltInExternalResourceTypes.KeynoteTable;
        var resourceRef  = ExternalResourceReference.CreateLocalResource(Doc, resourceType, modelPath, PathType.Absolute);
        var loadResults  = new KeyBasedTreeEntriesLoadResults();

        // LoadFrom must run inside a transaction; on failure it is rolled back explicitly so the
        // table keeps its previous file.
        using var t = new Transaction(Doc, "Set Keynote File Path");
        t.Start();

        try
        {
            currentTable.LoadFrom(resourceRef, loadResults);
        }
        catch (Exception ex)
        {
            t.RollBack();
            throw new InvalidOperationException($"Failed to load keynote file '{localPath}': {ex.Message}", ex);
        }

        // A commit can end in a status other than Committed (for example when a failure handler
        // cancels), which is reported as an error instead of being ignored.
        var commitStatus = t.Commit();
        if (commitStatus != TransactionStatus.Committed)
            throw new InvalidOperationException($"Failed to set keynote file path. Transaction status: {commitStatus}");
    }

    // -------------------------------------------------------------------------
    // Cloud / Desktop Connector support
    // -------------------------------------------------------------------------

    /// <summary>
    /// Try to map an Autodesk Docs:// URI to a local Desktop Connector mount path.
    /// DC mounts at ~/DC/&lt;mount&gt;/&lt;project&gt;/&lt;folders&gt;/&lt;file&gt;.txt
    /// or ~/Autodesk Docs/&lt;project&gt;/&lt;folders&gt;/&lt;file&gt;.txt
    /// </summary>
    internal static string? ResolveDesktopConnectorPath(string docsUri)
    {
        if (string.IsNullOrEmpty(docsUri)) return null;

        // Strip protocol
        string relative;
        if (docsUri.StartsWith("Autodesk Docs://", StringComparison.OrdinalIgnoreCase))
            relative = docsUri["Autodesk Docs://".Length..];
        else if (docsUri.StartsWith("Docs://", StringComparison.OrdinalIgnoreCase))
            relative = docsUri["Docs://".Length..];
        else
            return null;

        var dcRoot = GetDesktopConnectorRoot();
        if (dcRoot == null) return null;

        // Docs URIs use forward slashes while DC mounts are Windows folders, so "Proj/Notes/k.txt"
        // becomes "Proj\Notes\k.txt".
        var localRelative = relative.Replace('/', '\\');
        // The relative path is tried first directly under the root, then under each first-level
        // subfolder, matching both DC layouts.
        var candidates = new List<string> { Path.Combine(dcRoot, localRelative) };

        // Also check mount point subdirectories
        try
        {
            foreach (var subDir in Directory.GetDirectories(dcRoot))
                candidates.Add(Path.Combine(subDir, localRelative));
        }
        catch { /* some paths may not be accessible */ }

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
                return candidate;
        }

        // Fallback: search DC mounts for filename match using common-suffix ranking
        var fileName = Path.GetFileName(localRelative);
        if (!string.IsNullOrEmpty(fileName))
        {
            try
            {
                var matches = Directory
                    .EnumerateFiles(dcRoot, fileName, SearchOption.AllDirectories)
                    .Take(10).ToArray();
                if (matches.Length == 1)
                    return matches[0];
                if (matches.Length > 1)
                {
                    // Prefer path sharing the longest common suffix with expected relative path
                    var lowerRelative = localRelative.ToLowerInvariant();
                    // Ranks by characters shared from the end: for expected "proj\a\k.txt", a
                    // match ending "x\proj\a\k.txt" shares 12 and beats one ending "b\k.txt" at 6.
                    return matches.OrderByDescending(m =>
                        CommonSuffixLength(m[dcRoot.Length..].TrimStart('\\').ToLowerInvariant(), lowerRelative))
                        .First();
                }
            }
            catch { }
        }

        return null;
    }

    /// <summary>
    /// Find the Desktop Connector local root directory if installed.
    /// Checks ~/DC, then ~/Autodesk Docs.
    /// </summary>
    internal static string? GetDesktopConnectorRoot()
    {
        // The first existing folder wins, so "DC" takes precedence over "Autodesk Docs" when both
        // exist.
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new[]
        {
            Path.Combine(userProfile, "DC"),
            Path.Combine(userProfile, "Autodesk Docs"),
        };

        foreach (var dir in candidates)
        {
            if (Directory.Exists(dir))
                return dir;
        }

        return null;
    }

    /// <summary>
    /// Counts matching characters walking backwards from the ends; returns 0 if either string is
    /// empty or the last characters differ.
    /// </summary>
    private static int CommonSuffixLength(string a, string b)
    {
        int i = a.Length - 1, j = b.Length - 1, count = 0;
        while (i >= 0 && j >= 0 && a[i] == b[j]) { count++; i--; j--; }
        return count;
    }

    /// <summary>
    /// Re-read the keynote file from disk and apply to the Keynote Table.
    /// This is the Revit equivalent of clicking "Reload from" in the native dialog.
    /// </summary>
    public string ReloadKeynoteTable(string? explicitPath = null)
    {
        var currentTable = KeynoteTable.GetKeynoteTable(Doc);

        var currentPath = explicitPath ?? GetKeynoteFilePath();

        if (string.IsNullOrEmpty(currentPath) || !File.Exists(currentPath))
        {
            // With no usable file the table reloads from whatever reference it already holds; no
            // transaction is opened here, so the caller must supply one.
            currentTable.Reload(new KeyBasedTreeEntriesLoadResults());
            return "OK (Reload fallback)";
        }

        try
        {
            // Touch the file to update its timestamp
            File.SetLastWriteTimeUtc(currentPath, DateTime.UtcNow.AddSeconds(2));
        }
        catch { }

        var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(currentPath);
        var resourceType = ExternalResourceTypes.BuiltInExternalResourceTypes.KeynoteTable;
        var resourceRef = ExternalResourceReference.CreateLocalResource(Doc, resourceType, modelPath, PathType.Absolute);

        // Load from explicit file path (Equivalent to clicking "Reload")
        currentTable.LoadFrom(resourceRef, new KeyBasedTreeEntriesLoadResults());

        return "OK";
    }

    // -------------------------------------------------------------------------
    // Keynote discovery
    // -------------------------------------------------------------------------

    public IReadOnlyList<UsageRecord> FindElementsWithKeynote(string keynoteId)
    {
        var records = new List<UsageRecord>();

        // Elements (instances) that have a KEY_VALUE matching the keynote ID
        var elementFilter = new ElementParameterFilter(
            ParameterFilterRuleFactory.CreateEqualsRule(
                new ElementId(BuiltInParameter.KEYNOTE_PARAM), keynoteId));

        var instances = new FilteredElementCollector(Doc)
            .WhereElementIsNotElementType()
            .WherePasses(elementFilter);

        // Materials are listed once, by the material scan below.
        foreach (var element in instances.Where(e => e is not Material))
            records.Add(CreateUsageRecord(element, "Element"));

        // Element Types (Family Types, System Types, etc.)
        var typeFilter = new ElementParameterFilter(
            ParameterFilterRuleFactory.CreateEqualsRule(
                new ElementId(BuiltInParameter.ALL_MODEL_KEYNOTE), keynoteId));

        var types = new FilteredElementCollector(Doc)
            .WhereElementIsElementType()
            .WherePasses(typeFilter);

        // Track type IDs so we don't double-count instances of that type
        var typeIds = new HashSet<ElementId>(types.Select(t => t.Id));
        // Kept apart so instances of a keynoted material type are tagged "Material" and the direct
        // material scan below does not add that material again.
        var materialTypeIds = new HashSet<ElementId>(
            types.Where(t => t is Material).Select(t => t.Id));

        if (typeIds.Count > 0)
        {
            var allNonTypes = new FilteredElementCollector(Doc)
                .WhereElementIsNotElementType();

            // Walks every instance in the model, so cost grows with model size whenever at least
            // one type matches.
            foreach (var element in allNonTypes)
            {
                var typeId = element.GetTypeId();
                // An instance that also carries the keynote itself can appear twice here, once as
                // "Element" and once as "Type".
                if (typeIds.Contains(typeId))
                {
                    var kind = materialTypeIds.Contains(typeId) ? "Material" : "Type";
                    records.Add(CreateUsageRecord(element, kind));
                }
            }
        }

        // Materials (query directly as Material class elements)
        var materials = new FilteredElementCollector(Doc)
            .OfClass(typeof(Material));
        foreach (Material m in materials)
        {
            var kp = m.get_Parameter(BuiltInParameter.ALL_MODEL_KEYNOTE);
            if (kp?.AsString() == keynoteId && !materialTypeIds.Contains(m.Id))
            {
                records.Add(new UsageRecord(m.Id.Value, "Materials", "", m.Name, "Material"));
            }
        }

        return records;
    }

    public IReadOnlyList<UsageRecord> FindAllKeynotedElements()
    {
        var records = new List<UsageRecord>();
        var seenIds = new HashSet<long>();

        // 1. Get all Elements (instances) with any keynote
        var elementFilter = new ElementParameterFilter(
            ParameterFilterRuleFactory.CreateHasNoValueParameterRule(
                new ElementId(BuiltInParameter.KEYNOTE_PARAM)), true);
        
        var instances = new FilteredElementCollector(Doc)
            .WhereElementIsNotElementType()
            .WherePasses(elementFilter);

        foreach (var element in instances)
        {
            var p = element.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
            if (!string.IsNullOrEmpty(p?.AsString()))
            {
                seenIds.Add(element.Id.Value);
                records.Add(CreateUsageRecord(element, "Element"));
            }
        }

        // 2. Get all Types with any keynote and track their IDs
        var typeFilter = new ElementParameterFilter(
            ParameterFilterRuleFactory.CreateHasNoValueParameterRule(
                new ElementId(BuiltInParameter.ALL_MODEL_KEYNOTE)), true);
        
        var types = new FilteredElementCollector(Doc)
            .WhereElementIsElementType()
            .WherePasses(typeFilter);
            
        var keynotedTypeIds = new HashSet<ElementId>();
        foreach (var t in types)
        {
            var p = t.get_Parameter(BuiltInParameter.ALL_MODEL_KEYNOTE);
            if (!string.IsNullOrEmpty(p?.AsString()))
            {
                keynotedTypeIds.Add(t.Id);
            }
        }

        // 3. Find instances belonging to those types (under the hood)
        if (keynotedTypeIds.Count > 0)
        {
            var allNonTypes = new FilteredElementCollector(Doc)
                .WhereElementIsNotElementType();
                
            foreach (var element in allNonTypes)
            {
                if (keynotedTypeIds.Contains(element.GetTypeId()))
                {
                    // An instance already listed for its own keynote is skipped so each element
                    // appears once.
                    if (!seenIds.Contains(element.Id.Value))
                    {
                        seenIds.Add(element.Id.Value);
                        records.Add(CreateUsageRecord(element, "Type"));
                    }
                }
            }
        }

        return records;
    }

    public IReadOnlyList<string> GetAllUsedKeynoteIds()
    {
        // A set, so an ID used by many elements is listed once; the result order is not defined.
        var ids = new HashSet<string>();

        foreach (var e in new FilteredElementCollector(Doc).WhereElementIsNotElementType())
        {
            var p = e.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
            var v = p?.AsString();
            if (!string.IsNullOrEmpty(v)) ids.Add(v);
        }

        foreach (var t in new FilteredElementCollector(Doc).WhereElementIsElementType())
        {
            var p = t.get_Parameter(BuiltInParameter.ALL_MODEL_KEYNOTE);
            var v = p?.AsString();
            if (!string.IsNullOrEmpty(v)) ids.Add(v);
        }

        return ids.ToList();
    }

    // -------------------------------------------------------------------------
    // Write-back
    // -------------------------------------------------------------------------

    public void SetElementKeynote(long elementId, string keynoteId)
    {
        var element = Doc.GetElement(new ElementId(elementId));
        // An unknown ID is silently ignored; no transaction is opened.
        if (element == null) return;

        using var t = new Transaction(Doc, "Assign Keynote");
        t.Start();

        // Types hold their keynote in ALL_MODEL_KEYNOTE and instances in KEYNOTE_PARAM; elements
        // without the matching parameter are left unchanged, but the transaction still commits.
        if (element is ElementType)
        {
            var p = element.get_Parameter(BuiltInParameter.ALL_MODEL_KEYNOTE);
            p?.Set(keynoteId);
        }
        else
        {
            var p = element.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
            p?.Set(keynoteId);
        }

        t.Commit();
    }

    public void ClearElementKeynote(long elementId)
    {
        var element = Doc.GetElement(new ElementId(elementId));
        if (element == null) return;

        using var t = new Transaction(Doc, "Clear Keynote");
        t.Start();

        if (element is ElementType)
        {
            var p = element.get_Parameter(BuiltInParameter.ALL_MODEL_KEYNOTE);
            // Clearing writes an empty string rather than removing the parameter, which the
            // discovery methods treat as no keynote.
            p?.Set(string.Empty);
        }
        else
        {
            var p = element.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
            p?.Set(string.Empty);
        }

        t.Commit();
    }

    // -------------------------------------------------------------------------
    // Navigation
    // -------------------------------------------------------------------------

    public void SelectElements(IReadOnlyList<long> elementIds)
    {
        var ids = elementIds.Select(id => new ElementId(id)).ToList();
        // Replaces the current selection; an empty list clears it.
        _uiApp.ActiveUIDocument.Selection.SetElementIds(ids);
    }

    public void ZoomToElements(IReadOnlyList<long> elementIds)
    {
        SelectElements(elementIds);
        // Only the first element is shown, so with many elements the view centres on that one
        // alone.
        if (elementIds.Count > 0)
            _uiApp.ActiveUIDocument.ShowElements(new ElementId(elementIds[0]));
    }

    // -------------------------------------------------------------------------
    // File info
    // -------------------------------------------------------------------------

    public string? GetActiveDocumentPath()
    {
        try
        {
            // For worksharing, prefer the central model path
            if (Doc.IsWorkshared)
            {
                // A workshared model without a central path falls back to its own path.
                var centralPath = Doc.GetWorksharingCentralModelPath();
                if (centralPath == null)
                    return Doc.PathName;
                return ModelPathUtils.ConvertModelPathToUserVisiblePath(centralPath);
            }
            return Doc.PathName;
        }
        catch { return Doc.PathName; }
    }

    public bool IsCloudModel()
    {
        // If the property read throws, the path prefix decides instead.
        try { return Doc.IsModelInCloud; }
        catch
        {
            var path = Doc.PathName;
            return !string.IsNullOrEmpty(path) &&
                   (path.StartsWith("BIM 360://", StringComparison.OrdinalIgnoreCase) ||
                    path.StartsWith("ACC://", StringComparison.OrdinalIgnoreCase));
        }
    }

    public string? GetActiveDocumentDirectory()
    {
        // Cloud models have no local folder, so null is returned instead of a path derived from a
        // cloud URI.
        if (IsCloudModel()) return null;
        var path = GetActiveDocumentPath();
        if (string.IsNullOrEmpty(path)) return null;
        try { return Path.GetDirectoryName(path); }
        catch { return null; }
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    private static UsageRecord CreateUsageRecord(Element element, string keynoteType = "Element")
    {
        var categoryName = element.Category?.Name ?? "Unknown";
        var familyName = "";
        var typeName = "";

        // For family instances the family and type come from the symbol; other elements report
        // only their own name as the type.
        if (element is FamilyInstance fi)
        {
            familyName = fi.Symbol?.Family?.Name ?? "";
            typeName = fi.Symbol?.Name ?? "";
        }
        else
        {
            typeName = element.Name ?? "";
        }

        return new UsageRecord(element.Id.Value, categoryName, familyName, typeName, keynoteType, null);
    }
}
