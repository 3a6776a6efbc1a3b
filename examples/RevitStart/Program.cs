// Does Revit's part of starting the add-in, with stubs/RevitAPI standing in for Revit: loads
// KeynotesApplication, opens a document whose keynote table points at the given keynote file,
// raises DocumentOpened and Idling, then runs the named command as its ribbon button would.
// Usage: dotnet run --project examples/RevitStart -- <keynote file> <command class, e.g. MissingKeynotesCommand>
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Keynotes.Revit.App;

if (args.Length < 2)
{
    Console.WriteLine("Usage: RevitStart <keynote file> <command class>");
    return 2;
}
var keynoteFile = Path.GetFullPath(args[0]);
var commandName = args[1];

var uiApp = new UIApplication();
var application = new UIControlledApplication(uiApp);
var addIn = new KeynotesApplication();
Console.WriteLine($"OnStartup: {addIn.OnStartup(application)}");

var doc = new Document(Path.GetFileNameWithoutExtension(keynoteFile), Path.ChangeExtension(keynoteFile, ".rvt"));
using (var t = new Transaction(doc, "Open document"))
{
    t.Start();
    var reference = ExternalResourceReference.CreateLocalResource(doc, ExternalResourceTypes.BuiltInExternalResourceTypes.KeynoteTable,
        ModelPathUtils.ConvertUserVisiblePathToModelPath(keynoteFile), PathType.Absolute);
    KeynoteTable.GetKeynoteTable(doc).LoadFrom(reference, new KeyBasedTreeEntriesLoadResults());
    t.Commit();
}
uiApp.ActiveUIDocument = new UIDocument(doc);
application.ControlledApplication.RaiseDocumentOpened(doc);
application.RaiseIdling();

var button = application.RibbonPanels.SelectMany(p => p.Buttons)
    .FirstOrDefault(b => b.ClassName == commandName || b.ClassName.EndsWith("." + commandName));
Console.WriteLine(button == null
    ? $"The ribbon holds no button for {commandName}; running Keynotes.Revit.Commands.{commandName} from the add-in's assembly."
    : $"Button {button.Name}: {button.ClassName}");
var className = button?.ClassName ?? "Keynotes.Revit.Commands." + commandName;
var type = typeof(KeynotesApplication).Assembly.GetType(className);
if (type == null || Activator.CreateInstance(type) is not IExternalCommand command)
{
    Console.WriteLine($"No command {className}.");
    return 1;
}

var message = "";
var result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
Console.WriteLine($"{commandName}: {result}" + (message.Length > 0 ? $" ({message})" : ""));
addIn.OnShutdown(application);
return 0;
