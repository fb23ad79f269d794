/*
 * Builds the pieces of the receipt designer's settings panel in code. Field stacks a label over a
 * control, and Pair puts two such fields side by side in a shared size scope so their label rows
 * keep one height. Choice and ImageField report edits through the callback they are given, while
 * the menu helpers build entries and open context menus at a button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace SELVOBEX.POS.Desktop;

internal sealed partial class ReceiptDesignerWindow : Window
{
    /// <summary>
    /// The label row joins the FieldLabel size group, so inside a Pair both labels take the taller
    /// height; a label that wraps onto two lines still leaves both controls starting on the same
    /// line.
    /// </summary>
    static Grid Field(string label, FrameworkElement control)
    {
        var grid = new Grid { };
        grid.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto,
            SharedSizeGroup = "FieldLabel"
        });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 3) });
        Grid.SetRow(control, 1);
        grid.Children.Add(control);
        return grid;
    }
    static Grid Pair(FrameworkElement first, FrameworkElement second)
    {
        var grid = new Grid();
        // Makes this grid the scope for FieldLabel, so the height sharing stays within one pair
        // rather than spreading to every field in the window.
        Grid.SetIsSharedSizeScope(grid, true);
        grid.ColumnDefinitions.Add(new ColumnDefinition { });
        grid.ColumnDefinitions.Add(new ColumnDefinition { });
        first.Margin = new Thickness(0, 0, 6, 0);
        second.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(second, 1);
        grid.Children.Add(first);
        grid.Children.Add(second);
        return grid;
    }
    ComboBox Choice((string Value, string Label)[] items, string current, Action<string> changed)
    {
        var box = new ComboBox { SelectedValuePath = "Tag" };
        foreach (var item in items)
            box.Items.Add(new ComboBoxItem { Content = item.Label, Tag = item.Value });
        // Falls back to the first item when no tag matches current, so items must not be empty.
        // Selecting here, before the handler is attached, keeps the initial selection from calling
        // changed.
        box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(x => x.Tag as string == current) ?? box.Items[0];
        box.SelectionChanged += (_, _) => { if (!_loading && box.SelectedItem is ComboBoxItem selected && selected.Tag is string value) changed(value); };
        return box;
    }
    FrameworkElement ImageField(string label, string path, Action<string> changed)
    {
        var panel = new StackPanel { Children = { new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 3) } } };
        var row = new WrapPanel();
        var thumbnail = new Border
        {
            Width = 64,
            Height = 40,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 6, 0),
            Child = new Image { Source = MediaStore.Load(path, 320), Stretch = Stretch.Uniform }
        };
        thumbnail.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var choose = new Button { Content = T("اختيار", "Choose"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0) };
        choose.Click += (_, _) => { var value = PickImage(); if (value is not null) changed(value); };
        // Remove is only enabled when a path is set, and it clears the image by reporting an empty
        // path.
        var remove = new Button { Content = T("إزالة", "Remove"), Padding = new Thickness(8, 2, 8, 2), IsEnabled = path.Length > 0 };
        remove.Click += (_, _) => changed("");
        row.Children.Add(thumbnail);
        row.Children.Add(choose);
        row.Children.Add(remove);
        panel.Children.Add(row);
        return panel;
    }
    /// <summary>
    /// Built once on first use; font names that differ only by case collapse into one entry.
    /// </summary>
    private static readonly Lazy<string[]> InstalledFonts = new(() =>
        Fonts.SystemFontFamilies
            .Select(x => x.Source)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
            .ToArray());
    /// <summary>
    /// PlacementTarget anchors the menu to the button, and copying the button's flow direction
    /// keeps the menu's right-to-left or left-to-right layout in line with it.
    /// </summary>
    internal static void OpenMenu(Button button, ContextMenu menu) { menu.PlacementTarget = button; menu.FlowDirection = button.FlowDirection; menu.IsOpen = true; }
    internal static MenuItem MenuEntry(string ar, string en, RoutedEventHandler click) { var item = new MenuItem { Header = T(ar, en) }; item.Click += click; return item; }
    void SetLanguage(string value) => Update(d => d with { Language = value }, true, false);
    internal static MenuItem CheckedMenuEntry(string text, bool current, Func<Task> act) { var item = new MenuItem { Header = text + (current ? "  ✓" : ""), IsChecked = current }; item.Click += async (_, _) => await act(); return item; }
}
