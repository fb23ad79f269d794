/*
 * Styles the DataGrid for return items and builds its code column, which holds a selection
 * checkbox. Apply restyles the column headers and every text column that exists at call time. The
 * font size of both follows the grid's own FontSize. CodeColumn returns a template column, so
 * Apply never restyles it. It shows a checkbox that is bound two-way to the row's selection
 * property and collapses while the grid is read-only. The time helpers and the converter turn UTC
 * values into local business time through BusinessPeriod.Local.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;

namespace SELVOBEX.POS.Desktop;

internal static class ReturnTablePresentation
{
    internal static void Apply(DataGrid grid)
    {
        // The new header style is based on the header style found in the grid's resources, so the
        // theme's other setters carry over; FindResource throws if no such style exists.
        var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), (Style)grid.FindResource(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)));
        // Binding to the grid itself keeps header text in step when the grid's font size changes
        // later.
        headerStyle.Setters.Add(new Setter(Control.FontSizeProperty, new Binding("FontSize") { Source = grid }));
        headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
        headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 5, 6, 5)));
        var headerText = new FrameworkElementFactory(typeof(TextBlock));
        // A path-less binding shows the header value itself as the text.
        headerText.SetBinding(TextBlock.TextProperty, new Binding());
        headerText.SetBinding(TextBlock.FontSizeProperty, new Binding("FontSize") { Source = grid });
        headerText.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        headerText.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        headerText.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        // Replacing the content template is what lets long header captions wrap and centre instead
        // of being clipped.
        headerStyle.Setters.Add(new Setter(ContentControl.ContentTemplateProperty, new DataTemplate { VisualTree = headerText }));
        grid.ColumnHeaderStyle = headerStyle;
        // Only columns already in the grid are styled, so columns added after Apply keep their
        // default element style.
        foreach (var column in grid.Columns.OfType<DataGridTextColumn>())
        {
            var style = new Style(typeof(TextBlock));
            style.SetBindingSetter();
            column.ElementStyle = style;
        }
    }
    /// <summary>
    /// Adds setters that make a cell's TextBlock take the nearest ancestor DataGrid's font size and
    /// wrap, centred both ways.
    /// </summary>
    private static void SetBindingSetter(this Style style)
    {
        style.Setters.Add(new Setter(TextBlock.FontSizeProperty, new Binding("FontSize") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGrid), 1) }));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
        }


    /// <summary>
    /// Both arguments are binding paths on the row item: one to the displayed code, one to a
    /// boolean selection property.
    /// </summary>
    internal static DataGridTemplateColumn CodeColumn(string codePath, string selectedPath)
    {
        var panel = new FrameworkElementFactory(typeof(System.Windows.Controls.DockPanel));
        panel.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
        var check = new FrameworkElementFactory(typeof(System.Windows.Controls.CheckBox));
        check.SetValue(FrameworkElement.NameProperty, "ReturnItemCheck");
        check.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        check.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 7, 0));
        check.SetValue(FrameworkElement.ToolTipProperty, UiLanguage.T("اختيار الصنف للإرجاع", "Select item to return"));
        // The screen-reader name embeds the row's code, e.g. code A12 gives "Return item A12" in
        // English.
        check.SetBinding(AutomationProperties.NameProperty, new Binding(codePath) { StringFormat = UiLanguage.T("إرجاع الصنف {0}", "Return item {0}") });
        // PropertyChanged pushes each click to the row item at once, without waiting for a cell or
        // row edit to commit.
        check.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        var style = new Style(typeof(System.Windows.Controls.CheckBox));
        // When the owning grid is read-only the checkbox is collapsed, and the DockPanel gives the
        // code text the whole cell.
        var trigger = new DataTrigger
        {
            Binding = new Binding("IsReadOnly") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGrid), 1) },
            Value = true,
        };
        trigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
        style.Triggers.Add(trigger);
        check.SetValue(FrameworkElement.StyleProperty, style);
        panel.AppendChild(check);
        var value = new FrameworkElementFactory(typeof(TextBlock));
        value.SetBinding(TextBlock.TextProperty, new Binding(codePath));
        value.SetBinding(TextBlock.FontSizeProperty, new Binding("FontSize") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGrid), 1) });
        value.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        value.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        value.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        panel.AppendChild(value);
        // The column is read-only so the cell never enters edit mode. The checkbox in the cell
        // template still updates the row through its own binding.
        return new DataGridTemplateColumn
        {
            Header = UiLanguage.T("الكود", "Code"),
            SortMemberPath = codePath,
            IsReadOnly = true,
            CellTemplate = new DataTemplate { VisualTree = panel },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 115,
        };
    }
}

/// <summary>
/// Today is the date of the local business time, so shortly after local midnight it can differ from
/// the UTC date.
/// </summary>
internal static class RiyadhTime
{
    internal static DateTime Now => SELVOBEX.POS.Application.Reports.BusinessPeriod.Local(DateTime.UtcNow);
    internal static DateTime Today => Now.Date;

    /// <summary>
    /// The value is treated as UTC whatever its Kind; nothing here checks it.
    /// </summary>
    internal static DateTime InRiyadh(this DateTime utc) => SELVOBEX.POS.Application.Reports.BusinessPeriod.Local(utc);
}

internal sealed class RiyadhDateConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Values that are not DateTime, including null, pass through unchanged, so bindings on other
    /// types still display.
    /// </summary>
    public object? Convert(object? value, Type type, object? parameter, System.Globalization.CultureInfo culture) =>
        value is DateTime utc ? utc.InRiyadh() : value;

    /// <summary>
    /// Returning DoNothing leaves the source untouched, making bindings through this converter
    /// effectively one-way.
    /// </summary>
    public object ConvertBack(object? value, Type type, object? parameter, System.Globalization.CultureInfo culture) =>
        System.Windows.Data.Binding.DoNothing;
}
