using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Keynotes.Revit.Commands;

/// <summary>
/// The Smart Element, User and Material buttons: asks once whether to browse or create a keynote
/// (the BaseAssignKeynoteCommand flow) or to AI-generate one (the BaseAIAssignKeynoteCommand flow),
/// then runs that flow for the same target.
/// </summary>
public abstract class BaseSmartKeynoteCommand : IExternalCommand
{
    protected abstract KeynoteAssignTarget Target { get; }

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var dialog = new TaskDialog("Smart Keynote")
        {
            MainInstruction = "Browse, create, or AI-generate a keynote?",
            CommonButtons = TaskDialogCommonButtons.None
        };
        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Browse or Create",
            "Pick a keynote from the project file, or add one, in the Keynote Manager.");
        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "AI Generate",
            "Draft a new keynote with AI from the model context.");

        IExternalCommand? flow = dialog.Show() switch
        {
            TaskDialogResult.CommandLink1 => new AssignFlow(Target),
            TaskDialogResult.CommandLink2 => new AIAssignFlow(Target),
            _ => null
        };
        return flow?.Execute(commandData, ref message, elements) ?? Result.Cancelled;
    }

    private sealed class AssignFlow : BaseAssignKeynoteCommand
    {
        public AssignFlow(KeynoteAssignTarget target) => Target = target;
        protected override KeynoteAssignTarget Target { get; }
    }

    private sealed class AIAssignFlow : BaseAIAssignKeynoteCommand
    {
        public AIAssignFlow(KeynoteAssignTarget target) => Target = target;
        protected override KeynoteAssignTarget Target { get; }
    }
}
