using Autodesk.Revit.Attributes;

namespace Keynotes.Revit.Commands;

/// <summary>
/// Smart Assign targeted at the material keynote.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class SmartMaterialKeynoteCommand : BaseSmartKeynoteCommand
{
    /// <summary>
    /// Routes the shared smart-assign flow to the material keynote.
    /// </summary>
    protected override KeynoteAssignTarget Target => KeynoteAssignTarget.Material;
}
