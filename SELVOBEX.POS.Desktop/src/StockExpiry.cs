/*
 * Supports expiry-date tracking for stock. StockExpiry holds the permission checks for viewing and
 * writing expiry data, both of which are refused whenever CentralClientRuntime.IsRemote is true,
 * along with quantity and day-count formatting. PurchaseExpiryWindow builds its whole layout in
 * code and, on Loaded, loads one Row for each received line of a purchase invoice. For each row
 * the user can pick an expiry date and the quantity that date covers. SaveAsync turns every dated
 * row into a StockExpiryInput, checks each quantity against the amount received and writes all of
 * them in one call, reporting the outcome through its return value and the status line.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

internal static class StockExpiry
{
    /// <summary>Company setting that turns expiry dates on.</summary>
    internal const string SettingKey = "Inventory.TrackExpiry";

    /// <summary>
    /// Viewing needs any one of the three permissions; Any uses user.HasPermission as its
    /// predicate.
    /// </summary>
    internal static bool CanView(ICurrentUser user)
        => !CentralClientRuntime.IsRemote
           && new[] { "products.view", "products.manage", "purchases.manage" }.Any(user.HasPermission);

    /// <summary>
    /// Writing needs purchases.manage or products.manage, so products.view on its own allows
    /// viewing only.
    /// </summary>
    internal static bool CanWrite(ICurrentUser user)
        => !CentralClientRuntime.IsRemote
           && (user.HasPermission("purchases.manage") || user.HasPermission("products.manage"));

    /// <summary>
    /// Uses the invariant culture, up to three decimals and no trailing zeros: 2.5m gives "2.5",
    /// 3.0m gives "3" and 1.23456m gives "1.235".
    /// </summary>
    internal static string Quantity(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// English uses the singular only for 1. Arabic picks a form for exactly 1, for exactly 2, for
    /// 3 to 10, and one form for every other count, including 0.
    /// </summary>
    internal static string Days(int days) => UiLanguage.English
        ? (days == 1 ? "1 day" : $"{days} days")
        : days switch { 1 => "يوم واحد", 2 => "يومان", >= 3 and <= 10 => $"{days} أيام", _ => $"{days} يومًا" };
}

/// <summary>Writes expiry dates onto the products just received.</summary>
internal sealed class PurchaseExpiryWindow : Window
{
    /// <summary>
    /// A grid item wrapping one purchase line. Name and Received are display text only, while
    /// Expiry and Dated are edited through the grid's bindings.
    /// </summary>
    internal sealed class Row(PurchaseExpiryLine line)
    {
        public PurchaseExpiryLine Line { get; } = line;
        public string Name => UiLanguage.Name(Line.Name, Line.NameEn);
        public string Received => StockExpiry.Quantity(Line.Quantity) + " " + Line.Unit;
        public DateTime? Expiry { get; set; } = line.ExpiryDate;
        /// <summary>
        /// Defaults to the full received quantity, written in the same invariant format that
        /// SaveAsync parses back. It is kept as text so that whatever the user types reaches
        /// validation.
        /// </summary>
        public string? Dated { get; set; } = StockExpiry.Quantity(line.Quantity);
    }

    private readonly Guid _invoiceId;
    private readonly System.Collections.ObjectModel.ObservableCollection<Row> _rows = [];
    private readonly DataGrid _grid;
    /// <summary>
    /// Status line below the buttons. Status sets both its text and its colour.
    /// </summary>
    private readonly TextBlock _status = new()
    {
        Name = "PurchaseExpiryStatus", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
    };

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal System.Collections.Generic.IReadOnlyList<Row> Rows => _rows;

    internal PurchaseExpiryWindow(Guid invoiceId, string invoiceNumber)
    {
        _invoiceId = invoiceId;
        Title = T("تواريخ الصلاحية — فاتورة ", "Expiry dates — invoice ") + invoiceNumber;
        Width = 760; Height = 520; MinWidth = 520; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The layout runs right to left unless the interface language is English.
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        var panel = new DockPanel { Margin = new Thickness(18) };
        Content = panel;
        var hint = new TextBlock
        {
            Text = T("اكتب تاريخ انتهاء كل صنف له صلاحية، واترك الباقي فارغًا.",
                     "Enter the expiry date of each item that has one; leave the others empty."),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 0, 10)
        };
        DockPanel.SetDock(hint, Dock.Top);
        panel.Children.Add(hint);
        var buttons = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var save = new Button { Name = "PurchaseExpirySave", Content = T("حفظ التواريخ", "Save dates"), MinWidth = 130, Margin = new Thickness(0, 0, 8, 0), Foreground = Brushes.White };
        save.SetResourceReference(BackgroundProperty, "PrimaryBrush");
        UiStyle.SetIcon(save, "save");
        var close = new Button { Content = T("إغلاق", "Close"), IsCancel = true, MinWidth = 100 };
        close.Click += (_, _) => Close();
        // Saving leaves the window open. Only Close closes it, and Esc triggers Close through
        // IsCancel.
        save.Click += async (_, _) => await SaveAsync();
        actions.Children.Add(save);
        actions.Children.Add(close);
        buttons.Children.Add(actions);
        buttons.Children.Add(_status);
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        // The grid is added last with no dock side, so it fills the space between the hint and the
        // buttons.
        _grid = new DataGrid
        {
            Name = "PurchaseExpiryGrid", AutoGenerateColumns = false, CanUserAddRows = false,
            CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, MinRowHeight = 36
        };
        _grid.Columns.Add(new DataGridTextColumn { Header = T("الصنف", "Item"), Binding = new System.Windows.Data.Binding(nameof(Row.Name)), IsReadOnly = true, Width = new DataGridLength(2.2, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = T("المستلم", "Received"), Binding = new System.Windows.Data.Binding(nameof(Row.Received)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        // The DatePicker sits in the cell template itself, so it is usable without entering edit
        // mode. The TwoWay binding with PropertyChanged writes each picked date straight into
        // Row.Expiry.
        var dateTemplate = new FrameworkElementFactory(typeof(DatePicker));
        dateTemplate.SetBinding(DatePicker.SelectedDateProperty, new System.Windows.Data.Binding(nameof(Row.Expiry)) { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
        dateTemplate.SetValue(NameProperty, "PurchaseExpiryDate");
        dateTemplate.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        _grid.Columns.Add(new DataGridTemplateColumn { Header = T("تاريخ الانتهاء", "Expiry date"), CellTemplate = new DataTemplate { VisualTree = dateTemplate }, Width = new DataGridLength(1.4, DataGridLengthUnitType.Star), MinWidth = 150 });
        _grid.Columns.Add(new DataGridTextColumn { Header = T("الكمية المؤرخة", "Dated quantity"), Binding = new System.Windows.Data.Binding(nameof(Row.Dated)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.ItemsSource = _rows;
        panel.Children.Add(_grid);
        // Lines load once the window is shown. If loading fails, the error shows in the status
        // line and the grid stays empty, so a later save reports that no date was entered.
        Loaded += async (_, _) =>
        {
            try
            {
                foreach (var line in await AppServices.Get<IStockExpiryService>().PurchaseLinesAsync(_invoiceId))
                    _rows.Add(new Row(line));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Status(UiLanguage.Pick(ex.Message), true);
            }
        };
    }

    internal async Task<bool> SaveAsync()
    {
        // Commits any cell still being edited, so a date or quantity the user typed is included
        // before the rows are read.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Returns false with no message when the current user has no UserId.
        if (AppServices.Get<ICurrentUser>().UserId is not { } userId) return false;
        var lines = new System.Collections.Generic.List<StockExpiryInput>();
        // Rows without a date are skipped entirely, and their Dated text is never checked.
        foreach (var row in _rows.Where(r => r.Expiry is not null))
        {
            // Dated is parsed with the invariant culture only and must be above zero and no more
            // than the amount received. With 12 received, 12 and 0.5 pass while 0 and 12.5 fail.
            // The first failing row stops the save before anything is sent.
            if (!decimal.TryParse(row.Dated, NumberStyles.Number, CultureInfo.InvariantCulture, out var dated) || dated <= 0 || dated > row.Line.Quantity)
            {
                Status(T($"الكمية المؤرخة لـ{row.Name} بين صفر و{StockExpiry.Quantity(row.Line.Quantity)}.", $"The dated quantity of {row.Name} must be within 0 and {StockExpiry.Quantity(row.Line.Quantity)}."), true);
                return false;
            }
            // The Where filter guarantees Expiry is set here. The invoice id goes on every line as
            // well as into the save call.
            lines.Add(new StockExpiryInput(row.Line.ProductId, row.Expiry!.Value, dated, _invoiceId));
        }

        if (lines.Count == 0) { Status(T("لم يُكتب أي تاريخ.", "No date was entered."), true); return false; }
        try
        {
            // All dated lines are saved in one call. The bool result tells the caller whether that
            // call succeeded.
            await AppServices.Get<IStockExpiryService>().SavePurchaseAsync(_invoiceId, lines, userId);
            Status(T($"حُفظت صلاحية {lines.Count} صنف.", $"Saved the expiry of {lines.Count} items."), false);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Every failure except running out of memory is shown in the status line rather than
            // thrown, so the window stays usable.
            Status(UiLanguage.Pick(ex.Message), true);
            return false;
        }
    }

    private void Status(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = error ? ThemeBrushes.Error : ThemeBrushes.Success;
    }
}
