namespace Keynotes.UI.ViewModels;



/// <summary>
/// Represents the possible drop positions for drag-drop operations.
/// </summary>
public enum DropPosition
{
    /// <summary>
    /// Before and After place the dropped item beside the target; Inside nests it under the target.
    /// </summary>
    Before,
    Inside,
    After
}
