/*
 * Helpers for the till window. One builds a printable receipt for a saved quotation or purchase
 * request and sends it to the cashier printer route. One opens a modal dialog that dates the
 * current sale to an earlier day. One adds a tables button only for restaurant or café companies.
 * One rebuilds a saved quote as cart rows. The cart helper and the earlier-sale dialog share
 * window state such as _cart, _quoteId, _requestId and _earlierSale, and all of them read services
 * through AppServices.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow : Window
{
    /// <summary>
    /// Quotes need sales.print plus either quote permission, while purchase requests skip this
    /// check. Draft lines become receipt lines that carry unit snapshot, unit code and serial
    /// numbers. The receipt has no payments and is labelled "Quote" or "PurchaseRequest". The
    /// printer name is null when no cashier route exists.
    /// </summary>
    private static async Task<(FlowDocument Document, string? Printer)> CreateDraftReceiptAsync(bool quote, DraftSummary draft)
    {
        var user = AppServices.Get<ICurrentUser>();
        if (quote && (!user.HasPermission("sales.print") || (!user.HasPermission("sales.quotes.create") && !user.HasPermission("sales.quotes.view"))))
            throw new UnauthorizedAccessException(UiLanguage.T("ليست لديك صلاحية طباعة عرض السعر.", "No permission to print quotations."));
        var settings = AppServices.Get<IApplicationSettingsService>();
        var options = await ReceiptPrintOptions.LoadAsync(settings, true);
        var lines = draft.Lines.Select(x => new ReceiptLine(x.Name, x.Quantity, x.UnitPrice, x.Discount, x.Tax, x.Total, x.NameEn, null, null, x.TaxRate, x.LineNote, null, null, null, null)
        {
            UnitSnapshot = x.UnitSnapshot,
            UnitCode = x.UnitSnapshot?.StandardCode,
            SerialNumbers = x.SerialNumbers
        }).ToList();
        // The payment list is empty because a draft has not been paid. A missing display name
        // prints as an empty string.
        var receipt = new SaleReceipt(draft.Number, draft.CreatedAtUtc, draft.PartnerName, AppServices.Get<ICurrentUser>().DisplayName ?? "", lines, draft.Subtotal, draft.DiscountTotal, draft.TaxTotal, draft.GrandTotal, Array.Empty<SalePaymentInput>(), draft.Notes, null, null, quote ? "Quote" : "PurchaseRequest", null, null, null);
        // Only the first route with role "cashier" is used. Its paper and template replace the
        // loaded options only where they are set. Language falls back to "ar", and a layout is
        // decoded only when a route was found.
        var route = (await PrinterRoutes.LoadAsync(settings)).FirstOrDefault(x => x.Role == "cashier");
        var document = ReceiptPrinter.Create(receipt, options with { PaperSize = route?.Paper ?? options.PaperSize, Template = route?.Template ?? options.Template }, route?.Language ?? "ar", false, route is null ? null : ReceiptLayoutSettings.Decode(route.Layout, AndroidReceipt.Normalize(route.Template)), false, null, null);
        return (document, route?.Printer);
    }

    /// <summary>
    /// Access is refreshed before _canRecordEarlier is read, so the decision uses current
    /// permission and integration state. CanUseEarlierCart can still stop the dialog silently.
    /// </summary>
    private async Task OpenEarlierSaleDialogAsync()
    {
        await RefreshEarlierSaleAccessAsync();
        if (!_canRecordEarlier)
        {
            MessageBox.Show(this, UiLanguage.T("هذه الخدمة تتطلب صلاحية على الجهاز الرئيسي ومنشأة دون ربط المرحلة الثانية.", "This option requires permission on the main register and no Phase 2 integration."));
            return;
        }
        if (!CanUseEarlierCart()) return;
        // Yesterday is the business-period local date minus one day. If the business date is the
        // 10th, yesterday is the 9th, and DisplayDateEnd blocks picking the 10th or later.
        var yesterday = BusinessPeriod.Local(DateTime.UtcNow).Date.AddDays(-1);
        var title = UiLanguage.T("تسجيل بيع سابق", "Record earlier sale");
        var dialog = new Window { Owner = this, Title = title, FlowDirection = FlowDirection, Width = 510, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Reopening the dialog shows the date and reason already applied. Otherwise it starts at
        // yesterday with an empty reason.
        var day = new DatePicker { Name = "EarlierSaleDate", SelectedDate = _earlierSale is null ? yesterday : _earlierSale.Date.ToDateTime(TimeOnly.MinValue), DisplayDateEnd = yesterday };
        var reason = new TextBox { Name = "EarlierSaleReason", Text = _earlierSale?.Reason ?? "", MaxLength = 500, TextWrapping = TextWrapping.Wrap, MinHeight = 45 };
        var validation = new TextBlock { Foreground = ThemeBrushes.Error, TextWrapping = TextWrapping.Wrap };
        var apply = new Button { Name = "ApplyEarlierSaleButton", Content = UiLanguage.T("تطبيق على الفاتورة", "Apply to invoice"), IsDefault = true };
        var close = new Button { Content = UiLanguage.T("إغلاق", "Close"), IsCancel = true };
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                new TextBlock { Text = UiLanguage.T("في الفاتورة الضريبية يظهر التاريخ المختار كتاريخ التوريد ويُسجّل تاريخ الإصدار وقت الحفظ. حركات المخزون والحسابات والمناوبة تُسجّل عند الحفظ.", "A tax invoice shows the selected supply date and records its issue date when saved. Stock, accounts and shift activity post when saved."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) },
                new TextBlock { Text = UiLanguage.T("تاريخ البيع", "Sale date") },
                day,
                new TextBlock { Text = UiLanguage.T("سبب التسجيل المتأخر", "Reason for recording later"), Margin = new Thickness(0, 8, 0, 3) },
                reason,
                validation,
                new WrapPanel { Margin = new Thickness(0, 8, 0, 0), Children = { apply, close } }
            }
        };
        // Validation and applying happen in ApplyEarlierSale, which gets the same yesterday bound
        // that the picker uses.
        apply.Click += (_, _) => ApplyEarlierSale(dialog, day, reason, validation, yesterday);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Returns without effect if the button already exists, on a remote client, or without
    /// sales.create. Only the activity types Restaurant or Cafe get the button. Any failure other
    /// than OutOfMemoryException is swallowed, so the button is simply absent.
    /// </summary>
    private async Task AddTablesButtonAsync()
    {
        try
        {
            if (_tablesButton is not null || CentralClientRuntime.IsRemote || !_currentUser.HasPermission("sales.create")) return;
            var activity = await _settings.GetAsync("Company.ActivityType", default);
            if (activity is not ("Restaurant" or "Cafe")) return;
            _tablesButton = new Button
            {
                Name = "TablesButton",
                Content = UiLanguage.T("الطاولات", "Tables"),
                MinWidth = 44,
                MinHeight = 44,
                Height = 44,
                MaxWidth = 170,
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(3, 0, 3, 0),
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            UiStyle.SetIcon(_tablesButton, "home");
            _tablesButton.Click += TablesButton_Click;
            PlaceTablesButton();
            Loaded += TablesButtonHost_Loaded;
            ContentRendered += TablesButtonHost_ContentRendered;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }

    private async Task LoadQuoteIntoCartAsync(DraftSummary quote)
    {
        // Without both quote viewing and sale creation, nothing happens and no message is shown.
        if (!_currentUser.HasPermission("sales.quotes.view") || !_currentUser.HasPermission("sales.create")) return;
        try
        {
            // The cart is cleared first so quote lines never mix with an open invoice. The catch
            // clears it again, so a failure partway leaves no partial quote.
            NewInvoice();
            foreach (var line in quote.Lines)
            {
                // Looks up exactly the quoted product id in the sale warehouse, one result on page
                // one. A product that is no longer found aborts the whole load.
                var product = (await _products.SearchAsync(null, 1, 1, default, null, line.ProductId, "WAREHOUSE", null, _saleWarehouse.WarehouseId, null, false, false)).SingleOrDefault()
                    ?? throw new InvalidOperationException(UiLanguage.T("الصنف " + line.Name + " لم يعد متاحًا", "Item " + line.Name + " is no longer available"));
                var modifiers = await AppServices.Get<IModifierService>().GetAsync(product.Id, true, default);
                // Modifiers are reselected by their saved ids. A null id list selects none.
                var selected = modifiers.Where(x => line.ModifierIds?.Contains(x.Id) == true).ToList();
                var row = new CartRow(product, _defaultTax, _taxEnabled, selected, modifiers.Count > 0, line.UnitSnapshot is null ? product.BaseUnitId : line.UnitSnapshot.UnitId)
                {
                    Quantity = line.Quantity,
                    Discount = line.Discount,
                    LineNote = line.LineNote,
                    UnitLocked = true
                };
                // A quantity saved as 2 boxes of 12 must not become 2 boxes of 10. When the
                // snapshot factor differs from the row's current factor, the load is refused.
                if (line.UnitSnapshot is { } unit && unit.BaseFactor != row.ExpectedUnitFactor)
                    throw new InvalidOperationException(UiLanguage.T("تغير معامل وحدة عرض السعر؛ أنشئ عرضًا جديدًا بدل تحويل الكمية بمعامل مختلف.", "Quote unit factor changed; create a new quote instead of reinterpreting its quantity."));
                // The saved unit price is combined with the current price of the selected options.
                row.UnitPrice = line.UnitPrice + row.OptionPrice;
                row.SetSerialNumbers(line.SerialNumbers);
                _cart.Add(row);
            }
            if (quote.PartnerId is { } partnerId)
            {
                CustomerSearchBox.Text = quote.PartnerName ?? "";
                await RefreshCustomersAsync(quote.PartnerName, default);
                CustomerBox.SelectedValue = partnerId;
            }
            // Without notes, the quote number is written as the note.
            NotesBox.Text = quote.Notes ?? quote.Number;
            // Both ids point at the quote, and checkout later links the sale to it.
            _quoteId = quote.Id;
            _requestId = quote.Id;
            Recalculate();
            Toast.Show(UiLanguage.T("عرض السعر " + quote.Number + " في السلة؛ اختر طريقة الدفع لنقله إلى المبيعات.", "Quote " + quote.Number + " is in the cart; choose the payment to move it to sales."), false);
        }
        catch (Exception ex)
        {
            NewInvoice();
            // The exception text goes through UiLanguage.Pick before it is shown, after the cart
            // has been reset.
            MessageBox.Show(this, UiLanguage.Pick(ex.Message));
        }
    }
}
