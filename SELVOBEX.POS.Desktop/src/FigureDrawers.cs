/*
 * Drill-downs behind the dashboard figures, report rows and palette entries. Each Show* opens the
 * owner window's DetailDrawer with a few figures and a grid of the documents behind the number
 * (today's sales, returns, purchases, expenses, one payment method's receipts, low stock, an
 * account or partner statement); a double-click or Enter on a row opens the document through
 * LedgerDocumentView. The Can* gates mirror the permission each source needs, so callers show a
 * hand cursor only where the drawer would open. Reads run through DetailDrawer.ReadAsync, one at a
 * time and in their own scope, and a read cancelled by a newer content is dropped silently.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Every Show* entry except ShowProduct goes through the private Show. Show takes a read delegate
/// that gets a scoped IServiceProvider and a cancellation token and returns Items; ShowProduct
/// fills its drawer directly from the list item without a read.
/// </summary>
internal static class FigureDrawers
{
    /// <summary>One document behind a figure; Kind is what ShowDocumentAsync accepts.</summary>
    private sealed record Item(DateTime Date, string Number, string Type, string Party, decimal Amount, Guid? Id, string? Kind)
    {
        /// <summary>
        /// Backs the Time column. The stored Date is passed through RiyadhTime.InRiyadh before it
        /// is formatted.
        /// </summary>
        public string Time => RiyadhTime.InRiyadh(Date).ToString("yyyy-MM-dd HH:mm");
    }

    /// <summary>
    /// Returns false when there is no provider, no ICurrentUser is registered or the permission is
    /// missing; comparing with true turns a null result into false.
    /// </summary>
    private static bool Can(string permission) =>
        AppServices.Provider?.GetService<ICurrentUser>()?.HasPermission(permission) == true;

    internal static bool CanExplainMethod => Can("sales.history.view");
    internal static bool CanExplainAccount => Can("accounts.manage");
    internal static bool CanExplainPurchases => Can("purchases.view");
    /// <summary>
    /// Either permission is enough to open the expenses drawer.
    /// </summary>
    internal static bool CanExplainExpenses => Can("vouchers.expense.create") || Can("accounts.manage");
    internal static bool CanExplainStock => Can("products.view");
    internal static bool CanShowProduct => Can("products.view");
    /// <summary>
    /// A supplier needs purchases.view. A customer needs customers.manage or sales.history.view.
    /// </summary>
    internal static bool CanShowPartner(bool supplier) => supplier ? Can("purchases.view") : Can("customers.manage") || Can("sales.history.view");

    /// <summary>Sales invoices, purchase invoices and vouchers can be opened; other kinds cannot.</summary>
    internal static bool CanShowDocument(string? kind) => LedgerKind(kind) is { } ledger
        && LedgerDocumentView.Allowed(new LedgerRow(DateTime.UtcNow, "", "", "", 0, 0, 0, Guid.Empty, ledger));

    /// <summary>
    /// Invariant formats: Money(1234.5) gives "1,234.50"; Quantity(2.5000m) gives "2.5" and
    /// Quantity(3m) gives "3".
    /// </summary>
    internal static string Money(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);
    internal static string Quantity(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The match ignores case, so "Invoice" and "SALES" both become "SALE". A null kind, or any
    /// other kind such as "CreditNote", maps to null and cannot be opened.
    /// </summary>
    private static string? LedgerKind(string? kind) => kind?.ToUpperInvariant() switch
    {
        "INVOICE" or "SALE" or "SALES" => "SALE",
        "PURCHASE" or "PURCHASES" => "PURCHASE",
        "VOUCHER" => "VOUCHER",
        _ => null
    };

    /// <summary>
    /// Only the number, id and ledger kind are filled in the placeholder row. A kind that does not
    /// map returns an already-completed task, so nothing opens.
    /// </summary>
    internal static Task ShowDocumentAsync(Window owner, string? kind, Guid id, string number) =>
        LedgerKind(kind) is { } ledger
            ? LedgerDocumentView.OpenAsync(owner, new LedgerRow(DateTime.UtcNow, number, "", "", 0, 0, 0, id, ledger))
            : Task.CompletedTask;

    /// <summary>
    /// For returns, only report rows whose DocumentKind is exactly "CreditNote" are kept; otherwise
    /// every row of today's sales report is kept.
    /// </summary>
    internal static void ShowTodaySales(Window owner, bool returns = false) =>
        ShowReport(owner, returns ? T("مرتجعات اليوم", "Today's returns") : T("مبيعات اليوم", "Today's sales"), ReportKind.Sales,
            returns ? row => row.DocumentKind == "CreditNote" : _ => true);

    internal static void ShowTodayPurchases(Window owner) =>
        ShowReport(owner, T("مشتريات اليوم", "Today's purchases"), ReportKind.Purchases, _ => true);

    internal static void ShowTodayExpenses(Window owner) =>
        Show(owner, T("مصروفات اليوم", "Today's expenses"), null, async (services, ct) =>
        {
            // A half-open range from the start of today to the start of tomorrow, so a voucher at
            // the boundary falls on one day only.
            var (from, to) = TodayUtc();
            // Voided vouchers are left out. The voucher description goes into the Type column, and
            // a null party name becomes an empty string.
            return await services.GetRequiredService<PosDbContext>().Vouchers.AsNoTracking()
                .Where(x => x.Type == VoucherType.Expense && !x.IsVoided && x.VoucherDateUtc >= from && x.VoucherDateUtc < to)
                .OrderByDescending(x => x.VoucherDateUtc)
                .Select(x => new Item(x.VoucherDateUtc, x.Number, x.Description, x.PartyName ?? "", x.Amount, x.Id, "VOUCHER"))
                .ToListAsync(ct);
        });

    /// <summary>Today's invoices paid in part or whole by the method, with the amount paid by it.</summary>
    internal static void ShowTodayMethod(Window owner, PaymentMethod method) =>
        Show(owner, method switch
        {
            PaymentMethod.Cash => T("النقدي اليوم", "Cash today"),
            PaymentMethod.Card => T("الشبكة اليوم", "Card today"),
            PaymentMethod.Transfer => T("التحويل اليوم", "Transfers today"),
            _ => T("المدفوعات اليوم", "Payments today")
        }, null, async (services, ct) =>
        {
            // Each matching payment becomes its own row carrying that payment's Amount, not the
            // invoice total. An invoice paid twice by the same method therefore appears twice, and
            // only completed invoices count.
            var (from, to) = TodayUtc();
            return await services.GetRequiredService<PosDbContext>().SalesPayments.AsNoTracking()
                .Where(x => x.Method == method && x.SalesInvoice.InvoiceDateUtc >= from && x.SalesInvoice.InvoiceDateUtc < to
                    && x.SalesInvoice.Status == SalesInvoiceStatus.Completed)
                .OrderByDescending(x => x.SalesInvoice.InvoiceDateUtc)
                .Select(x => new Item(x.SalesInvoice.InvoiceDateUtc, x.SalesInvoice.InvoiceNumber, T("بيع", "Sale"),
                    x.SalesInvoice.Customer != null ? x.SalesInvoice.Customer.Name : "", x.Amount, x.SalesInvoiceId, "Invoice"))
                .ToListAsync(ct);
        });

    /// <summary>
    /// The filter runs in the database and the ordering runs in memory after ToListAsync. Products
    /// with no reorder level are skipped, and equality counts: reorder level 5 with 5 on hand is
    /// listed. Amount carries the quantity, and Id is null, so these rows never open a document.
    /// </summary>
    internal static void ShowLowStock(Window owner) =>
        Show(owner, T("الأصناف المنخفضة", "Low-stock items"), null, async (services, ct) =>
            (await services.GetRequiredService<PosDbContext>().Products.AsNoTracking()
                .Where(x => x.IsActive && x.ReorderLevel > 0 && x.CurrentQuantity <= x.ReorderLevel)
                .Select(x => new { x.ProductNumber, x.NameAr, x.CurrentQuantity, x.ReorderLevel })
                .ToListAsync(ct))
            .OrderBy(x => x.CurrentQuantity)
            .Select(x => new Item(DateTime.UtcNow, x.ProductNumber, T("حد الطلب ", "Reorder at ") + Quantity(x.ReorderLevel), x.NameAr, x.CurrentQuantity, null, null))
            .ToList(), quantities: true);

    internal static void ShowAccount(Window owner, Guid id, string name, string number) =>
        Show(owner, name, number, async (services, ct) =>
            Ledger(await services.GetRequiredService<IDocumentService>().AccountStatementAsync(id)));

    /// <summary>
    /// For example, the subtitle reads "Customer C-12 — Balance 1,250.00", with the balance
    /// formatted by Money.
    /// </summary>
    internal static void ShowPartner(Window owner, bool supplier, PartnerListItem partner) =>
        Show(owner, partner.Name, (supplier ? T("مورد ", "Supplier ") : T("عميل ", "Customer ")) + partner.Number
            + " — " + T("الرصيد ", "Balance ") + Money(partner.CurrentBalance), async (services, ct) =>
            Ledger(await services.GetRequiredService<IDocumentService>().PartnerStatementAsync(supplier, partner.Id)));

    internal static void ShowProduct(Window owner, ProductListItem product)
    {
        var drawer = DetailDrawer.Show(owner, UiLanguage.Name(product.NameAr, product.NameEn), product.ProductNumber);
        drawer.AddFigure(T("سعر البيع", "Sale price"), Money(product.SalePrice));
        drawer.AddFigure(T("الكمية الحالية", "Quantity on hand"), Quantity(product.CurrentQuantity));
        if (product.ReorderLevel > 0) drawer.AddFigure(T("حد الطلب", "Reorder level"), Quantity(product.ReorderLevel));
        var details = new StackPanel();
        // A blank or whitespace value shows as "—". A taxable product with no rate shows "0%", and
        // a rate of 15 shows "15%".
        foreach (var (label, value) in new[]
        {
            (T("الباركود", "Barcode"), product.Barcode),
            (T("التصنيف", "Category"), UiLanguage.Name(product.Category, product.CategoryEn)),
            (T("الوحدة", "Unit"), product.Unit),
            (T("الضريبة", "VAT"), product.IsTaxable ? (product.TaxRate ?? 0).ToString("0.##", CultureInfo.InvariantCulture) + "%" : T("غير خاضع", "Not taxable")),
            (T("الحالة", "Status"), product.IsActive ? T("فعال", "Active") : T("موقوف", "Inactive")),
        })
            details.Children.Add(new TextBlock { Text = label + ": " + (string.IsNullOrWhiteSpace(value) ? "—" : value), Margin = new Thickness(0, 4, 0, 4), TextWrapping = TextWrapping.Wrap });
        drawer.SetBody(details);
    }

    /// <summary>
    /// Reverses the statement's row order. The amount is the debit when it is non-zero, otherwise
    /// the credit negated: debit 100 gives 100, and credit 200 gives -200. A row with both shows
    /// only the debit, and the drawer's Total is the sum of these signed values.
    /// </summary>
    private static IReadOnlyList<Item> Ledger(IReadOnlyList<LedgerRow> rows) =>
        rows.Reverse().Select(x => new Item(x.Date, x.Number, x.Type, x.Description, x.Debit != 0 ? x.Debit : -x.Credit, x.DocumentId, x.DocumentKind)).ToList();

    private static void ShowReport(Window owner, string title, ReportKind kind, Func<ReportRow, bool> keep) =>
        Show(owner, title, null, async (services, ct) =>
        {
            // Passing today as both the start and the end of the filter asks the report service
            // for a single day.
            var today = RiyadhTime.Today;
            var result = await services.GetRequiredService<IReportService>().RunAsync(new ReportFilter(kind, today, today, null, null), ct);
            // The keep predicate is applied in memory after the report returns, so returns are
            // filtered from the full sales result.
            return result.Rows.Where(keep).Select(x => new Item(x.Date, x.Number, x.Type, x.Party, x.Amount, x.DocumentId, x.DocumentKind)).ToList();
        });

    private static (DateTime From, DateTime To) TodayUtc()
    {
        var today = RiyadhTime.Today;
        // Local dates are turned into UTC bounds by BusinessPeriod.Utc: the start of today and the
        // start of tomorrow.
        return (SELVOBEX.POS.Application.Reports.BusinessPeriod.Utc(today), SELVOBEX.POS.Application.Reports.BusinessPeriod.Utc(today.AddDays(1)));
    }

    /// <summary>
    /// Opens the drawer, reads the rows and fills the count and total figures and the grid; the
    /// last column holds quantities instead of money when quantities is set.
    /// </summary>
    private static async void Show(Window owner, string title, string? subtitle,
        Func<IServiceProvider, CancellationToken, Task<IReadOnlyList<Item>>> read, bool quantities = false)
    {
        // The drawer opens at once with a loading line. The figures and grid are added only after
        // the read finishes.
        var drawer = DetailDrawer.Show(owner, title, subtitle);
        var status = new TextBlock { Text = T("جارٍ التحميل...", "Loading..."), Margin = new Thickness(0, 8, 0, 0) };
        drawer.SetBody(status);
        IReadOnlyList<Item> rows;
        // A cancelled read means newer content has replaced this one, so it returns without
        // touching the drawer. Other errors are shown in place of the loading text.
        try { rows = await drawer.ReadAsync(read); }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { status.Text = UiLanguage.Pick(ex.Message); return; }
        // Count is always shown. Total is skipped for quantity lists, where summing quantities of
        // different items would mean nothing.
        drawer.AddFigure(T("العدد", "Count"), rows.Count.ToString("N0", CultureInfo.InvariantCulture));
        if (!quantities) drawer.AddFigure(T("الإجمالي", "Total"), Money(rows.Sum(x => x.Amount)));
        // With no rows the status line stays as the body and no grid is built.
        if (rows.Count == 0) { status.Text = T("لا توجد مستندات.", "No documents."); return; }
        var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = rows, MaxHeight = 520 };
        // A resource reference, so the table size follows later changes to Ui.TableSize.
        grid.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize");
        void Column(string header, string path, DataGridLength width, string? format = null) =>
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) { StringFormat = format }, Width = width });
        // Quantity lists carry the current time rather than a document date, so their Time column
        // is left out.
        if (!quantities) Column(T("الوقت", "Time"), nameof(Item.Time), new DataGridLength(125));
        Column(T("الرقم", "Number"), nameof(Item.Number), new DataGridLength(110));
        Column(T("البيان", "Description"), nameof(Item.Type), new DataGridLength(1, DataGridLengthUnitType.Star));
        Column(quantities ? T("الصنف", "Item") : T("الطرف", "Party"), nameof(Item.Party), new DataGridLength(1, DataGridLengthUnitType.Star));
        Column(quantities ? T("الكمية", "Quantity") : T("المبلغ", "Amount"), nameof(Item.Amount), new DataGridLength(100), quantities ? "0.###" : "N2");
        async void Open()
        {
            // Rows without an Id, such as low-stock items, and kinds that cannot be opened, such
            // as "CreditNote", do nothing.
            if (grid.SelectedItem is not Item { Id: { } id } item || !CanShowDocument(item.Kind)) return;
            try { await ShowDocumentAsync(owner, item.Kind, id, item.Number); }
            catch (Exception ex) { MessageBox.Show(owner, UiLanguage.Pick(ex.Message)); }
        }
        grid.MouseDoubleClick += (_, _) => Open();
        // Handling Enter in the preview phase and marking it handled keeps the grid from moving
        // the selection to the next row.
        grid.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Open(); } };
        drawer.SetBody(grid);
    }

    private static string T(string ar, string en) => UiLanguage.T(ar, en);
}
