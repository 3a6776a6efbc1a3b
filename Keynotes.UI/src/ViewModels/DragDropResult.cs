namespace Keynotes.UI.ViewModels;

/// <summary>

/// Result of a drag-drop operation.

/// </summary>

public enum DragDropResult

{

    /// <summary>Operation completed successfully.</summary>

    Accepted,



    /// <summary>No changes needed.</summary>

    NoOp,



    /// <summary>Operation was rejected - item bounced back to original position.</summary>

    BounceBack

}
