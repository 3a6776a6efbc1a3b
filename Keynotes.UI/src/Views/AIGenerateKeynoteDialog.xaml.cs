/*
 * Hosts the AI keynote view model, and the close-request hook is attached before DataContext is
 * set so that it sees this view model.
 */
using System.Windows;
using Keynotes.UI.ViewModels;

namespace Keynotes.UI.Views;

public partial class AIGenerateKeynoteDialog : Window
{
    public AIGenerateKeynoteDialog(AIGenerateKeynoteViewModel vm)
    {
        InitializeComponent();
        this.CloseOnRequest();
        DataContext = vm;
    }
}
