/*
 * Builds the Avalonia templates that MainWindow uses to show its lists, its category tree and its
 * wrapping item layouts, all in code rather than markup. Each template's bindings look up
 * properties by name on whatever item is the data context. The category template also wires each
 * created row to the window's pointer, key and focus handlers. A nested settings class holds
 * window sizes, splitter positions and preferences.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;

namespace Torletec.App.Views;

public partial class MainWindow : Window
{
    // Persisted window geometry, column/row splits and user preferences.
    private sealed class UiState
    {
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }
        public string? WindowState { get; set; }
        public double LeftColumnWidth { get; set; }
        public double RightColumnWidth { get; set; }
        public double CategoryRowHeight { get; set; }
        public double LeftLowerRowHeight { get; set; }
        public int ThumbnailSize { get; set; }
        public string? PureRefExecutablePath { get; set; }
        /// <summary>
        /// Instances that don't set these get one minute and "en"; the other members start at zero
        /// or null.
        /// </summary>
        public int BackgroundScanIntervalMinutes { get; set; } = 1;
        public string Language { get; set; } = "en";
    }

    // List entry: icon, name and a dimmed "(count)" that is only shown when a count is present.
    private static IDataTemplate CreateEntryItemTemplate()
    {
        // Typed to object so any item can use it; Icon, Name and Count are looked up on the bound
        // item.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8d,
            };

            // The fixed 16-unit width keeps names aligned even when icons differ in width.
            var icon = new TextBlock { Width = 16d };
            icon.Bind(TextBlock.TextProperty, new Binding("Icon"));
            panel.Children.Add(icon);

            var name = new TextBlock();
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.Children.Add(name);

            var count = new TextBlock { Opacity = 0.6 };
            // StringFormat wraps the value, so a Count of 12 shows as "(12)".
            count.Bind(TextBlock.TextProperty, new Binding("Count") { StringFormat = "({0})" });
            // IsNotNull hides only a null Count; a Count of 0 still shows "(0)".
            count.Bind(IsVisibleProperty, new Binding("Count") { Converter = ObjectConverters.IsNotNull });
            panel.Children.Add(count);

            return panel;
        });
    }

    // Category entry: folder icon, name (read-only, or an edit box while renaming) and a dimmed "(count)";
    // its subcategories are the node's children in the tree.
    private IDataTemplate CreateCategoryItemTemplate()
    {
        // The second argument gives the tree each node's children, so subcategories nest
        // recursively.
        return new FuncTreeDataTemplate<ViewModels.CategoryViewModel>((_, _) =>
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6d,
            };
            // The template runs once per displayed category, so each row's panel gets its own
            // subscription.
            panel.PointerPressed += OnCategoryPointerPressed;

            panel.Children.Add(new TextBlock
            {
                Text = "📁",
                Width = 16d,
            });

            var name = new TextBlock();
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            // The negated binding makes exactly one of the label or the editor visible at a time.
            name.Bind(IsVisibleProperty, new Binding("!IsEditing"));
            panel.Children.Add(name);

            var editor = new TextBox { MinWidth = 80d };
            // TextBox.Text binds two-way by default, so typing writes straight back to Name.
            editor.Bind(TextBox.TextProperty, new Binding("Name"));
            editor.Bind(IsVisibleProperty, new Binding("IsEditing"));
            editor.KeyDown += OnCategoryKeyDown;
            editor.LostFocus += OnCategoryLostFocus;
            panel.Children.Add(editor);

            var count = new TextBlock { Opacity = 0.6 };
            count.Bind(TextBlock.TextProperty, new Binding("Count") { StringFormat = "({0})" });
            count.Bind(IsVisibleProperty, new Binding("Count") { Converter = ObjectConverters.IsNotNull });
            panel.Children.Add(count);

            return panel;
        }, category => category.Children);
    }

    /// <summary>
    /// Produces a fresh WrapPanel each time it is applied, so each items control gets its own panel
    /// and items flow into rows.
    /// </summary>
    private static ITemplate<Panel?> CreateWrapItemsPanel()
    {
        return new FuncTemplate<Panel?>(() => new WrapPanel());
    }
}
