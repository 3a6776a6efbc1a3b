namespace Keynotes.Core.Models;

/// <summary>How a project keynote stands against its office standard counterpart.</summary>
public enum MergeAction
{
    /// <summary>In the standard, not in the project.</summary>
    Added,
    /// <summary>In the project, not in the standard.</summary>
    Removed,
    /// <summary>Same key, other text or parent.</summary>
    Modified,
    Unchanged
}
