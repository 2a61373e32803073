using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Torletec.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Chip for one tag in the tag list: tag name plus its count in
    /// brackets. Clicks go to OnTagPointerPressed; the context menu offers
    /// Include / Exclude, both run against the view model found on the
    /// enclosing ItemsControl with the tag as parameter.
    /// </summary>
    private Border BuildTagItemTemplate()
    {
        // A dynamic resource lets the chip background follow theme changes.
        var border = new Border
        {
            [!Border.BackgroundProperty] = new DynamicResourceExtension("SystemControlBackgroundBaseLowBrush"),
            CornerRadius = new CornerRadius(4, 4, 4, 4),
            Padding = new Thickness(4, 2, 4, 2),
            Margin = new Thickness(0, 0, 4, 4),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        border.PointerPressed += OnTagPointerPressed;

        border.ContextMenu = new ContextMenu
        {
            Items =
            {
                new MenuItem
                {
                    // The menu opens in a popup outside the chip's visual tree, so the ancestor
                    // search walks the logical tree to reach the ItemsControl. The item's
                    // DataContext is the tag, so the command comes from the ItemsControl's
                    // DataContext instead.
                    [!MenuItem.HeaderProperty] = new DynamicResourceExtension("Menu.Include"),
                    [!MenuItem.CommandProperty] = new Binding("DataContext.ToggleTagIncludeCommand")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                        {
                            AncestorType = typeof(ItemsControl),
                            Tree = TreeType.Logical,
                        },
                    },
                    [!MenuItem.CommandParameterProperty] = new Binding(),
                },
                new MenuItem
                {
                    [!MenuItem.HeaderProperty] = new DynamicResourceExtension("Menu.Exclude"),
                    [!MenuItem.CommandProperty] = new Binding("DataContext.ToggleTagExcludeCommand")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                        {
                            AncestorType = typeof(ItemsControl),
                            Tree = TreeType.Logical,
                        },
                    },
                    [!MenuItem.CommandParameterProperty] = new Binding(),
                },
            },
        };

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        content.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
            FontSize = 11,
        });
        content.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("UsageCount") { StringFormat = "({0})" },
            FontSize = 10,
            Opacity = 0.6,
        });
        border.Child = content;

        return border;
    }

    /// <summary>
    /// Row for one collection: icon, name (shown as text, or as an inline
    /// rename box while editing) and the optional count in brackets.
    /// </summary>
    private StackPanel BuildCollectionItemTemplate()
    {
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        stack.PointerPressed += OnCollectionPointerPressed;

        stack.Children.Add(new TextBlock
        {
            Text = "📚",
            Width = 16,
        });

        // The text and the TextBox are driven by IsEditing and its negation, so exactly one of them
        // is shown at a time.
        stack.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
            [!Visual.IsVisibleProperty] = new Binding("!IsEditing"),
        });

        var nameBox = new TextBox
        {
            [!TextBox.TextProperty] = new Binding("Name"),
            [!Visual.IsVisibleProperty] = new Binding("IsEditing"),
            MinWidth = 80,
        };
        // The rename can end either by a key press or by leaving the box, so both paths get a
        // handler.
        nameBox.KeyDown += OnCollectionKeyDown;
        nameBox.LostFocus += OnCollectionLostFocus;
        stack.Children.Add(nameBox);

        // A null Count hides the label, so collections without a count show no empty
        // brackets. A count of 7 shows "(7)".
        stack.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Count") { StringFormat = "({0})" },
            Opacity = 0.6,
            [!Visual.IsVisibleProperty] = new Binding("Count") { Converter = ObjectConverters.IsNotNull },
        });

        return stack;
    }
}
