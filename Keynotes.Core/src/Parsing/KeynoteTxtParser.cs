using Keynotes.Core.Models;

namespace Keynotes.Core.Parsing;

/// <summary>
/// Reads Revit's keynote file: one entry a line, key TAB text TAB parent key, the parent empty or
/// absent for a top group.
/// </summary>
public static class KeynoteTxtParser
{
    /// <summary>Throws FileNotFoundException when the file is missing.</summary>
    public static IReadOnlyList<KeynoteEntry> ParseFile(string path) => Parse(File.ReadAllLines(path));

    /// <summary>Blank lines, and lines with no tab or an empty key, are skipped.</summary>
    public static IReadOnlyList<KeynoteEntry> Parse(IEnumerable<string> lines)
    {
        var entries = new List<KeynoteEntry>();
        foreach (var line in lines)
        {
            var fields = line.Split('\t');
            if (fields.Length < 2 || string.IsNullOrWhiteSpace(fields[0])) continue;
            var parent = fields.Length > 2 && !string.IsNullOrWhiteSpace(fields[2]) ? fields[2].Trim() : null;
            entries.Add(new KeynoteEntry(fields[0].Trim(), parent, fields[1]));
        }
        return entries;
    }
}
