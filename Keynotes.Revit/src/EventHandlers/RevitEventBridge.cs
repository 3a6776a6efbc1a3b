using Autodesk.Revit.UI;

namespace Keynotes.Revit.EventHandlers;

/// <summary>
/// Lets code outside Revit's API context (windows, callbacks) run model work: RunAsync queues the
/// action and raises the external event; the task ends when the action has run.
/// </summary>
public sealed class RevitEventBridge
{
    private readonly ExternalEvent _externalEvent;
    private readonly RevitExternalEventHandler _handler;

    public RevitEventBridge(ExternalEvent externalEvent, RevitExternalEventHandler handler)
    {
        _externalEvent = externalEvent;
        _handler = handler;
    }

    public Task RunAsync(Action<UIApplication> action)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _handler.Enqueue(action, done);
        _externalEvent.Raise();
        return done.Task;
    }
}
