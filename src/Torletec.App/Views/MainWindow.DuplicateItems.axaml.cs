/*
 * Builds the visual for each copy in the duplicate set in code rather than markup, and supplies
 * the wrap panel that lays those copies out. Thumbnail, file name and selection bind to the item's
 * own data context. Tile size and the delete command come from the window's DataContext through
 * WindowBinding. A press on a tile goes to OnImagePointerPressed.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Torletec.App.ViewModels;

namespace Torletec.App.Views;

public partial class MainWindow : Window
{
    // Template for one copy in the duplicate set: thumbnail with a file name bar and a delete button
    internal IDataTemplate DuplicateItemTemplate => new FuncDataTemplate<object>((_, _) => BuildDuplicateItem());

    /// <summary>
    /// Each use gets a fresh WrapPanel, so tiles flow left to right and wrap to a new row when the
    /// width runs out.
    /// </summary>
    internal static ITemplate<Panel?> DuplicateItemsPanel { get; } = new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>
    /// Inside an item template the DataContext is the item, so window-level values are read by
    /// finding the nearest Window ancestor; "ThumbnailSize" becomes "DataContext.ThumbnailSize".
    /// </summary>
    private static Binding WindowBinding(string path) => new($"DataContext.{path}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
    };

    private Control BuildDuplicateItem()
    {
        var thumbnail = new Image { Stretch = Stretch.UniformToFill };
        thumbnail.Bind(Image.SourceProperty, new Binding("ThumbnailBitmap"));

        var fileName = new TextBlock
        {
            FontSize = 9,
            Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(fileName, 0);
        fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));

        var deleteButton = new Button
        {
            Content = "🗑",
            FontSize = 10,
            Padding = new Thickness(2),
            Background = Brushes.Transparent,
            Foreground = Brushes.White
        };
        Grid.SetColumn(deleteButton, 1);
        deleteButton.Bind(Button.CommandProperty, WindowBinding("DeleteDuplicateCommand"));
        // An empty binding passes the item itself, telling the command which copy to delete.
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());
        deleteButton.Bind(ToolTip.TipProperty, deleteButton.GetResourceObservable("Tooltip.DeleteThisCopy"));

        var infoGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        infoGrid.Children.Add(fileName);
        infoGrid.Children.Add(deleteButton);

        // ARGB half-transparent black keeps the white text readable over any thumbnail.
        var infoBar = new Border
        {
            Background = new ImmutableSolidColorBrush(0x80000000),
            VerticalAlignment = VerticalAlignment.Bottom,
            Padding = new Thickness(4, 2),
            Child = infoGrid
        };

        // With no rows or columns both children share one cell, and infoBar, added last, draws
        // over the bottom of the thumbnail.
        var content = new Grid();
        content.Children.Add(thumbnail);
        content.Children.Add(infoBar);

        var border = new Border
        {
            Margin = new Thickness(4),
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = content
        };
        // Width and height share one value, keeping tiles square, while ClipToBounds crops the
        // UniformToFill image to the rounded corners.
        border.Bind(WidthProperty, WindowBinding("ThumbnailSize"));
        border.Bind(HeightProperty, WindowBinding("ThumbnailSize"));
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SystemControlBackgroundBaseLowBrush"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("SystemControlForegroundBaseMediumBrush"));
        border.Bind(Border.BorderThicknessProperty, new Binding("IsSelected")
        {
            Converter = this.FindResource("BoolToThicknessConverter") as IValueConverter
        });
        // Bubble lets presses that start on child elements, such as the thumbnail, reach the
        // handler too.
        border.AddHandler(PointerPressedEvent, OnImagePointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        return border;
    }
}
