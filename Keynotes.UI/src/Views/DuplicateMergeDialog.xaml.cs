/*
 * Hosts the duplicate-merge view model, and close requests are hooked before it becomes the
 * DataContext.
 */
using System.Windows;

namespace Keynotes.UI.Views;

public partial class DuplicateMergeDialog : Window
{
    public DuplicateMergeDialog(DuplicateMergeViewModel vm)
    {
        InitializeComponent();
        this.CloseOnRequest();
        DataContext = vm;
    }
}
