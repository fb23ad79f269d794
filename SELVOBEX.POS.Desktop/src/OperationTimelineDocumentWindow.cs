/*
 * Read-only preview of one operation from the timeline as the timeline service interprets it: the
 * operation's kind, number, time, employee, terminal and amount, the document's label/value fields
 * and, when it has items, a grid of lines with quantity, price, discount and total. A missing
 * document (deleted, or outside the user's rights) shows a notice instead. Print hands the same
 * content to the table print preview.
 */
using SELVOBEX.POS.Application.Reports;

namespace SELVOBEX.POS.Desktop;

internal sealed class OperationTimelineDocumentWindow : Window
{
    internal OperationTimelineDocumentWindow(OperationTimelineDocument? document)
    {
        var operation = document?.Operation;
        var kind = operation is null ? "" : UiLanguage.Pick(OperationTimelineKinds.Names.GetValueOrDefault(operation.Kind, operation.Kind));
        Title = operation is null ? T("المستند", "Document") : kind + (string.IsNullOrWhiteSpace(operation.Number) ? "" : " — " + operation.Number);
        Width = 860; Height = 620; MinWidth = 520; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        var close = new Button { Content = T("إغلاق", "Close"), IsCancel = true, Margin = new Thickness(0, 0, 8, 0) };
        close.Click += (_, _) => Close();
        buttons.Children.Add(close);
        if (document is null || operation is null)
        {
            root.Children.Add(new TextBlock { Text = T("المستند غير متاح للعرض.", "The document is not available."), TextWrapping = TextWrapping.Wrap });
            return;
        }

        var fields = new List<(string Label, string Value)>
        {
            (T("النوع", "Kind"), kind),
            (T("الرقم", "Number"), operation.Number ?? "—"),
            (T("وقت التنفيذ", "Executed"), RiyadhTime.InRiyadh(operation.ExecutedUtc).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)),
        };
        if (operation.DocumentUtc is { } dated) fields.Add((T("تاريخ المستند", "Document date"), RiyadhTime.InRiyadh(dated).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)));
        if (operation.Amount is { } amount) fields.Add((T("المبلغ", "Amount"), amount.ToString("N2", CultureInfo.InvariantCulture)));
        foreach (var (label, value) in new[] { (T("الموظف", "Employee"), operation.Employee), (T("الجهاز", "Terminal"), operation.Terminal),
            (T("الفرع", "Branch"), operation.Branch), (T("الحالة", "Status"), operation.Status), (T("الوصف", "Description"), operation.Description) })
            if (!string.IsNullOrWhiteSpace(value)) fields.Add((label, UiLanguage.Pick(value)));
        fields.AddRange(document.Fields.Select(x => (UiLanguage.Pick(x.Label), UiLanguage.Pick(x.Value))));

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        header.Children.Add(new TextBlock { Text = Title, FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap });
        foreach (var (label, value) in fields)
            header.Children.Add(new TextBlock { Text = label + ": " + value, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) });
        var headerScroll = new ScrollViewer { Content = header, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(headerScroll, Dock.Top);
        root.Children.Add(headerScroll);
        if (document.Lines.Count > 0)
        {
            var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = document.Lines };
            grid.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize");
            foreach (var (caption, path, format) in new[]
            {
                (T("الصنف", "Item"), nameof(OperationTimelineLine.Name), null),
                (T("الكمية", "Quantity"), nameof(OperationTimelineLine.Quantity), "0.###"),
                (T("السعر", "Price"), nameof(OperationTimelineLine.Price), "N2"),
                (T("الخصم", "Discount"), nameof(OperationTimelineLine.Discount), "N2"),
                (T("الإجمالي", "Total"), nameof(OperationTimelineLine.Total), "N2"),
            })
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = caption, Binding = new Binding(path) { StringFormat = format },
                    Width = new DataGridLength(format is null ? 3 : 1, DataGridLengthUnitType.Star)
                });
            root.Children.Add(grid);
        }
        var print = new Button { Content = T("معاينة / طباعة", "Preview / print") };
        print.Click += (_, _) => DocumentOutput.ShowTable(this, Title,
            document.Lines.Count > 0
                ? document.Lines.Select(x => new[] { x.Name, M(x.Quantity, "0.###"), M(x.Price), M(x.Discount), M(x.Total) })
                : fields.Select(x => new[] { x.Label, x.Value }),
            document.Lines.Count > 0
                ? [T("الصنف", "Item"), T("الكمية", "Quantity"), T("السعر", "Price"), T("الخصم", "Discount"), T("الإجمالي", "Total")]
                : [T("البيان", "Field"), T("القيمة", "Value")],
            document.Lines.Count > 0 ? string.Join("\n", fields.Select(x => x.Label + ": " + x.Value)) : "");
        buttons.Children.Add(print);
    }

    private static string M(decimal? value, string format = "N2") => value?.ToString(format, CultureInfo.InvariantCulture) ?? "—";
    private static string T(string ar, string en) => UiLanguage.T(ar, en);
}
