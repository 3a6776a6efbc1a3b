using System.Collections.Concurrent;
using Autodesk.Revit.UI;

namespace Keynotes.Revit.EventHandlers;

/// <summary>Runs the actions queued through RevitEventBridge, in Revit's API context.</summary>
public sealed class RevitExternalEventHandler : IExternalEventHandler
{
    /// <summary>
    /// Concurrent because actions are queued from any thread and run on Revit's.
    /// </summary>
    private readonly ConcurrentQueue<(Action<UIApplication> Action, TaskCompletionSource Done)> _queue = new();

    internal void Enqueue(Action<UIApplication> action, TaskCompletionSource done) => _queue.Enqueue((action, done));

    public void Execute(UIApplication app)
    {
        // Drains the whole queue, including items added while it runs.
        while (_queue.TryDequeue(out var item))
        {
            try
            {
                item.Action(app);
                item.Done.TrySetResult();
            }
            catch (Exception ex)
            {
                // A failing action faults only its own task; the rest of the queue still runs.
                item.Done.TrySetException(ex);
            }
        }
    }

    public string GetName() => "Keynotes event bridge";
}
