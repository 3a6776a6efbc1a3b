namespace Keynotes.Core.Models;

/// <summary>
/// The entries of a keynote file in file order. A tree is not changed in place: AddOrUpdate and
/// Remove return a new tree.
/// </summary>
public sealed class KeynoteTree
{
    public KeynoteTree(IEnumerable<KeynoteEntry> entries)
    {
        AllEntries = entries.ToList();
    }

    public IReadOnlyList<KeynoteEntry> AllEntries { get; }

    public bool Contains(string id) => GetById(id) != null;

    /// <summary>The first entry with this key, or null.</summary>
    public KeynoteEntry? GetById(string id) => AllEntries.FirstOrDefault(e => e.Id == id);

    /// <summary>Replaces the entry with the same key in its place, or appends a new one.</summary>
    public KeynoteTree AddOrUpdate(KeynoteEntry entry)
    {
        var list = AllEntries.ToList();
        var index = list.FindIndex(e => e.Id == entry.Id);
        if (index >= 0) list[index] = entry;
        else list.Add(entry);
        return new KeynoteTree(list);
    }

    /// <summary>Removes the entries with these keys.</summary>
    public KeynoteTree Remove(IEnumerable<string> ids)
    {
        var set = new HashSet<string>(ids);
        return new KeynoteTree(AllEntries.Where(e => !set.Contains(e.Id)));
    }
}
