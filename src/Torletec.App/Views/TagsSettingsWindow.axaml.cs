/*
 * Code-behind for a tag settings window that turns clicks and key presses into calls on the
 * TagsSettingsViewModel in DataContext. Buttons close the window, put the selected tag into
 * editing mode, or pass its id to OnTagDoubleClick. Enter in the new-tag box runs AddTagCommand. A
 * tag's name TextBox commits through RenameTagCommand on Enter or focus loss, and Escape only
 * clears IsEditing.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Torletec.App.ViewModels;

namespace Torletec.App.Views;

public partial class TagsSettingsWindow : Window
{
    public TagsSettingsWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    private void OnNewTagKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter
            && DataContext is TagsSettingsViewModel vm)
        {
            vm.AddTagCommand.Execute(null);
            // Marking Enter handled keeps the key press from going further once the add command
            // has run.
            e.Handled = true;
        }
    }

    private void OnRenameClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is TagsSettingsViewModel vm
            && vm.SelectedTag is not null)
        {
            // This only flags the tag for editing, and the name box handlers below commit the
            // rename later.
            vm.SelectedTag.IsEditing = true;
        }
    }

    private void OnShowClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is TagsSettingsViewModel vm
            && vm.SelectedTag is not null)
        {
            vm.OnTagDoubleClick(vm.SelectedTag.Id);
        }
    }

    private void OnTagNameKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is TextBox textBox
            && textBox.DataContext is TagItemViewModel tag)
        {
            if (e.Key == Key.Enter)
            {
                // Submit the rename
                if (DataContext is TagsSettingsViewModel vm)
                {
                    vm.RenameTagCommand.Execute(tag);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Leave editing mode
                tag.IsEditing = false;
                e.Handled = true;
            }
        }
    }

    private void OnTagNameLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is TextBox textBox
            && textBox.DataContext is TagItemViewModel tag
            && tag.IsEditing)
        {
            if (DataContext is TagsSettingsViewModel vm)
            {
                vm.RenameTagCommand.Execute(tag);
            }
        }
    }
}
