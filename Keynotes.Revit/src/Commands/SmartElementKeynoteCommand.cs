using Autodesk.Revit.Attributes;

namespace Keynotes.Revit.Commands;

/// <summary>
/// Smart Assign targeted at the element's own Keynote parameter.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class SmartElementKeynoteCommand : BaseSmartKeynoteCommand
{
    /// <summary>
    /// Routes the shared smart-assign flow to the element keynote.
    /// </summary>
    protected override KeynoteAssignTarget Target => KeynoteAssignTarget.Element;
}
