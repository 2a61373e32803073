/*
 * Builds in code the item templates and panel the main window uses for its available-tag chips and
 * its media thumbnail grid. Tag chips show the item's Name with include and exclude buttons, whose
 * commands come from the enclosing ItemsControl's view model and receive the tag item itself.
 * Thumbnail cells layer the Thumbnail image under a file name caption, take their size from that
 * view model's ThumbnailSize, and route presses to OnImagePointerPressed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Torletec.App.Services;
using Torletec.App.ViewModels;
using Torletec.Core.Interfaces;
using Serilog;

namespace Torletec.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Template content gets the item as DataContext, so list-level properties and commands are
    /// read from the ancestor ItemsControl's DataContext.
    /// </summary>
    private static Binding CreateItemsControlViewModelBinding(string propertyName)
    {
        // For example, passing "ThumbnailSize" gives the path "DataContext.ThumbnailSize", which
        // resolves against the nearest ItemsControl ancestor rather than the item.
        return new Binding("DataContext." + propertyName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
    }

    /// <summary>
    /// The content is the visible glyph, commandName names a command on the list view model, and
    /// toolTipKey names a resource, not literal tooltip text.
    /// </summary>
    private static Button CreateTagActionButton(string content, string commandName, string toolTipKey)
    {
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(4, 0, 4, 0)
        };
        button.Bind(Button.CommandProperty, CreateItemsControlViewModelBinding(commandName));
        // An empty binding passes the tag item itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // A dynamic resource lets the tooltip text follow resource changes at runtime.
        button.Bind(ToolTip.TipProperty, new DynamicResourceExtension(toolTipKey));
        return button;
    }

    /// <summary>
    /// The parameters are ignored, so each item gets a fresh chip bound to its own Name through the
    /// DataContext.
    /// </summary>
    internal static IDataTemplate CreateAvailableTagChipTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var nameText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            panel.Children.Add(nameText);
            panel.Children.Add(CreateTagActionButton("+", "ToggleTagIncludeCommand", "Tooltip.Include"));
            panel.Children.Add(CreateTagActionButton("-", "ToggleTagExcludeCommand", "Tooltip.Exclude"));

            var border = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 3, 6, 3),
                Margin = new Thickness(0, 0, 6, 6),
                Child = panel
            };
            border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundBaseLowBrush"));
            return border;
        });
    }

    /// <summary>
    /// FuncTemplate runs its factory on each use, so every ItemsControl gets its own WrapPanel and
    /// chips wrap onto new rows.
    /// </summary>
    internal static ITemplate<Panel?> CreateWrapPanelTemplate()
    {
        return new FuncTemplate<Panel?>(() => new WrapPanel());
    }

    /// <summary>
    /// This is an instance method because it reads a converter from this window's resources and
    /// wires the window's click handler.
    /// </summary>
    internal IDataTemplate CreateMediaThumbnailTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var image = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            image.Bind(Image.SourceProperty, new Binding("Thumbnail"));

            var fileNameText = new TextBlock
            {
                FontSize = 10,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            fileNameText.Bind(TextBlock.TextProperty, new Binding("FileName"));

            // ARGB 0x80000000 is black at about half opacity, so the white caption text stays
            // readable over the cell background.
            var captionBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(0x80000000),
                VerticalAlignment = VerticalAlignment.Bottom,
                Padding = new Thickness(4, 2, 4, 2),
                Child = fileNameText
            };
            // The file name caption shows only while Thumbnail is unset, so items without a
            // thumbnail still show something.
            captionBorder.Bind(IsVisibleProperty, new Binding("!Thumbnail"));

            // A plain Panel places both children in the same area, so the bottom-aligned caption
            // is drawn on top of the image.
            var content = new Panel();
            content.Children.Add(image);
            content.Children.Add(captionBorder);

            var border = new Border
            {
                Margin = new Thickness(2),
                CornerRadius = new CornerRadius(4),
                ClipToBounds = true,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = content
            };
            // Size comes from the ItemsControl's view model, so changing ThumbnailSize resizes
            // every cell at once.
            border.Bind(WidthProperty, CreateItemsControlViewModelBinding("ThumbnailSize"));
            border.Bind(HeightProperty, CreateItemsControlViewModelBinding("ThumbnailSize"));
            border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundBaseLowBrush"));
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));
            // The converter is looked up each time a cell is built; if the resource is not an
            // IValueConverter, the cast gives null and IsSelected is bound without conversion.
            border.Bind(Border.BorderThicknessProperty, new Binding("IsSelected")
            {
                Converter = this.FindResource("BoolToThicknessConverter") as IValueConverter
            });
            // Bubble is included so presses on the inner image or caption still reach this border,
            // which is the sender the click handler expects.
            border.AddHandler(PointerPressedEvent, OnImagePointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            return border;
        });
    }
}
