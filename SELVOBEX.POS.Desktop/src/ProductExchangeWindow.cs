/*
 * Runs a modal dialog that exchanges part of one invoice line for another active variant of the
 * same model. When the window loads, it fetches the invoice's exchangeable lines. Picking a line
 * rebuilds the replacement list from that line's model cells. RunAsync checks the choices, then
 * makes a single ExchangeReturnAsync call. On success it stores Result and Quantity for the caller
 * and closes with DialogResult true. Any failure stays in the window as red status text, so the
 * cashier can correct the input and try again.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// تبديل المقاس أو اللون: بند من الفاتورة يُعاد بإشعار دائن، ثم يُباع بدله نوع آخر
/// من الموديل نفسه.
/// </summary>
internal sealed class ProductExchangeWindow : Window
{
    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// All three permissions are required because one exchange both returns the old item and sells
    /// the new one; remote client sessions are always refused.
    /// </summary>
    internal static bool Allowed(ICurrentUser user) =>
        !CentralClientRuntime.IsRemote
        && user.HasPermission("sales.exchangeVariant")
        && user.HasPermission("sales.return")
        && user.HasPermission("sales.create");

    /// <summary>
    /// Kept for the exchange call in RunAsync, after the constructor has already used it for
    /// loading.
    /// </summary>
    private readonly Guid _invoiceId;
    private readonly ComboBox _line;
    private readonly ComboBox _target;
    private readonly TextBox _quantity;
    private readonly TextBlock _status;

    /// <summary>
    /// Result and Quantity are set only on a successful RunAsync; otherwise they stay null and 0.
    /// </summary>
    internal ProductExchangeResult? Result { get; private set; }
    internal decimal Quantity { get; private set; }

    internal ProductExchangeWindow(Guid invoiceId, string invoiceNumber)
    {
        _invoiceId = invoiceId;
        Title = T("استبدال مقاس أو لون — فاتورة ", "Exchange a size or colour — invoice ") + invoiceNumber;
        Width = 640;
        Height = 330;
        MinWidth = 500;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;

        _line = new ComboBox { Name = "ExchangeLine", MinHeight = 32 };
        // Wired before the lines are loaded, so setting SelectedIndex to 0 in Loaded also fills
        // the replacement list.
        _line.SelectionChanged += (_, _) => FillTargets();
        _target = new ComboBox { Name = "ExchangeTarget", MinHeight = 32 };
        _quantity = new TextBox { Name = "ExchangeQuantity", MinHeight = 32, Width = 90, HorizontalAlignment = HorizontalAlignment.Left, FlowDirection = FlowDirection.LeftToRight, Text = "1" };
        _status = new TextBlock { Name = "ExchangeStatus", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;

        var form = new Grid();
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        form.ColumnDefinitions.Add(new ColumnDefinition());
        Row(T("الصنف المباع", "Sold item"), _line);
        Row(T("الكمية", "Quantity"), _quantity);
        Row(T("يُستبدل بـ", "Exchange for"), _target);
        DockPanel.SetDock(form, Dock.Top);
        root.Children.Add(form);

        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        var run = new Button { Name = "ExchangeRun", Content = T("إرجاع وإضافة الجديد للسلة", "Return and add the new one to the cart"), MinWidth = 220, Margin = new Thickness(0, 0, 8, 0), Foreground = Brushes.White };
        run.SetResourceReference(Control.BackgroundProperty, "PrimaryBrush");
        UiStyle.SetIcon(run, "transfer");
        var close = new Button { Content = T("إغلاق", "Close"), IsCancel = true, MinWidth = 100 };
        // DialogResult is set only on success; setting it closes the modal window, while a failure
        // keeps the window open with the status message.
        run.Click += async (_, _) =>
        {
            run.IsEnabled = false;
            try { if (await RunAsync()) DialogResult = true; }
            finally { run.IsEnabled = true; }
        };
        close.Click += (_, _) => Close();
        actions.Children.Add(run);
        actions.Children.Add(close);

        // Actions and status are docked at the bottom, and the hint text added last fills the
        // remaining middle space.
        var bottom = new StackPanel { Children = { actions, _status } };
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        root.Children.Add(new TextBlock
        {
            Text = T("يُرد مبلغ الصنف إلى صندوقك بإشعار دائن، ثم تُكمل بيع الجديد فيُحصّل الفرق.",
                     "The item is refunded into your drawer by a credit note; then you complete the sale of the new one and the difference is collected."),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray
        });

        // Lines load after the window appears; load errors are shown in the status text instead of
        // being thrown.
        Loaded += async (_, _) =>
        {
            try
            {
                var lines = await AppServices.Get<IProductModelService>().ExchangeLinesAsync(invoiceId);
                // ItemsSource is assigned even for an empty list, so the combo box shows nothing
                // to pick.
                _line.ItemsSource = lines.Select(x => new LineChoice(x)).ToList();
                if (lines.Count == 0)
                {
                    Status(T("لا توجد في الفاتورة أصناف موديلات قابلة للاستبدال.", "The invoice has no model items left to exchange."), true);
                    return;
                }
                _line.SelectedIndex = 0;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Status(UiLanguage.Pick(ex.Message), true);
            }
        };

        // Each call appends an auto-height row with the caption in column 0 and the input in
        // column 1, so the call order sets the row order.
        void Row(string label, FrameworkElement input)
        {
            var row = form.RowDefinitions.Count;
            form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var caption = new TextBlock { Text = label, Margin = new Thickness(0, 7, 10, 0) };
            input.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(caption, row);
            Grid.SetRow(input, row);
            Grid.SetColumn(input, 1);
            form.Children.Add(caption);
            form.Children.Add(input);
        }
    }

    /// <summary>البدائل هي خلايا الموديل النشطة عدا الصنف المباع، والمتوفر منها أولًا.</summary>
    private void FillTargets()
    {
        // With no sold line selected, the replacement list is cleared so RunAsync cannot use a
        // stale target.
        if (_line.SelectedItem is not LineChoice choice)
        {
            _target.ItemsSource = null;
            return;
        }
        // OrderByDescending on a bool puts in-stock cells first; because the sort is stable, each
        // group keeps the model's cell order.
        _target.ItemsSource = choice.Line.Model.Cells
            .Where(x => x.IsActive && x.ProductId != choice.Line.ProductId)
            .OrderByDescending(x => x.Stock > 0)
            .Select(x => new CellChoice(x))
            .ToList();
        _target.SelectedIndex = _target.Items.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Preselects the replacement with this product id; if it is not listed, FirstOrDefault returns
    /// null and the selection is cleared. This only has effect after FillTargets has run.
    /// </summary>
    internal void Choose(Guid newProductId)
    {
        _target.SelectedItem = _target.Items.OfType<CellChoice>().FirstOrDefault(x => x.Cell.ProductId == newProductId);
    }

    internal async Task<bool> RunAsync()
    {
        // Without a signed-in user id it returns false and shows no message.
        if (AppServices.Get<ICurrentUser>().UserId is not { } userId)
            return false;
        if (_line.SelectedItem is not LineChoice line || _target.SelectedItem is not CellChoice target)
        {
            Status(T("اختر الصنف المباع والبديل.", "Choose the sold item and its replacement."), true);
            return false;
        }
        // Parsing uses the invariant culture, so the decimal mark must be a dot. The accepted
        // range is above 0 and at most Exchangeable; for example, with 3 exchangeable, 4 is
        // rejected.
        if (!decimal.TryParse(_quantity.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity)
            || quantity <= 0 || quantity > line.Line.Exchangeable)
        {
            Status(T($"الكمية بين 1 و{line.Line.Exchangeable:0.##}.", $"The quantity is between 1 and {line.Line.Exchangeable:0.##}."), true);
            return false;
        }
        // A stock shortfall is only a warning: Yes continues, and any other answer stops without
        // changing anything.
        if (target.Cell.Stock < quantity
            && MessageBox.Show(this, T("المتوفر من البديل أقل من الكمية. المتابعة؟", "Less of the replacement is in stock than the quantity. Continue?"),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return false;

        try
        {
            // The service performs the return for this line and quantity against the chosen
            // product; the returned result and Quantity are left for the caller to act on.
            var result = await AppServices.Get<IProductModelService>()
                .ExchangeReturnAsync(_invoiceId, line.Line.LineId, quantity, target.Cell.ProductId, userId);
            Result = result;
            Quantity = quantity;
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The inner exception's message is preferred when present, since it usually carries
            // the more specific reason.
            Status(UiLanguage.Pick(ex.InnerException?.Message ?? ex.Message), true);
            return false;
        }
    }

    private void Status(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = error ? ThemeBrushes.Error : ThemeBrushes.Success;
    }

    private sealed record LineChoice(ExchangeLine Line)
    {
        /// <summary>
        /// Shows the name with the remaining exchangeable quantity, for example "Shirt  ×2.5".
        /// </summary>
        public override string ToString() => Line.Name + "  ×" + Line.Exchangeable.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private sealed record CellChoice(ProductModelCell Cell)
    {
        /// <summary>
        /// Empty colour or size parts are dropped, so a cell with only size M reads "M   (in stock
        /// 4)   " followed by the price.
        /// </summary>
        public override string ToString() =>
            string.Join(" — ", new[] { Cell.Color, Cell.Size }.Where(x => x.Length > 0))
            + "   (" + T("المتوفر ", "in stock ") + Cell.Stock.ToString("0.##", CultureInfo.InvariantCulture) + ")   " + ShelfPricing.Money(Cell.SalePrice);
    }
}
