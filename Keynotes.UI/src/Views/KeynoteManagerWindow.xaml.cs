/*
 * A tree window working on whatever KeynoteManagerViewModel is its DataContext, which
 * ConfigureAsPickerDialog can also set. Dragging a node with the left button held carries its id
 * as a string. Dropping that id on a node asks the view model to move it before, after or inside
 * that node, depending on where the pointer is in the node's header. Choosing anything other than
 * a node sets the view model's selected id to null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Keynotes.UI.ViewModels;

namespace Keynotes.UI.Views;

public partial class KeynoteManagerWindow : Window
{
    public KeynoteManagerWindow()
    {
        InitializeComponent();
        this.CloseOnRequest();
    }

    private KeynoteManagerViewModel? ViewModel => DataContext as KeynoteManagerViewModel;

    /// <summary>Makes the window a picker: confirming a keynote sets PickedKeynoteId and closes with true.</summary>
    public void ConfigureAsPickerDialog(KeynoteManagerViewModel vm, string promptLabel)
    {
        DataContext = vm;
        vm.EnablePickerMode(promptLabel);
        Title = "Keynote Manager — " + promptLabel;
    }

    private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (ViewModel != null) ViewModel.SelectedKeynoteId = (e.NewValue as KeynoteNodeViewModel)?.Id;
    }

    private void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed && ItemAt(e.OriginalSource)?.DataContext is KeynoteNodeViewModel node)
            DragDrop.DoDragDrop(Tree, node.Id, DragDropEffects.Move);
    }

    /// <summary>The upper quarter of an item drops before it, the lower quarter after it, the rest inside.</summary>
    private void OnDrop(object sender, DragEventArgs e)
    {
        var item = ItemAt(e.OriginalSource);
        if (ViewModel == null || item?.DataContext is not KeynoteNodeViewModel target || e.Data.GetData(typeof(string)) is not string id)
            return;
        var y = e.GetPosition(item).Y;
        // Only the first 24 units count as the header, because an expanded item's height includes
        // its children. An unknown or zero height falls back to 24, and the floor of 1 keeps the
        // zones from being empty. Example: a 24-high header drops Before below 6, After above 18
        // and Inside between them.
        var header = Math.Max(1, item.ActualHeight > 0 ? Math.Min(item.ActualHeight, 24) : 24);
        var position = y < header / 4 ? DropPosition.Before : y > header * 3 / 4 ? DropPosition.After : DropPosition.Inside;
        ViewModel.Move(id, target.Id, position);
    }

    private static TreeViewItem? ItemAt(object source)
    {
        var element = source as DependencyObject;
        // Walks up from the hit element to its TreeViewItem. Visuals are followed up the visual
        // tree, and other elements such as text runs, which have no visual parent, are followed up
        // the logical tree.
        while (element != null && element is not TreeViewItem)
            element = element is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        return element as TreeViewItem;
    }
}
