using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Persistence;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Desktop;

/// <summary>Read-only archive shown once an expired account opens existing data.</summary>
internal sealed class TrialArchiveWindow : Window
{
    /// <summary>
    /// Bound directly to SalesInvoice entities rather than projections, so the SelectionChanged
    /// handler can cast the selected item back to an invoice. Single selection means the handler
    /// sees at most one item.
    /// </summary>
    private readonly DataGrid _invoices = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single };
    /// <summary>
    /// Shows either the rendered receipt of the selected invoice or the message of a caught
    /// exception.
    /// </summary>
    private readonly FlowDocumentScrollViewer _details = new() { IsToolBarVisible = false, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    internal TrialArchiveWindow()
    {
        Title = UiLanguage.T("SELVOBEX — تصفح النظام", "SELVOBEX — Read-only access"); Width = 1100; Height = 760; MinWidth = 760; MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var root = new Grid { Margin = new Thickness(20) }; Content = root;
        // Row 0 sizes itself to the top bar and row 1 takes all remaining height for the tabs.
        root.RowDefinitions.Add(new() { Height = GridLength.Auto }); root.RowDefinitions.Add(new());
        var top = new DockPanel(); root.Children.Add(top);
        var license = new Button { Content = UiLanguage.T("تفعيل / تجديد الاشتراك", "Activate / renew") }; DockPanel.SetDock(license, Dock.Left); top.Children.Add(license);
        license.Click += (_, _) => TrialPresentation.UpdateLicense(this);
        top.Children.Add(new TextBlock { Text = UiLanguage.T("التصفح فقط — عرض البيانات والفواتير محفوظ. فعّل اشتراكك للمتابعة.", "Read-only — your records and invoices remain available. Activate to continue."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 14, 6, 14) });
        var user = AppServices.Get<ICurrentUser>();
        var tabs = new TabControl(); Grid.SetRow(tabs, 1); root.Children.Add(tabs);
        var sales = new Grid();
        // Two equal star columns: the invoice grid stays in column 0 by default and the receipt
        // viewer goes in column 1.
        sales.ColumnDefinitions.Add(new()); sales.ColumnDefinitions.Add(new());
        sales.Children.Add(_invoices); Grid.SetColumn(_details, 1); sales.Children.Add(_details);
        _invoices.Columns.Add(new DataGridTextColumn { Header = UiLanguage.T("رقم الفاتورة", "Invoice"), Binding = new System.Windows.Data.Binding(nameof(SELVOBEX.POS.Domain.Sales.SalesInvoice.InvoiceNumber)), Width = new(1, DataGridLengthUnitType.Star) });
        // In WPF the converter runs before StringFormat, so RiyadhDateConverter's output is what
        // gets formatted.
        _invoices.Columns.Add(new DataGridTextColumn { Header = UiLanguage.T("التاريخ", "Date"), Binding = new System.Windows.Data.Binding("InvoiceDateUtc") { Converter = new RiyadhDateConverter(), StringFormat = "yyyy/MM/dd HH:mm" } });
        _invoices.Columns.Add(new DataGridTextColumn { Header = UiLanguage.T("الإجمالي", "Total"), Binding = new System.Windows.Data.Binding(nameof(SELVOBEX.POS.Domain.Sales.SalesInvoice.GrandTotal)) { StringFormat = "N2" } });
        // The tab is added before Loaded fires, so it always comes first and its rows arrive later
        // from the Loaded handler.
        if (user.HasPermission("sales.history.view"))
            tabs.Items.Add(new TabItem { Header = UiLanguage.T("الفواتير", "Invoices"), Content = sales });
        var financial = new Button { Content = UiLanguage.T("عرض الرقابة المالية", "View financial controls"), Visibility = Visibility.Collapsed };
        DockPanel.SetDock(financial, Dock.Left);
        // Index 1 puts the button right after the license button, with both docked left, while the
        // explanatory TextBlock stays the last child.
        top.Children.Insert(1, financial);
        // The Loaded handler below still sets Visibility itself from the same three permissions.
        UiAccess.SetPermission(financial, "finance.aging.view|finance.bank.view|finance.period.view");
        // Opens the financial window modally with "aging" and makes this window its owner.
        financial.Click += (_, _) => new FinancialControlsWindow("aging") { Owner = this }.ShowDialog();
        Loaded += async (_, _) =>
        {
            try
            {
                bool any = user.HasPermission("finance.aging.view") || user.HasPermission("finance.bank.view") || user.HasPermission("finance.period.view");
                // The button shows only if the user holds one of the permissions and the setting
                // is exactly the string "true" (ordinal, case-sensitive), so a missing or
                // differently cased value keeps it collapsed.
                financial.Visibility = any && (await AppServices.Get<IApplicationSettingsService>().GetAsync("Finance.ControlsEnabled"))=="true" ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { financial.Visibility = Visibility.Collapsed; }
        };
        Loaded += async (_, _) =>
        {
            try
            {
                // One context serves every query, and the queries are awaited one at a time
                // because an EF Core DbContext does not allow concurrent operations.
                var db = AppServices.Get<PosDbContext>();
                if (user.HasPermission("sales.history.view")) _invoices.ItemsSource = (await db.SalesInvoices.AsNoTracking().OrderByDescending(x=>x.InvoiceDateUtc).ToListAsync());
                if (user.HasPermission("products.view")) AddTable(tabs, UiLanguage.T("الأصناف","Products"), await db.Products.AsNoTracking().Select(x=>new { x.ProductNumber, x.NameAr, x.NameEn, x.Barcode, x.SalePrice, x.CurrentQuantity }).ToListAsync());
                // The boolean picks customer (false) or supplier (true) mode for the
                // balance-meaning column that AddTable adds.
                if (user.Permissions.Contains("customers.manage")) AddTable(tabs, UiLanguage.T("العملاء","Customers"), await db.Customers.AsNoTracking().Select(x=>new { x.Number, x.Name, x.Mobile, x.CurrentBalance }).ToListAsync(), false);
                if (user.Permissions.Contains("suppliers.manage")) AddTable(tabs, UiLanguage.T("الموردون","Suppliers"), await db.Suppliers.AsNoTracking().Select(x=>new { x.Number, x.Name, x.Mobile, x.CurrentBalance }).ToListAsync(), true);
                if (user.Permissions.Contains("purchases.view") || user.Permissions.Contains("purchases.manage")) AddTable(tabs, UiLanguage.T("المشتريات","Purchases"), await db.PurchaseInvoices.AsNoTracking().Select(x=>new { x.InvoiceNumber, x.InvoiceDateUtc, x.GrandTotal, x.PaidTotal, x.DueTotal }).ToListAsync());
                if (user.HasPermission("reports.view"))
                {
                    // Loads only three fields of every sales invoice, and the grouping then runs
                    // in memory on this list.
                    var data=await db.SalesInvoices.AsNoTracking().Select(x=>new{x.InvoiceDateUtc,x.GrandTotal,x.TaxTotal}).ToListAsync();
                    // Invoices are grouped by the Riyadh calendar date of their UTC timestamp,
                    // newest first. For example, two invoices on one local date with totals 100
                    // and 50 produce one row with InvoiceCount 2 and GrandTotal 150.
                    AddTable(tabs, UiLanguage.T("ملخص المبيعات اليومية","Daily sales summary"), data.GroupBy(x=>RiyadhTime.InRiyadh(x.InvoiceDateUtc).Date).OrderByDescending(x=>x.Key).Select(x=>new{Date=x.Key,InvoiceCount=x.Count(),GrandTotal=x.Sum(v=>v.GrandTotal),TaxTotal=x.Sum(v=>v.TaxTotal)}).ToList());
                }
                if (user.Permissions.Contains("accounts.manage")) AddTable(tabs, UiLanguage.T("الحسابات","Accounts"), await db.FinancialAccounts.AsNoTracking().OrderBy(x=>x.Number).Select(x=>new{x.Number,x.Name,x.Balance}).ToListAsync());
                // The query returns the raw Type enum, and the label is built in memory
                // afterwards. Receipt and Payment get their own Arabic labels and every other type
                // gets the third. English uses the enum name, and a null CounterAccount becomes an
                // empty string.
                if (user.Permissions.Contains("vouchers.create")) AddTable(tabs, UiLanguage.T("سندات القبض والدفع","Receipt / payment vouchers"), (await db.Vouchers.AsNoTracking().OrderByDescending(x=>x.VoucherDateUtc).Select(x=>new{x.Number,x.Type,x.VoucherDateUtc,AccountName=x.Account.Name,CounterAccountName=x.CounterAccount==null?"":x.CounterAccount.Name,x.PartyName,x.Amount,x.Description,x.IsVoided}).ToListAsync()).Select(x=>new{x.Number,TypeName=UiLanguage.T(x.Type==VoucherType.Receipt?"قبض":x.Type==VoucherType.Payment?"دفع":"مصروف",x.Type.ToString()),x.VoucherDateUtc,x.AccountName,x.CounterAccountName,x.PartyName,x.Amount,x.Description,x.IsVoided}).ToList());
                if (user.Permissions.Contains("transfers.create")) AddTable(tabs, UiLanguage.T("التحويل بين الحسابات","Account transfers"), await db.AccountTransfers.AsNoTracking().OrderByDescending(x=>x.TransferDateUtc).Select(x=>new{x.Number,x.TransferDateUtc,FromAccountName=x.FromAccount.Name,ToAccountName=x.ToAccount.Name,x.Amount,x.Notes}).ToListAsync());
                if (user.Permissions.Contains("shifts.manage")) AddTable(tabs, UiLanguage.T("المناوبات","Shifts"), await db.CashShifts.AsNoTracking().Select(x=>new{x.Number,x.OpenedAtUtc,x.ClosedAtUtc,x.CashSales,x.CardSales,x.TransferSales}).ToListAsync());
            }
            catch (Exception ex) { _details.Document = new FlowDocument(new Paragraph(new Run(ex.Message))); }
        };
        _invoices.SelectionChanged += async (_, _) =>
        {
            // Fires on deselection too, so a null or non-invoice selection leaves the current
            // document untouched.
            if (_invoices.SelectedItem is not SELVOBEX.POS.Domain.Sales.SalesInvoice invoice) return;
            try
            {
                var receipt = await AppServices.Get<ISalesService>().GetReceiptAsync(invoice.Id);
                // The record `with` produces a copy of the saved options with the paper size
                // forced to 80mm.
                var options = await ReceiptPrintOptions.LoadAsync(AppServices.Get<IApplicationSettingsService>()) with { PaperSize = "80mm" };
                // The receipt language follows the current UI language, "en" or "ar".
                _details.Document = ReceiptPrinter.Create(receipt, options, UiLanguage.English ? "en" : "ar", false, null, false, null, null);
            }
            catch (Exception ex) { _details.Document = new FlowDocument(new Paragraph(new Run(ex.Message))); }
        };
    }

    /// <summary>
    /// The rows object must implement IEnumerable or the cast throws. A null supplier adds no
    /// balance-meaning column, while true or false sets the mode that column is built with.
    /// </summary>
    private static void AddTable(TabControl tabs, string title, object rows, bool? supplier = null)
    {
        var table = new DataGrid { ItemsSource = (System.Collections.IEnumerable)rows, IsReadOnly = true, CanUserAddRows = false, AutoGenerateColumns = true };
        table.AutoGeneratingColumn += (_, e) =>
        {
            // Arabic headers come from this map, and unmapped names fall back to the property
            // name. English headers split camel case and drop "Utc": for example, "InvoiceDateUtc"
            // becomes "Invoice Date Utc" and then "Invoice Date ".
            e.Column.Header = UiLanguage.T(e.PropertyName switch
            {
                "Balance" => "الرصيد", "Amount" => "المبلغ", "AccountName" => "الحساب",
                "CounterAccountName" => "الحساب المقابل", "FromAccountName" => "من حساب",
                "ToAccountName" => "إلى حساب", "PartyName" => "الطرف", "Description" => "البيان",
                "Notes" => "الملاحظات", "TypeName" => "نوع السند", "IsVoided" => "ملغى",
                "VoucherDateUtc" => "تاريخ السند", "TransferDateUtc" => "تاريخ التحويل",
                "ProductNumber" => "كود الصنف", "NameAr" => "الاسم العربي", "NameEn" => "الاسم الإنجليزي",
                "Name" => "الاسم", "Number" => "الرقم", "Barcode" => "الباركود",
                "SalePrice" => "سعر البيع", "CurrentQuantity" => "الكمية", "Mobile" => "الجوال",
                "CurrentBalance" => "الرصيد", "InvoiceNumber" => "رقم الفاتورة",
                "InvoiceDateUtc" or "Date" => "التاريخ", "InvoiceCount" => "عدد الفواتير",
                "TaxTotal" => "الضريبة", "GrandTotal" => "الإجمالي", "PaidTotal" => "المدفوع",
                "DueTotal" => "المتبقي", "OpenedAtUtc" => "بداية المناوبة",
                "ClosedAtUtc" => "نهاية المناوبة", "CashSales" => "مبيعات نقدية",
                "CardSales" => "مبيعات الشبكة", "TransferSales" => "مبيعات التحويل",
                _ => e.PropertyName
            }, System.Text.RegularExpressions.Regex.Replace(e.PropertyName, "([a-z])([A-Z])", "$1 $2").Replace("Utc", ""));
            // Replaces the generated binding so decimal values show with two decimal places.
            if (e.Column is DataGridTextColumn numeric && e.PropertyType == typeof(decimal))
                numeric.Binding = new System.Windows.Data.Binding(e.PropertyName) { StringFormat = "N2" };
            // Only property names ending in "Utc" go through the converter, so the daily summary's
            // "Date" key is shown as stored and without a time. Nullable dates such as ClosedAtUtc
            // are handled the same way.
            if (e.Column is DataGridTextColumn time && (e.PropertyType == typeof(DateTime) || e.PropertyType == typeof(DateTime?)))
                time.Binding = new System.Windows.Data.Binding(e.PropertyName) { Converter = e.PropertyName.EndsWith("Utc", StringComparison.Ordinal) ? new RiyadhDateConverter() : null, StringFormat = e.PropertyName == "Date" ? "yyyy/MM/dd" : "yyyy/MM/dd HH:mm" };
        };
        if (supplier is not null)
            table.Loaded += (_, _) =>
            {
                // WPF can raise Loaded again when a tab's content is reattached, so this check
                // stops a second balance-meaning column from being added.
                if (table.Columns.OfType<DataGridBoundColumn>().Any(c => c.Binding is System.Windows.Data.Binding { Converter: PartyBalanceMeaningConverter }))
                    return;
                // Binds to CurrentBalance, so it applies only to the customer and supplier
                // projections, which carry that property.
                table.Columns.Add(new DataGridTextColumn { Header = UiLanguage.T("توضيح الرصيد ⓘ", "Balance meaning ⓘ"), Binding = new System.Windows.Data.Binding("CurrentBalance") { Converter = new PartyBalanceMeaningConverter(supplier.Value) }, Width = 220 });
            };
        tabs.Items.Add(new TabItem { Header = title, Content = table });
    }
}
