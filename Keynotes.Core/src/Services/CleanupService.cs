using System.Text.RegularExpressions;

namespace Keynotes.Core.Services;

/// <summary>Tidies keynote text.</summary>
public sealed class CleanupService
{
    /// <summary>Trims the text and collapses runs of whitespace to one space.</summary>
    public string CleanText(string text) => Regex.Replace(text.Trim(), @"\s+", " ");
}
