/*
 * Builds the Avalonia templates the main window uses to show an image's tags and categories as
 * removable chips, and to list tags as buttons that add a tag to the image. Every command binding
 * goes through ItemsControlCommand, which reads the command from the DataContext of the nearest
 * ItemsControl ancestor, so each item reaches the view-model command without holding it. Chips
 * pass the whole item as the command parameter, while the add buttons pass only its Name. The
 * panel templates use wrap panels, so chips and buttons flow onto new rows.
 */
namespace Torletec.App.Views;

using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

public partial class MainWindow
{
    /// <summary>
    /// Finds the first ItemsControl above the bound control and reads the named property from that
    /// control's DataContext. For example, "RemoveTagFromImageCommand" becomes the path
    /// DataContext.RemoveTagFromImageCommand.
    /// </summary>
    private static Binding ItemsControlCommand(string commandName) =>
        new($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        };

    /// <summary>
    /// This is an instance method, not static like the others, because the pointer handler
    /// OnTagPointerPressed is a member of the window.
    /// </summary>
    private IDataTemplate CreateTagChipTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var border = new Border
            {
                CornerRadius = new Avalonia.CornerRadius(4),
                Padding = new Avalonia.Thickness(6, 2),
                Margin = new Avalonia.Thickness(0, 0, 4, 4),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            // Binding to the resource observable, rather than setting the brush once, lets the
            // background follow changes to that theme resource.
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SystemControlBackgroundBaseLowBrush"));
            // Bubble routing lets the handler also receive presses that start on the chip's child
            // controls, not only on the border itself.
            border.AddHandler(PointerPressedEvent, OnTagPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var nameText = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name"),
                VerticalAlignment = VerticalAlignment.Center,
            };

            var removeButton = new Button
            {
                Content = "x",
                [!Button.CommandProperty] = ItemsControlCommand("RemoveTagFromImageCommand"),
                [!Button.CommandParameterProperty] = new Binding(),
                Padding = new Avalonia.Thickness(2, 0),
                FontSize = 12,
                Background = Brushes.Transparent,
            };
            removeButton.Bind(ToolTip.TipProperty, removeButton.GetResourceObservable("Tooltip.RemoveTag"));

            var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            stack.Children.Add(nameText);
            stack.Children.Add(removeButton);

            border.Child = stack;
            return border;
        });

    /// <summary>
    /// The right and bottom margins of 4 on each chip give the gaps between chips as they wrap.
    /// </summary>
    private static FuncTemplate<Panel?> CreateTagsPanelTemplate() =>
        new(() => new WrapPanel());

    /// <summary>
    /// Uses the same layout as the tag chip, plus a folder icon, but sets no hand cursor and adds
    /// no pointer handler, so the chip itself reacts only through its remove button.
    /// </summary>
    private static IDataTemplate CreateCategoryChipTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var border = new Border
            {
                CornerRadius = new Avalonia.CornerRadius(4),
                Padding = new Avalonia.Thickness(6, 2),
                Margin = new Avalonia.Thickness(0, 0, 4, 4),
            };
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SystemControlBackgroundBaseLowBrush"));

            var iconText = new TextBlock { Text = "📁", FontSize = 11 };

            var nameText = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name"),
                VerticalAlignment = VerticalAlignment.Center,
            };

            var removeButton = new Button
            {
                Content = "x",
                [!Button.CommandProperty] = ItemsControlCommand("RemoveCategoryFromImageCommand"),
                [!Button.CommandParameterProperty] = new Binding(),
                Padding = new Avalonia.Thickness(2, 0),
                FontSize = 12,
                Background = Brushes.Transparent,
            };
            removeButton.Bind(ToolTip.TipProperty, removeButton.GetResourceObservable("Tooltip.RemoveCategory"));

            var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            stack.Children.Add(iconText);
            stack.Children.Add(nameText);
            stack.Children.Add(removeButton);

            border.Child = stack;
            return border;
        });

    /// <summary>
    /// Shows only the item's Name and binds no command, so it is display-only.
    /// </summary>
    private static IDataTemplate CreateCategoryNameTemplate() =>
        new FuncDataTemplate<object>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
        });

    /// <summary>
    /// Unlike the chips, this passes only the Name string to AddTagToImageCommand.
    /// </summary>
    private static IDataTemplate CreateTagButtonTemplate() =>
        new FuncDataTemplate<object>((_, _) => new Button
        {
            [!Button.ContentProperty] = new Binding("Name"),
            [!Button.CommandProperty] = ItemsControlCommand("AddTagToImageCommand"),
            [!Button.CommandParameterProperty] = new Binding("Name"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Avalonia.Thickness(8, 4),
            Background = Brushes.Transparent,
        });

    /// <summary>
    /// The Stretch alignment on each button has little effect inside a wrap panel, because each
    /// button is sized to its own content.
    /// </summary>
    private static FuncTemplate<Panel?> CreateTagButtonsPanelTemplate() =>
        new(() => new WrapPanel());
}
