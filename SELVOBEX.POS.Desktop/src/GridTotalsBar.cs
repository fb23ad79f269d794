/*
 * A totals strip docked under a DataGrid: one cell per visible column, in display order and as
 * wide as the column, holding the total the caller computes for that column (or nothing). The
 * first cell without a total carries the label. Column widths follow the grid as it is resized.
 */

namespace SELVOBEX.POS.Desktop;

internal sealed class GridTotalsBar : Border
{
    private readonly DataGrid _grid;
    private readonly StackPanel _cells = new() { Orientation = Orientation.Horizontal };

    internal GridTotalsBar(DataGrid grid)
    {
        _grid = grid;
        BorderThickness = new Thickness(0, 1, 0, 0);
        Padding = new Thickness(0, 4, 0, 4);
        SetResourceReference(BorderBrushProperty, "LineBrush");
        Child = _cells;
        Visibility = Visibility.Collapsed;
    }

    /// <summary>Shows the label and, under each visible column, the value returned for it.</summary>
    internal void Show(string label, Func<DataGridColumn, string?> total)
    {
        _cells.Children.Clear();
        var labelPlaced = false;
        // The row header column takes its own width before the first data column.
        if (_grid.HeadersVisibility.HasFlag(DataGridHeadersVisibility.Row) && _grid.RowHeaderActualWidth > 0)
            _cells.Children.Add(new Border { Width = _grid.RowHeaderActualWidth });
        foreach (var column in _grid.Columns.Where(x => x.Visibility == Visibility.Visible).OrderBy(x => x.DisplayIndex))
        {
            var value = total(column);
            var text = new TextBlock
            {
                Text = value ?? (labelPlaced ? "" : label),
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(4, 0, 4, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (value is null && !labelPlaced) labelPlaced = true;
            text.SetBinding(WidthProperty, new Binding(nameof(DataGridColumn.ActualWidth)) { Source = column });
            _cells.Children.Add(text);
        }
        // With every column holding a total the label goes first, outside the columns.
        if (!labelPlaced) _cells.Children.Insert(0, new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(4, 0, 8, 0) });
        Visibility = Visibility.Visible;
    }

    internal void Clear()
    {
        _cells.Children.Clear();
        Visibility = Visibility.Collapsed;
    }
}
