/*
 * Builds the templates that show filters as coloured chips, each holding a sign, the item's Name
 * and an "x" button. Include and exclude chips come from one factory and differ only in colour,
 * sign and command name. The "x" button looks up the nearest ItemsControl and calls the named
 * command on its DataContext, passing the chip's own item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Torletec.App.Views;

public partial class MainWindow : Window
{
    private static readonly IBrush ChipForeground = new ImmutableSolidColorBrush(0xFFFFFFFFu);
    /// <summary>
    /// Alpha 0x00 makes the button background fully transparent, so the chip colour shows through
    /// behind the "x".
    /// </summary>
    private static readonly IBrush ChipButtonBackground = new ImmutableSolidColorBrush(0x00FFFFFFu);

    // Green chip for an included filter
    public static IDataTemplate IncludeFilterChipTemplate { get; } =
        CreateFilterChipTemplate(0xFF2E7D32u, "+", "ToggleTagIncludeCommand");

    /// <summary>
    /// The lambda runs for each list that uses the template, so no panel is shared between lists.
    /// </summary>
    public static ITemplate<Panel?> IncludeFilterPanelTemplate { get; } =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    // Red chip for an excluded filter
    public static IDataTemplate ExcludeFilterChipTemplate { get; } =
        CreateFilterChipTemplate(0xFFC62828u, "-", "ToggleTagExcludeCommand");

    public static ITemplate<Panel?> ExcludeFilterPanelTemplate { get; } =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>
    /// background is an ARGB value. removeCommand must match a command property name on the
    /// ItemsControl's DataContext.
    /// </summary>
    private static IDataTemplate CreateFilterChipTemplate(uint background, string sign, string removeCommand) =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var signText = new TextBlock
            {
                Text = sign,
                Foreground = ChipForeground,
                FontWeight = FontWeight.Bold
            };

            var label = new TextBlock { Foreground = ChipForeground };
            // The item type is object, so Name is looked up on the bound item at runtime.
            label.Bind(TextBlock.TextProperty, new Binding("Name"));

            var removeButton = new Button
            {
                Content = "x",
                Padding = new Thickness(2, 0, 2, 0),
                FontSize = 10,
                Background = ChipButtonBackground,
                Foreground = ChipForeground
            };
            // The command lives on the view model of the surrounding list
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext." + removeCommand)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // A path-less binding passes the chip's own data item, telling the command which
            // filter to toggle.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
            content.Children.Add(signText);
            content.Children.Add(label);
            content.Children.Add(removeButton);

            // The right and bottom margins of 4 space the chips both within and between the
            // WrapPanel's rows.
            return new Border
            {
                Background = new ImmutableSolidColorBrush(background),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 4, 4),
                Child = content
            };
        });
}
