using System;
using Autodesk.Revit.UI;
using Keynotes.UI.Views;

namespace Keynotes.Revit.App;

/// <summary>
/// Implements IDockablePaneProvider to embed the Keynote Browser as
/// a right-docked WPF dockable panel inside the Revit UI.
/// </summary>
public class KeynoteBrowserPaneProvider : IDockablePaneProvider
{
    /// <summary>
    /// Unique identifier for the dockable pane.
    /// </summary>
    public static readonly DockablePaneId PaneId =
        new(new Guid("F4A7B2C1-3D8E-4F5A-9E6B-2C3D4E5F6A7B"));

    /// <summary>
    /// The panel instance. Exposed so the ribbon command can
    /// toggle visibility.
    /// </summary>
    public KeynoteBrowserPanel? Panel { get; private set; }

    /// <summary>
    /// Called by Revit when the pane is registered; the pane then starts docked on the right.
    /// </summary>
    public void SetupDockablePane(DockablePaneProviderData data)
    {
        // A new panel replaces any earlier instance, and Panel then points to it.
        Panel = new KeynoteBrowserPanel();

        data.FrameworkElement = Panel;
        data.InitialState = new DockablePaneState
        {
            DockPosition = DockPosition.Right
        };
    }
}
