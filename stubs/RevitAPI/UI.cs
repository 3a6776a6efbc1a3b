// Stands in for the Revit API (Autodesk.Revit.UI with .Events and .Selection): the UI application,
// its ribbon, dockable panes and external events, kept as plain lists and raised by hand. Written
// from the add-in's calls; TaskDialog writes to the console.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public sealed class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) => Application = application;
        public UIApplication Application { get; }
    }

    public sealed class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(document);
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View? ActiveView { get; set; }
        public View? ActiveGraphicalView => ActiveView;

        /// <summary>
        /// Only writes to the console in this stub, unlike Revit, which selects the element and
        /// zooms the active view to it.
        /// </summary>
        public void ShowElements(ElementId id) => Console.WriteLine($"[Revit] ShowElements {id}");
    }

    /// <summary>The running Revit session: its active document, dockable panes and posted commands.</summary>
    public sealed class UIApplication
    {
        internal readonly Dictionary<Guid, DockablePane> Panes = new();

        public UIApplication() => Current = this;

        /// <summary>The session external events run in.</summary>
        internal static UIApplication? Current { get; private set; }

        public UIDocument? ActiveUIDocument { get; set; }

        /// <summary>Null when no pane is registered under the id.</summary>
        public DockablePane? GetDockablePane(DockablePaneId id) => Panes.GetValueOrDefault(id.Guid);

        /// <summary>
        /// Writes at once and runs nothing here, unlike Revit, which queues the command and runs it
        /// after the current API call returns.
        /// </summary>
        public void PostCommand(RevitCommandId commandId) => Console.WriteLine($"[Revit] PostCommand {commandId.Name}");
    }

    public sealed class UIControlledApplication
    {
        private readonly UIApplication _app;

        public UIControlledApplication(UIApplication app) => _app = app;

        public ControlledApplication ControlledApplication { get; } = new();
        public List<string> RibbonTabs { get; } = new();
        public List<RibbonPanel> RibbonPanels { get; } = new();

        public event EventHandler<IdlingEventArgs>? Idling;

        /// <summary>Raised by the host when it is idle; the sender is the UIApplication.</summary>
        public void RaiseIdling() => Idling?.Invoke(_app, new IdlingEventArgs());

        public void CreateRibbonTab(string tabName)
        {
            if (RibbonTabs.Contains(tabName)) throw new ArgumentException($"Tab {tabName} exists.");
            RibbonTabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!RibbonTabs.Contains(tabName)) throw new ArgumentException($"No tab {tabName}.");
            var panel = new RibbonPanel(panelName);
            RibbonPanels.Add(panel);
            return panel;
        }

        /// <summary>Has the provider set up its pane at once; the pane starts hidden.</summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            // The pane content, initial dock state and title are dropped in this stub, while Revit
            // uses them to build, name and place the pane.
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            _app.Panes[id.Guid] = new DockablePane();
        }
    }

    public sealed class RibbonPanel
    {
        internal RibbonPanel(string name) => Name = name;

        public string Name { get; }
        public List<PushButtonData> Buttons { get; } = new();

        public void AddItem(PushButtonData data) => Buttons.Add(data);

        /// <summary>
        /// Adds nothing here, unlike Revit, which puts a separator line between the panel's
        /// buttons.
        /// </summary>
        public void AddSeparator() { }
    }

    public sealed class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            // The button text and assembly name are ignored here, unlike Revit, where they become
            // the caption and the assembly loaded for the command.
            Name = name;
            ClassName = className;
        }

        public string Name { get; }
        public string ClassName { get; }
        public string? ToolTip { get; set; }
        public object? Image { get; set; }
        public object? LargeImage { get; set; }
    }

    public sealed class DockablePaneId
    {
        public DockablePaneId(Guid guid) => Guid = guid;
        public Guid Guid { get; }
    }

    public enum DockPosition { Floating, Left, Right, Top, Bottom, Tabbed }

    public sealed class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
    }

    public sealed class DockablePaneProviderData
    {
        public object? FrameworkElement { get; set; }
        public DockablePaneState? InitialState { get; set; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public sealed class DockablePane
    {
        private bool _shown;
        public bool IsShown() => _shown;
        public void Show() => _shown = true;
        public void Hide() => _shown = false;
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>Raise runs the handler at once in the session.</summary>
    public sealed class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) => _handler = handler;

        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);

        public ExternalEventRequest Raise()
        {
            if (UIApplication.Current == null) return ExternalEventRequest.Denied;
            // In Revit, Raise only queues the request and Execute is called later when the host is
            // idle, not inside Raise as here.
            _handler.Execute(UIApplication.Current);
            return ExternalEventRequest.Accepted;
        }
    }

    public enum PostableCommand { UserKeynote }

    public sealed class RevitCommandId
    {
        private RevitCommandId(string name) => Name = name;
        public string Name { get; }
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new(command.ToString());
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }

    public enum TaskDialogResult
    {
        None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8,
        CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4
    }

    /// <summary>
    /// Writes its text to the console and answers with the next result queued by QueueResult, or
    /// Close when none is queued.
    /// </summary>
    public sealed class TaskDialog
    {
        private static readonly Queue<TaskDialogResult> Answers = new();
        private readonly List<string> _links = new();

        public TaskDialog(string title) => Title = title;

        public string Title { get; }
        public string? MainInstruction { get; set; }
        public string? MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }

        /// <summary>The answer the next dialog gets (stand-in: the user's click, given beforehand).</summary>
        public static void QueueResult(TaskDialogResult result)
        {
            lock (Answers) Answers.Enqueue(result);
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent = "") =>
            _links.Add($"  [{id}] {mainContent}");

        public TaskDialogResult Show()
        {
            Console.WriteLine($"[TaskDialog] {Title}: {MainInstruction}");
            if (!string.IsNullOrEmpty(MainContent)) Console.WriteLine(MainContent);
            foreach (var link in _links) Console.WriteLine(link);
            TaskDialogResult answer;
            lock (Answers) answer = Answers.Count > 0 ? Answers.Dequeue() : TaskDialogResult.Close;
            Console.WriteLine($"[TaskDialog] -> {answer}");
            return answer;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public sealed class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement }

    public sealed class Reference
    {
        public Reference(ElementId elementId) => ElementId = elementId;
        public ElementId ElementId { get; }
    }

    /// <summary>The selected element ids. There is no user to pick, so PickObjects is cancelled.</summary>
    public sealed class Selection
    {
        private readonly List<ElementId> _ids = new();
        internal Selection(Document document) { }

        public ICollection<ElementId> GetElementIds() => _ids.ToList();

        public void SetElementIds(ICollection<ElementId> ids)
        {
            _ids.Clear();
            _ids.AddRange(ids);
        }

        public IList<Reference> PickObjects(ObjectType type, string statusPrompt) =>
            throw new Exceptions.OperationCanceledException("No user is here to pick elements.");
    }
}
