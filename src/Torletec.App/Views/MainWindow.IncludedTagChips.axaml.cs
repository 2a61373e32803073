/*
 * Builds, in code, the item templates and wrap-panel layouts for an included-tag list and an
 * excluded-tag list. Both render each item as a chip from one shared builder, differing only in
 * sign, colour and the name of the removal command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Windows.Input;
using Torletec.App.ViewModels;

namespace Torletec.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The builder ignores the factory's item argument; the chip's bindings resolve against the
    /// DataContext that the list assigns to each item.
    /// </summary>
    private static readonly IDataTemplate IncludedTagTemplate =
        new FuncDataTemplate<object>((_, _) => BuildTagChip("+", Color.FromUInt32(0xFF2E7D32), "RemoveIncludedTagCommand"));

    /// <summary>
    /// Each call yields a fresh WrapPanel, so chips flow onto new rows.
    /// </summary>
    private static readonly ITemplate<Panel?> IncludedTagsPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private static readonly IDataTemplate ExcludedTagTemplate =
        new FuncDataTemplate<object>((_, _) => BuildTagChip("-", Color.FromUInt32(0xFFC62828), "RemoveExcludedTagCommand"));

    private static readonly ITemplate<Panel?> ExcludedTagsPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    // A coloured tag chip: sign, tag name and a button that removes the tag via the list's view model.
    private static Control BuildTagChip(string sign, Color background, string removeCommand)
    {
        var name = new TextBlock { Foreground = Brushes.White };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var remove = new Button
        {
            Content = "x",
            Padding = new Thickness(2, 0, 2, 0),
            FontSize = 10,
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
        };
        // The chip's own DataContext is the item, so the command is looked up on the nearest
        // ItemsControl's DataContext; a misspelled command name fails only at binding time.
        remove.Bind(Button.CommandProperty, new Binding($"DataContext.{removeCommand}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        // A path-less binding passes the whole item as the command parameter.
        remove.Bind(Button.CommandParameterProperty, new Binding());

        // The right and bottom margins space chips apart both within a row and between wrapped
        // rows.
        return new Border
        {
            Background = new SolidColorBrush(background),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4, 2, 4, 2),
            Margin = new Thickness(0, 0, 4, 4),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = sign, Foreground = Brushes.White, FontWeight = FontWeight.Bold },
                    name,
                    remove,
                },
            },
        };
    }
}
