/*
 * A plain window; unlike the dialogs, it does not close when a view model asks.
 */
using System.Windows;

namespace Keynotes.UI.Views;

public partial class QAReportWindow : Window
{
    public QAReportWindow()
    {
        InitializeComponent();
    }
}
