/*
 * Lists where new keynote content starts from: blank, copied from the project, or the office
 * master.
 */
using Autodesk.Revit.UI;
using Keynotes.Core.Models;
using Keynotes.Core.Parsing;
using Keynotes.Core.Services;
using Keynotes.Revit.Services;
using Keynotes.UI.Views;

namespace Keynotes.Revit.Commands;

internal enum KeynoteSource
{
    Blank,
    CopyFromProject,
    OfficeMaster
}
