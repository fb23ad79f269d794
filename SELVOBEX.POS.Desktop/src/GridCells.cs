/*
 * Builds DataGrid template columns from XAML strings: an enlarged, centered checkbox column and a
 * centered numeric text box column, both bound two-way and pushing each change to the source at
 * once. It also builds a row style that highlights rows whose bound flag is true. The header, path
 * and name values are placed into the markup unescaped, so they must be a valid binding path and a
 * valid XAML name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace SELVOBEX.POS.Desktop;

internal static class GridCells
{
    private const string Ns = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'";
    /// <summary>
    /// The column has a fixed width of 70, cannot be resized, and sorts by the same path it binds.
    /// </summary>
    internal static DataGridTemplateColumn Tick(string header, string path, string name) => new()
    { Header = header, Width = 70, CanUserResize = false, SortMemberPath = path,
      CellTemplate = (DataTemplate)XamlReader.Parse($"<DataTemplate {Ns}><CheckBox Name='{name}' IsChecked='{{Binding {path},Mode=TwoWay,UpdateSourceTrigger=PropertyChanged}}' HorizontalAlignment='Center' VerticalAlignment='Center' Margin='4' Focusable='True' Cursor='Hand'><CheckBox.LayoutTransform><ScaleTransform ScaleX='1.7' ScaleY='1.7'/></CheckBox.LayoutTransform></CheckBox></DataTemplate>") };
    /// <summary>
    /// StringFormat 0.### shows at most three decimals, so 2.5000 displays as 2.5.
    /// ValidatesOnExceptions marks unparsable input as invalid instead of throwing, and IsEnabled
    /// is bound only when enabledPath is given.
    /// </summary>
    internal static DataGridTemplateColumn Number(string header, string path, string name, double width = 110, string? enabledPath = null) => new()
    { Header = header, Width = width, SortMemberPath = path,
      CellTemplate = (DataTemplate)XamlReader.Parse($"<DataTemplate {Ns}><TextBox Name='{name}' Text='{{Binding {path},Mode=TwoWay,UpdateSourceTrigger=PropertyChanged,ValidatesOnExceptions=True,StringFormat=0.###}}' {(enabledPath==null?"":"IsEnabled='{Binding "+enabledPath+"}'")} Height='32' MinWidth='56' Margin='4,4' Padding='4,1' HorizontalContentAlignment='Center' VerticalContentAlignment='Center' FlowDirection='LeftToRight'/></DataTemplate>") };
    internal static Style Highlight(string path)
    {
        // The style is based on the application's implicit row style, so the theme's setters are
        // kept.
        var style = new Style(typeof(DataGridRow), System.Windows.Application.Current?.TryFindResource(typeof(DataGridRow)) as Style);
        // The trigger fires only when the bound value equals true.
        var trigger = new DataTrigger { Binding = new Binding(path), Value = true };
        trigger.Setters.Add(new Setter(Control.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220,242,228))));
        trigger.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        style.Triggers.Add(trigger); return style;
    }
}
