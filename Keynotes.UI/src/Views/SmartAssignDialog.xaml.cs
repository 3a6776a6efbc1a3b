/*
 * A dialog that closes, with the result, when its DataContext's view model asks.
 */
using System.Windows;

namespace Keynotes.UI.Views;

public partial class SmartAssignDialog : Window
{
    public SmartAssignDialog()
    {
        InitializeComponent();
        this.CloseOnRequest();
    }
}
