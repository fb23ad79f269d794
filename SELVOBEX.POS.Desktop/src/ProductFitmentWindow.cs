/*
 * Shows the vehicles a product fits in an editable grid, loads the saved entries when the window
 * opens and writes them back when Save is pressed. Each grid row is a Row of plain strings bound
 * to the text columns, so year cells hold raw text until SaveAsync parses them with ParseYear.
 * SaveAsync drops rows with no make and no model, rejects years that are not integers and sends
 * the rest with the signed-in user's id. Results and errors go to the status line through Status.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

// Which cars a part fits — make, model, year range, engine.
internal sealed class ProductFitmentWindow : Window
{
    private readonly Guid _productId;
    /// <summary>
    /// Backs the grid directly, so rows added in code or by the user's new-row line land here and
    /// are what SaveAsync reads.
    /// </summary>
    private readonly ObservableCollection<Row> _rows = [];
    private readonly DataGrid _grid = new()
    {
        Name = "FitmentGrid",
        AutoGenerateColumns = false,
        CanUserAddRows = true,
        CanUserDeleteRows = true,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        MinRowHeight = 32
    };

    private readonly TextBlock _status = new()
    {
        Name = "FitmentStatus",
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0)
    };

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal ObservableCollection<Row> Rows => _rows;

    internal ProductFitmentWindow(Guid productId, string productName)
    {
        _productId = productId;

        Title = T("السيارات المتوافقة — ", "Fitting vehicles — ") + productName;
        Width = 760;
        Height = 500;
        MinWidth = 560;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Arabic lays the whole window out right to left, including the grid's column order.
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;

        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;

        var bar = new TextBlock
        {
            Text = T("سطر لكل سيارة؛ اترك السنة فارغة لكل السنوات من تلك الجهة.",
                     "One row per vehicle; leave a year empty for every year on that side."),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0) };
        var addBtn = new Button
        {
            Name = "FitmentAddRow",
            Content = T("إضافة سيارة", "Add vehicle"),
            MinWidth = 110,
            Margin = new Thickness(0, 0, 8, 0)
        };
        UiStyle.SetIcon(addBtn, "add");
        addBtn.Click += (_, _) =>
        {
            var row = new Row();
            _rows.Add(row);
            _grid.SelectedItem = row;
            // Columns[0] is Make, which the constructor always adds, so a new row opens with its
            // first cell ready for typing.
            _grid.CurrentCell = new DataGridCellInfo(row, _grid.Columns[0]);
            _grid.Focus();
            _grid.BeginEdit();
        };
        var saveBtn = new Button
        {
            Name = "FitmentSave",
            Content = T("حفظ", "Save"),
            MinWidth = 100,
            Margin = new Thickness(0, 0, 8, 0),
            Foreground = Brushes.White
        };
        saveBtn.SetResourceReference(BackgroundProperty, "PrimaryBrush");
        UiStyle.SetIcon(saveBtn, "save");
        var closeBtn = new Button { Content = T("إغلاق", "Close"), IsCancel = true, MinWidth = 100 };
        // The bool from SaveAsync is not used here, because the outcome is already shown on the
        // status line.
        saveBtn.Click += async (_, _) => await SaveAsync();
        closeBtn.Click += (_, _) => Close();
        actions.Children.Add(addBtn);
        actions.Children.Add(saveBtn);
        actions.Children.Add(closeBtn);

        var footer = new StackPanel { Children = { actions, _status } };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // Star widths share the space in proportion: Make takes 1.2 of the 5.5 total, about 22%,
        // and the two year columns take 0.7 each.
        foreach (var (header, property, fill) in new[]
        {
            (T("الشركة", "Make"), nameof(Row.Make), 1.2),
            (T("الطراز", "Model"), nameof(Row.Model), 1.3),
            (T("من سنة", "From"), nameof(Row.From), 0.7),
            (T("إلى سنة", "To"), nameof(Row.To), 0.7),
            (T("ملاحظة (المحرك، الجهة)", "Note (engine, side)"), nameof(Row.Note), 1.6)
        })
        {
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(property) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = new DataGridLength(fill, DataGridLengthUnitType.Star),
                MinWidth = 60
            });
        }
        _grid.ItemsSource = _rows;
        // Added last so the DockPanel gives the grid all the space the top hint and the bottom
        // footer leave.
        root.Children.Add(_grid);

        Loaded += async (_, _) =>
        {
            try
            {
                // Stored years become invariant digit strings, and a missing year becomes an empty
                // cell, which SaveAsync turns back into null.
                foreach (var fitment in await AppServices.Get<IFitmentService>().ListAsync(_productId))
                {
                    _rows.Add(new Row
                    {
                        Make = fitment.Make,
                        Model = fitment.Model,
                        From = fitment.YearFrom?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
                        To = fitment.YearTo?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
                        Note = fitment.Note ?? ""
                    });
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A failed load leaves the grid with whatever rows were read before the error and
                // shows the message in red.
                Status(UiLanguage.Pick(ex.Message), error: true);
            }
        };
    }

    internal async Task<bool> SaveAsync()
    {
        // Ends any row still being edited so its values are in _rows before they are filtered and
        // checked.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        // With no signed-in user it returns false and shows no message.
        if (AppServices.Get<ICurrentUser>().UserId is not { } userId) return false;

        // A row is kept if it has a make or a model, so blank rows from Add vehicle are silently
        // dropped.
        var rows = _rows.Where(x => !string.IsNullOrWhiteSpace(x.Make) || !string.IsNullOrWhiteSpace(x.Model)).ToList();
        // Blank years pass as open-ended, but text like "199x" fails ParseYear and blocks the
        // whole save.
        if (rows.Any(x =>
                (!string.IsNullOrWhiteSpace(x.From) && ParseYear(x.From) is null) ||
                (!string.IsNullOrWhiteSpace(x.To) && ParseYear(x.To) is null)))
        {
            Status(T("السنة رقم من أربع خانات.", "A year is a four-digit number."), error: true);
            return false;
        }

        try
        {
            await AppServices.Get<IFitmentService>().SaveAsync(_productId,
                rows.Select(x => new FitmentInput(x.Make, x.Model, ParseYear(x.From), ParseYear(x.To), x.Note)).ToList(),
                userId);
            // For example 3 rows give "3 vehicles" in English, and in Arabic counts 3 to 10 take
            // the plural form while 11 and up take the singular one.
            Status(T("حُفظت: ", "Saved: ") + Vehicles(rows.Count) + ".", error: false);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Status(UiLanguage.Pick(ex.Message), error: true);
            return false;
        }
    }

    // The count carries its unit.
    internal static string Vehicles(int count) => UiLanguage.English
        ? (count == 1 ? "1 vehicle" : $"{count} vehicles")
        : count switch { 0 => "لا سيارات", 1 => "سيارة واحدة", 2 => "سيارتان", >= 3 and <= 10 => $"{count} سيارات", _ => $"{count} سيارة" };

    private void Status(string text, bool error)
    {
        _status.Text = text;
        // The colour tells success from failure, since the same text line serves both.
        _status.Foreground = error ? ThemeBrushes.Error : ThemeBrushes.Success;
    }

    /// <summary>
    /// Leading and trailing spaces are trimmed, so " 2004 " gives 2004, while anything int.TryParse
    /// rejects gives null.
    /// </summary>
    internal static int? ParseYear(string text) =>
        int.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var year) ? year : null;

    /// <summary>
    /// Years are kept as text so an entry that is not a number can stay in its cell until SaveAsync
    /// reports it.
    /// </summary>
    internal sealed class Row
    {
        public string Make { get; set; } = "";
        public string Model { get; set; } = "";
        public string From { get; set; } = "";
        public string To { get; set; } = "";
        public string Note { get; set; } = "";
    }
}
