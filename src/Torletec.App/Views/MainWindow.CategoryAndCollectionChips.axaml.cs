/*
 * Builds, in code, the item templates and item panels that the main window's lists use for
 * category chips, collection chips and suggestion entries. Each chip is a rounded border holding
 * an icon, a label bound to the item's Name and a remove button. The button's command is looked up
 * on the view model that owns the list, and its parameter is the item itself. Suggestion buttons
 * show their item's Text and pass that same text to their command. The templates are static and
 * create new controls for each item, while the WrapPanel item panels let entries flow onto new
 * rows.
 */
using Avalonia.Controls;
using Torletec.App.Services;
using Torletec.Data;
using Torletec.Imaging;
using Torletec.Platform;
using Avalonia;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Interactivity;
using Torletec.App.ViewModels;

namespace Torletec.App.Views;

public partial class MainWindow : Window
{
    // Category chip with a remove button
    internal static readonly IDataTemplate CategoryChipTemplate =
        new FuncDataTemplate<object>((_, _) =>
            BuildRemovableChip("📁", "Name", "RemoveCategoryCommand", "Tooltip.RemoveCategory"));

    internal static readonly IDataTemplate CategoryNameTemplate =
        new FuncDataTemplate<object>((_, _) => BuildBoundText("Name"));

    /// <summary>
    /// A WrapPanel lets chips run onto extra rows instead of stretching into one long line.
    /// </summary>
    internal static readonly ITemplate<Panel?> CategoryItemsPanel =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    // Collection chip with a remove button
    internal static readonly IDataTemplate CollectionChipTemplate =
        new FuncDataTemplate<object>((_, _) =>
            BuildRemovableChip("📚", "Name", "RemoveFromCollectionCommand", "Tooltip.RemoveFromCollection"));

    internal static readonly IDataTemplate CollectionNameTemplate =
        new FuncDataTemplate<object>((_, _) => BuildBoundText("Name"));

    // Clickable suggestion entry
    internal static readonly IDataTemplate SuggestionButtonTemplate =
        new FuncDataTemplate<object>((_, _) => BuildSuggestionButton("Text", "ApplySuggestionCommand"));

    internal static readonly ITemplate<Panel?> SuggestionItemsPanel =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>
    /// Inside a template the DataContext is the item, which has no commands. This binding walks up
    /// to the nearest ItemsControl and reads the command from that control's DataContext. For
    /// example, "RemoveCategoryCommand" becomes the path "DataContext.RemoveCategoryCommand".
    /// </summary>
    private static Binding ItemsControlCommandBinding(string commandName) =>
        new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };

    private static Control BuildRemovableChip(string icon, string textPath, string removeCommand, string tooltipKey)
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 4, 4)
        };
        // The brush is looked up by resource key as an observable, so the chip background follows
        // theme changes.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SystemControlBackgroundBaseLowBrush"));

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        border.Child = panel;

        panel.Children.Add(new TextBlock
        {
            Text = icon,
            FontSize = 11
        });

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding(textPath));
        panel.Children.Add(label);

        var removeButton = new Button
        {
            Content = "x",
            Padding = new Thickness(2, 0, 2, 0),
            FontSize = 12,
            Background = Brushes.Transparent
        };
        removeButton.Bind(Button.CommandProperty, ItemsControlCommandBinding(removeCommand));
        // An empty Binding resolves to the current DataContext, so the command receives the chip's
        // whole item to remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        // The tooltip text comes from a resource key rather than a literal string, so it resolves
        // through the resource lookup.
        removeButton.Bind(ToolTip.TipProperty, removeButton.GetResourceObservable(tooltipKey));
        panel.Children.Add(removeButton);

        return border;
    }

    private static Control BuildBoundText(string textPath)
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding(textPath));
        return textBlock;
    }

    private static Control BuildSuggestionButton(string valuePath, string commandName)
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 4, 8, 4),
            Background = Brushes.Transparent
        };
        button.Bind(ContentControl.ContentProperty, new Binding(valuePath));
        button.Bind(Button.CommandProperty, ItemsControlCommandBinding(commandName));
        // Unlike the chips, the parameter here is the Text value rather than the item object.
        button.Bind(Button.CommandParameterProperty, new Binding(valuePath));
        return button;
    }
}
