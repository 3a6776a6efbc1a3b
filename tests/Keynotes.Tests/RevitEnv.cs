using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Keynotes.Revit.App;
using Keynotes.UI.App;

namespace Keynotes.Tests;

/// <summary>A Revit session on the stand-in, with the add-in's services registered as OnStartup does.</summary>
internal static class RevitEnv
{
    public static void RegisterServices()
    {
        ServiceLocator.Reset();
        typeof(KeynotesApplication).GetMethod("RegisterCoreServices", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
    }

    public static UIApplication Open(Document doc) => new() { ActiveUIDocument = new UIDocument(doc) };

    public static Element Keynoted(Document doc, string name, string? keynote, bool readOnly = false) =>
        doc.Add(new Element(name, "Walls").WithParameter(BuiltInParameter.KEYNOTE_PARAM, keynote, readOnly));

    /// <summary>What the stand-in's dialogs write while action runs.</summary>
    public static string Console(Action action)
    {
        var previous = System.Console.Out;
        var writer = new StringWriter();
        System.Console.SetOut(writer);
        try { action(); }
        finally { System.Console.SetOut(previous); }
        return writer.ToString();
    }
}
