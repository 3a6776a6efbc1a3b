using System.Windows;
using Keynotes.UI.Helpers;

namespace Keynotes.UI.Views;

internal static class WindowExtensions
{
    /// <summary>Closes the window, with the result when it is a dialog, when its view model asks.</summary>
    public static void CloseOnRequest(this Window window)
    {
        window.DataContextChanged += (_, e) =>
        {
            if (e.NewValue is ViewModelBase vm)
                vm.RequestClose += result =>
                {
                    if (System.Windows.Interop.ComponentDispatcher.IsThreadModal) window.DialogResult = result;
                    else window.Close();
                };
        };
    }
}
