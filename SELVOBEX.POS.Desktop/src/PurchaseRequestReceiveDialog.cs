/*
 * Lets the user choose which remaining lines of a purchase request arrive in this invoice and how
 * much of each. One row per receivable line shows the ordered quantity and a box prefilled with
 * it. Result holds the (line index, quantity) pairs that were ticked with a
 * positive quantity, and is set only when Receive succeeds.
 */
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Desktop;

internal sealed class PurchaseRequestReceiveDialog : Window
{
    /// <summary>
    /// One entry per shown row: Index is the position in the caller's lines list, not the grid row,
    /// and Open keeps that line's ordered quantity next to the row's controls.
    /// </summary>
    private readonly List<(int Index, CheckBox Take, TextBox Quantity, decimal Open)> _rows = [];
    private readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

    /// <summary>
    /// Null until the user confirms; an empty list is never returned.
    /// </summary>
    internal IReadOnlyList<(int Index, decimal Quantity)>? Result { get; private set; }

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// receivable holds indexes into lines, and only those lines get rows, in the order given.
    /// </summary>
    internal PurchaseRequestReceiveDialog(string number, IReadOnlyList<DraftLine> lines, IReadOnlyList<int> receivable)
    {
        Title = T("استلام طلب الشراء ", "Receive purchase request ") + number;
        Width = 620; Height = 520; MinWidth = 460; MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        _error.Foreground = ThemeBrushes.Error;
        var panel = new DockPanel { Margin = new Thickness(16) }; Content = panel;
        var intro = new TextBlock
        {
            Text = T("حدد الأصناف التي وصلت وكمياتها؛ يبقى الباقي مفتوحًا في الطلب.", "Tick the items that arrived and their quantities; the rest stays open in the request."),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
        };
        DockPanel.SetDock(intro, Dock.Top); panel.Children.Add(intro);
        var footer = new StackPanel { Margin = new Thickness(0, 10, 0, 0) }; DockPanel.SetDock(footer, Dock.Bottom); panel.Children.Add(footer);
        footer.Children.Add(_error);
        var buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) }; footer.Children.Add(buttons);
        var receive = new Button { Name = "ReceiveRequestLinesButton", Content = T("استلام المحدد", "Receive selected"), IsDefault = true, Padding = new Thickness(14, 4, 14, 4) };
        var cancel = new Button { Content = T("إلغاء", "Cancel"), IsCancel = true, Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(8, 0, 0, 0) };
        buttons.Children.Add(receive); buttons.Children.Add(cancel);
        receive.Click += (_, _) => Receive();

        var grid = new Grid();
        // Column widths: auto for the tick box, a star column for the name so it takes the spare
        // width, then fixed widths for the ordered and receive-now columns.
        foreach (var width in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), new GridLength(90), new GridLength(110) })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        void Cell(UIElement element, int row, int column) { Grid.SetRow(element, row); Grid.SetColumn(element, column); grid.Children.Add(element); }
        // Row 0 is the header row; column 0 has no caption above the tick boxes.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Cell(new TextBlock { Text = T("الصنف", "Item"), FontWeight = FontWeights.SemiBold }, 0, 1);
        Cell(new TextBlock { Text = T("المطلوب", "Ordered"), FontWeight = FontWeights.SemiBold }, 0, 2);
        Cell(new TextBlock { Text = T("المستلم الآن", "Receive now"), FontWeight = FontWeights.SemiBold }, 0, 3);
        foreach (int index in receivable)
        {
            var line = lines[index];
            // Reading the row count before adding the definition gives the new row's index, so the
            // first line lands in row 1, below the header.
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Each row starts ticked with the ordered quantity; the caller already left out lines
            // with nothing remaining.
            var take = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 8, 4) };
            // The prefill uses the invariant culture, so Receive's first parse reads it back
            // unchanged: 2.5 stays "2.5" whatever the current culture is.
            var quantity = new TextBox { Text = line.Quantity.ToString("0.###", CultureInfo.InvariantCulture), Margin = new Thickness(0, 4, 0, 4), FlowDirection = FlowDirection.LeftToRight };
            NumericTouchInput.SetMode(quantity, "Decimal");
            // Unticking disables the quantity box, and Receive skips unticked rows, so their text
            // is never checked.
            take.Checked += (_, _) => quantity.IsEnabled = true;
            take.Unchecked += (_, _) => quantity.IsEnabled = false;
            Cell(take, row, 0);
            Cell(new TextBlock { Text = UiLanguage.Name(line.Name, line.NameEn), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }, row, 1);
            // The ordered column is for display only and is formatted in the current culture.
            Cell(new TextBlock { Text = line.Quantity.ToString("0.###"), VerticalAlignment = VerticalAlignment.Center }, row, 2);
            Cell(quantity, row, 3);
            _rows.Add((index, take, quantity, line.Quantity));
        }
        panel.Children.Add(new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    /// <summary>
    /// Accepts a positive quantity per ticked row, read in the invariant or the current culture.
    /// </summary>
    private void Receive()
    {
        // Rows are checked in grid order, and the first bad quantity stops the whole confirm: its
        // box gets focus with its text selected, the partial list is dropped and Result is left
        // unchanged.
        var chosen = new List<(int Index, decimal Quantity)>();
        foreach (var row in _rows.Where(x => x.Take.IsChecked == true))
        {
            // The invariant culture is tried first, then the current one; zero, negative or
            // unreadable text fails, so "0" and "abc" are rejected while "3" is accepted.
            if ((!decimal.TryParse(row.Quantity.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity)
                 && !decimal.TryParse(row.Quantity.Text, out quantity)) || quantity <= 0)
            {
                _error.Text = T("أدخل كمية أكبر من صفر لكل صنف محدد.", "Enter a quantity above zero for every ticked item.");
                row.Quantity.Focus(); row.Quantity.SelectAll();
                return;
            }
            chosen.Add((row.Index, quantity));
        }
        // Reached only when every ticked row was valid; if nothing was ticked, the dialog stays
        // open and asks for at least one item.
        if (chosen.Count == 0)
        {
            _error.Text = T("حدد صنفًا واحدًا على الأقل.", "Tick at least one item.");
            return;
        }
        // Result is set first because setting DialogResult closes the window, and the caller reads
        // Result after that.
        Result = chosen;
        DialogResult = true;
    }
}
