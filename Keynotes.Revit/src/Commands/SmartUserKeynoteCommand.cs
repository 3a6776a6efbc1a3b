using Autodesk.Revit.Attributes;

namespace Keynotes.Revit.Commands;

/// <summary>
/// Smart Assign targeted at the user keynote.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class SmartUserKeynoteCommand : BaseSmartKeynoteCommand
{
    /// <summary>
    /// Routes the shared smart-assign flow to the user keynote.
    /// </summary>
    protected override KeynoteAssignTarget Target => KeynoteAssignTarget.User;
}
