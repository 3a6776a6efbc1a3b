/*
 * A mutable row object for keynote metadata. A new instance defaults to a Project source and
 * Active status, with both timestamps set in UTC when it is built.
 */
namespace Keynotes.Core.Models;

/// <summary>One row of keynote_metadata in the per-project database.</summary>
public sealed class KeynoteMetadata
{
    public string KeynoteId { get; set; } = "";
    public string SourceType { get; set; } = "Project";
    public string StandardStatus { get; set; } = "Active";
    public bool DeprecatedFlag { get; set; }
    public string? SpecSectionNumber { get; set; }
    public string? SpecTitle { get; set; }
    public string? ReferenceStandards { get; set; }
    public string? Synonyms { get; set; }
    public int UsageCount { get; set; }
    public string? Notes { get; set; }
    public bool AIGeneratedFlag { get; set; }
    public string? CreatedBy { get; set; }
    public string? ModifiedBy { get; set; }
    /// <summary>
    /// Each date reads DateTime.UtcNow separately, so the two can differ by a few ticks.
    /// </summary>
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedDate { get; set; } = DateTime.UtcNow;
}
