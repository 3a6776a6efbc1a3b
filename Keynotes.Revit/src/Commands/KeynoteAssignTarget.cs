/*
 * Names the three places a keynote can be assigned: an element, a user keynote or a material.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Keynotes.Core.Models;
using Keynotes.Core.Services;
using Keynotes.Revit.Services;
using Keynotes.UI.Helpers;
using Keynotes.UI.Views;

namespace Keynotes.Revit.Commands;

public enum KeynoteAssignTarget
{
    Element,
    User,
    Material
}
