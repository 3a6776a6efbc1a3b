using Keynotes.Core.Models;

namespace Keynotes.UI.ViewModels;

/// <summary>A keynote or group in a tree view, with its children in file order.</summary>
public sealed class KeynoteNodeViewModel
{
    public KeynoteNodeViewModel(KeynoteEntry entry, IReadOnlyList<KeynoteNodeViewModel> children)
    {
        Entry = entry;
        Children = children;
    }

    public KeynoteEntry Entry { get; }
    public string Id => Entry.Id;
    public string Text => Entry.Text;
    public IReadOnlyList<KeynoteNodeViewModel> Children { get; }

    /// <summary>
    /// The tree's top nodes: entries with no parent, or whose parent is not in the file.
    /// </summary>
    public static IReadOnlyList<KeynoteNodeViewModel> Build(IReadOnlyList<KeynoteEntry> entries)
    {
        var ids = new HashSet<string>(entries.Select(e => e.Id));
        var byParent = entries.Where(e => e.ParentId != null && ids.Contains(e.ParentId))
            .ToLookup(e => e.ParentId!);
        var visited = new HashSet<string>();
        KeynoteNodeViewModel Node(KeynoteEntry e) => new(e,
            visited.Add(e.Id) ? byParent[e.Id].Select(Node).ToList() : new List<KeynoteNodeViewModel>());
        return entries.Where(e => e.ParentId == null || !ids.Contains(e.ParentId)).Select(Node).ToList();
    }
}
