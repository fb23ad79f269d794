/*
 * Runs the main window's buttons and fills its daily dashboard. Each handler checks a permission
 * on _currentUser. It then resolves a child window from the _services container, shows it modally
 * with this window (or PanelOwner) as owner, and often starts LoadDashboardAsync without awaiting
 * it so the figures refresh after the child closes. A dashboard refresh always passes through
 * LoadDashboardAsync, which serializes reads with _dashboardGate and calls ReadDashboardAsync.
 * ReadDashboardAsync works out which tiles to show from permissions, the user's dashboard choices
 * and whether the client is remote, then fills each tile and logs any tile whose read fails. The
 * latest finance summary is kept in _lastDashboardSummary for the profit drill-down.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Authentication;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Built on every access under BackupManager.Root in a "prefs" folder, so it follows whatever
    /// root that class reports at the time.
    /// </summary>
    private static string ShowAllPath => Path.Combine(BackupManager.Root, "prefs", "products-show-all.txt");

    /// <summary>
    /// Runs as an async void event handler. Cancelling the dialog returns before any work, and a
    /// failure inside the try is shown to the user as a warning message instead of escaping the
    /// handler.
    /// </summary>
    private async void ExportProducts_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "تصدير الأصناف إلى Excel",
            Filter = "ملف Excel|*.xlsx",
            FileName = $"أصناف-SELVOBEX-{DateTime.Today:yyyyMMdd}.xlsx"
        };
        // ShowDialog returns a nullable bool, so both false and null count as a cancel and only
        // true goes on.
        if (dialog.ShowDialog() != true) return;
        try
        {
            await _productSheets.ExportAsync(dialog.FileName);
            MessageBox.Show("تم تصدير الأصناف والكميات والمجموعات والوحدات بنجاح.", "Excel", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "تعذر التصدير", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Checks the permission before the file dialog opens, so a user without it never picks a file.
    /// </summary>
    private async void ImportProducts_Click(object sender, RoutedEventArgs e)
    {
        if (!_currentUser.HasPermission("products.manage")) { MessageBox.Show("ليست لديك صلاحية إدارة الأصناف."); return; }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "استيراد الأصناف من Excel",
            Filter = "ملف Excel|*.xlsx"
        };
        // Also stops when the current user has no UserId; the pattern binds the non-null id that
        // the import records as the acting user.
        if (dialog.ShowDialog() != true || _currentUser.UserId is not { } userId) return;
        if (MessageBox.Show("سيتم إضافة الأصناف الجديدة وتحديث الأصناف المطابقة لرقم الصنف، بما في ذلك الكميات والمجموعات. هل تريد المتابعة؟", "تأكيد الاستيراد", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // The result carries added, updated and failed counts plus a list of error texts,
            // which the summary message below reports.
            var result = await _productSheets.ImportAsync(dialog.FileName, userId);
            // Reloads the product grid before the summary appears, so the grid already shows the
            // imported rows. If the reload throws, the catch shows that error even though the
            // import itself has finished.
            await LoadProductsAsync();
            // Stays empty when there are no errors. Otherwise it starts with a newline and puts
            // each error on its own line, so three errors add three lines under the counts.
            var details = result.Errors.Count == 0 ? "" : "\n" + string.Join("\n", result.Errors);
            // Uses the warning icon whenever at least one row failed, and the information icon
            // only for a fully clean import.
            MessageBox.Show($"اكتمل الاستيراد.\nجديد: {result.Added}\nمحدّث: {result.Updated}\nأخطاء: {result.Failed}{details}", "Excel", MessageBoxButton.OK, result.Failed == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "تعذر الاستيراد", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Needs only view permission, because printing labels does not change products.
    /// </summary>
    private void PrintBarcodes_Click(object sender, RoutedEventArgs e)
    {
        if (!_currentUser.HasPermission("products.view")) { MessageBox.Show("ليست لديك صلاحية عرض الأصناف."); return; }
        var window = _services.GetRequiredService<BarcodePrintWindow>();
        // OfType keeps only ProductListItem rows and ToList takes a snapshot. The window receives
        // products only when the user selected some; with no selection it opens in its own default
        // state.
        var selected = ProductsGrid.SelectedItems.OfType<ProductListItem>().ToList();
        if (selected.Count > 0) window.LoadSelectedProducts(selected);
        // Owned by PanelOwner rather than this, unlike most other child windows here.
        window.Owner = PanelOwner;
        window.ShowDialog();
    }

    private async void TouchMode_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores check changes made while saved preferences are being loaded, so setting the
        // checkbox in code does not write the preference straight back.
        if (_loadingPreferences) return;
        bool enabled = TouchModeCheck.IsChecked == true;
        // Applies the touch presentation and the dashboard density before saving, so the screen
        // changes first and the save happens afterwards.
        ApplyTouchMode(enabled);
        ApplyDashboardDensity();
        // Stores the new touch flag for this device together with the current
        // InterfaceSettings.Size and fixed values for the other two fields.
        await _preferences.SaveAsync(_deviceId, new(enabled, InterfaceSettings.Size, "Normal", false));
    }

    private static void ApplyTouchMode(bool enabled)
        => TouchPresentation.Apply(enabled);

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        // Stops the session monitor, then signs out, then hands this window and a fresh login
        // window from the container to ApplicationLifetime.ReturnToLogin.
        EmployeeDeviceSessionMonitor.Stop();
        _authentication.SignOut();
        var login = _services.GetRequiredService<LoginWindow>();
        ApplicationLifetime.ReturnToLogin(this, login);
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!_currentUser.HasPermission("settings.manage")) { MessageBox.Show("ليست لديك صلاحية إدارة الإعدادات."); return; }
        var window = _services.GetRequiredService<SettingsWindow>(); window.Owner = this; window.ShowDialog();
    }
    private void OpenSupport_Click(object sender, RoutedEventArgs e)
        => new SupportWindow { Owner = this }.ShowDialog();

    private void OpenFiscalMonitor_Click(object sender, RoutedEventArgs e)
    {
        // Without reports.view this returns silently, where the other handlers show a message.
        if (_currentUser.HasPermission("reports.view"))
            new FiscalMonitorWindow { Owner = this }.ShowDialog();
    }

    private void OpenReports_Click(object sender, RoutedEventArgs e)
    {
        if (!_currentUser.HasPermission("reports.view")) { MessageBox.Show("ليست لديك صلاحية عرض التقارير."); return; }
        var window = _services.GetRequiredService<ReportsWindow>(); window.Owner = this; window.ShowDialog();
    }
    private void OpenCatalog_Click(object sender, RoutedEventArgs e)
    {
        if (!_currentUser.HasPermission("categories.manage")) { MessageBox.Show("ليست لديك صلاحية إدارة التصنيفات."); return; }
        var window = _services.GetRequiredService<CatalogWindow>(); window.Owner = this; window.ShowDialog();
    }
    private void OpenUsers_Click(object sender, RoutedEventArgs e)
    {
        if (!_currentUser.HasPermission("users.manage")) { MessageBox.Show("ليست لديك صلاحية إدارة المستخدمين."); return; }
        new EmployeeCardWindow { Owner = this }.ShowDialog();
        // The refresh is started and not awaited. Errors inside it are caught and logged by
        // LoadDashboardAsync.
        _ = LoadDashboardAsync();
    }

    private async void OpenPos_Click(object sender, RoutedEventArgs e)
    {
        if (!_currentUser.HasPermission("sales.create")) { MessageBox.Show("ليست لديك صلاحية البيع."); return; }
        await OpenPosAsync();
    }

    /// <summary>
    /// Keeps showing the POS window while each closed window asks to reopen. Every pass gets a new
    /// window from the container and reads the barcode layout again, and from the second pass on it
    /// carries layout state over from the window that just closed. The loop ends as soon as a
    /// window closes with Reopen false.
    /// </summary>
    private async Task OpenPosAsync()
    {
        PosWindow? previous = null;
        for (;;)
        {
            var window = _services.GetRequiredService<PosWindow>();
            window.Owner = this;
            window.PrepareLayout(await PosWindow.BarcodeLayoutAsync());
            if (previous is not null) window.ContinueLayoutFrom(previous);
            window.ShowDialog();
            if (!window.Reopen) break;
            previous = window;
        }
    }

    private async Task LoadHomeCompanyAsync()
    {
        // يقرأ الهوية الحالية عند كل فتح لا عند التشغيل فقط، حتى يظهر تعديل
        // الهوية في النافذة الرئيسية بلا إعادة تشغيل البرنامج.
        string? name = (await _appSettings.GetAsync("Company.Name"))?.Trim();
        string? trade = (await _appSettings.GetAsync("Company.TradeName"))?.Trim();
        string? vat = (await _appSettings.GetAsync("Company.TaxNumber"))?.Trim();
        string? branch = (await _appSettings.GetAsync("Company.Branch"))?.Trim();
        // Falls back to the trade name when the company name is blank. If both are blank, the
        // header is collapsed.
        if (string.IsNullOrWhiteSpace(name)) name = trade;
        HomeCompanyHeader.Visibility = string.IsNullOrWhiteSpace(name) ? Visibility.Collapsed : Visibility.Visible;
        HomeCompanyName.Text = name ?? "";
        HomeCompanyName.ToolTip = name;
        // الوصف الثانوي اختياري: الاسم المستقل سطر واحد مختصر، أما الاسم
        // التجاري والرقم الضريبي والفرع فيظهرون بخط ثانوي مكمل.
        var details = new List<string>();
        // Skips the trade name when it already serves as the headline. For example, a blank name
        // with trade name "A" shows "A" once and leaves it out of the details.
        if (!string.IsNullOrWhiteSpace(trade) && trade != name) details.Add(trade);
        if (!string.IsNullOrWhiteSpace(vat)) details.Add(UiLanguage.T("الرقم الضريبي: ", "VAT number: ") + vat);
        if (!string.IsNullOrWhiteSpace(branch)) details.Add(UiLanguage.T("الفرع: ", "Branch: ") + branch);
        // Joins the parts with a bullet separator. With only a VAT number and a branch, the line
        // reads "VAT number: … • Branch: …".
        HomeCompanyDetails.Text = string.Join("  •  ", details);
        HomeCompanyDetails.Visibility = details.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task LoadDashboardAsync()
    {
        // يمنع تداخل قراءتين تكتبان إلى الأدوات نفسها.
        await _dashboardGate.WaitAsync();
        try
        {
            // Skips the read when the window is not loaded.
            if (IsLoaded) await ReadDashboardAsync();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            App.Log(error);
        }
        finally { _dashboardGate.Release(); }
    }

    private async Task ReadDashboardAsync()
    {
        // A failure to read company identity is only logged, so the rest of the dashboard still
        // loads.
        try { await LoadHomeCompanyAsync(); }
        catch (Exception ex) { App.Log(ex); }
        RefreshFigureDrillHints();
        var dashboardChoices = ApplyDashboardChoices();
        bool shown(string key) => dashboardChoices(key);
        // Every flag except showBalances depends on the "sales.summary" choice, so turning that
        // choice off hides all operations tiles while account balances can still show.
        bool showOperations = shown("sales.summary");
        // Also needs the central runtime to report the "purchase-request-count-v1" capability.
        bool showPurchaseRequests = showOperations && (_currentUser.HasPermission("purchases.view") || _currentUser.HasPermission("purchases.manage")) && shown("ops.purchaseRequests") && CentralClientRuntime.Supports("purchase-request-count-v1");
        bool showTodayIncomeExpense = showOperations && _currentUser.HasPermission("dashboard.sales") && !CentralClientRuntime.IsRemote && shown("sales.transfer");
        // Because && binds tighter than ||, sales show either when today's income and expense are
        // shown, or when the user has dashboard.sales and at least one of the five sales keys is
        // chosen.
        bool showSales = showOperations && (showTodayIncomeExpense || _currentUser.HasPermission("dashboard.sales") && new[] { "sales.total", "sales.count", "sales.cash", "sales.card", "sales.returns" }.Any(shown));
        bool showProfit = showOperations && _currentUser.HasPermission("reports.profit") && shown("sales.profit");
        TodayProfitCard.Visibility = showProfit ? Visibility.Visible : Visibility.Collapsed;
        var showBalances = _currentUser.HasPermission("dashboard.balances") && shown("accounts");
        var showVariances = showOperations && (_currentUser.HasPermission("shifts.manage") || _currentUser.HasPermission("accounts.manage"));
        var showOperationsCards = showOperations && ((_currentUser.HasPermission("dashboard.operations") && new[] { "ops.purchases", "ops.expenses", "ops.lowstock" }.Any(shown)) || showProfit || showVariances);
        var showPulse = showOperations && !CentralClientRuntime.IsRemote && _currentUser.HasPermission("dashboard.sales") && _currentUser.HasPermission("sales.history.view");
        SalesSection.Visibility = showSales || showOperationsCards || showPurchaseRequests || showPulse ? Visibility.Visible : Visibility.Collapsed;
        AccountsHeader.Visibility = DashboardAccounts.Visibility = showBalances ? Visibility.Visible : Visibility.Collapsed;
        // This call is not awaited, so the rest of the read goes on while the pulse refreshes.
        RefreshTodayPulseAsync(showPulse);
        PendingShortageCard.Visibility = showVariances && shown("ops.shortage") ? Visibility.Visible : Visibility.Collapsed;
        PendingSurplusCard.Visibility = showVariances && shown("ops.surplus") ? Visibility.Visible : Visibility.Collapsed;

        if (showVariances)
        {
            // Queries variances only when at least one of the two cards is chosen, although both
            // card visibilities are already set above.
            if (shown("ops.shortage") || shown("ops.surplus"))
            {
            try
            {
                var pendingVariances = await _services.GetRequiredService<IShiftVarianceService>().GetPendingVariancesAsync();
                // Shortages are the negative differences summed and then negated. Differences of
                // -20 and -5 show 25, and a +10 counts toward surplus instead.
                ShowDashboardAmount(PendingShortageText, -pendingVariances.Where(x => x.Difference < 0).Sum(x => x.Difference));
                ShowDashboardAmount(PendingSurplusText, pendingVariances.Where(x => x.Difference > 0).Sum(x => x.Difference));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { App.Log(ex); DashboardUnavailable(PendingShortageText, PendingSurplusText); }
            }
        }

        if (showSales)
        {
            await LoadSalesFiguresAsync(shown);
            try
            {
                // A failure in the day strip is logged on its own and does not affect the sales
                // figures already loaded.
                await LoadDayBoardStripAsync();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { App.Log(ex); }
        }

        if (showPurchaseRequests && _currentUser.UserId is { } openRequestUser)
        {
            try
            {
                var openRequests = await _services.GetRequiredService<IDraftDocumentService>().OpenPurchaseRequestCountAsync(openRequestUser);
                int count = openRequests;
                // مجموع قيم الطلبات المفتوحة؛ تعذّر قراءته لا يمنع ظهور العدد.
                decimal? amount = null;
                // The open-request total is read straight from the local database, so remote
                // clients show only the count.
                if (!CentralClientRuntime.IsRemote)
                {
                    try
                    {
                        var grandTotals = await AppServices.Get<Persistence.PosDbContext>().PurchaseRequests
                            .AsNoTracking().Where(r => r.Status == DraftStatus.Open)
                            .Select(r => r.GrandTotal).ToListAsync();
                        amount = grandTotals.Sum();
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException) { App.Log(ex); }
                }
                // Shows the total when it could be read, otherwise the count. For example, three
                // open requests totalling 1500 show "1,500.00" with "3 open requests" underneath;
                // without a total, "3" appears and the detail is empty.
                OpenPurchaseRequestsText.Text = amount.HasValue ? $"{amount:N2} ⃁" : count.ToString("N0");
                OpenPurchaseRequestsDetail().Text = amount is null ? "" : UiLanguage.T($"{count:N0} طلب مفتوح", $"{count:N0} open requests");
                DashboardReadSucceeded(OpenPurchaseRequestsText);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { App.Log(ex); DashboardUnavailable(OpenPurchaseRequestsText); OpenPurchaseRequestsDetail().Text = ""; }
        }

        try
        {
            // The list gets no source when balances are hidden or when the read fails.
            DashboardAccounts.ItemsSource = showBalances
                ? await DashboardAccountsAsync()
                : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { App.Log(ex); DashboardAccounts.ItemsSource = null; }
        SelectedAccountsTotalButton.Content = UiLanguage.T("مجموع حسابات مختارة", "Total selected accounts");
        // Reads Items after ItemsSource is set, so an empty or cleared list always leaves the
        // button disabled.
        SelectedAccountsTotalButton.IsEnabled = DashboardAccounts.Items.OfType<DashboardAccountView>().Any(IsLiquidAccount);

        if (showOperationsCards)
        {
            DashboardSummary summary;
            try { summary = await _finance.GetDashboardSummaryAsync(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                App.Log(ex);
                // Clearing the cached summary makes TodayProfit_Click do nothing until a later
                // read succeeds.
                _lastDashboardSummary = null;
                DashboardUnavailable(TodayPurchasesText, PurchaseInvoiceCountText, TodayExpensesText, LowStockText, TodayProfitText);
                // This block is the last one, so returning here only skips filling the five tiles.
                return;
            }
            _lastDashboardSummary = summary;
            foreach (var tile in new[] { TodayPurchasesText, PurchaseInvoiceCountText, TodayExpensesText, LowStockText, TodayProfitText })
                DashboardReadSucceeded(tile);
            TodayPurchasesText.Text = $"{summary.TodayPurchases:N2} ⃁";
            PurchaseInvoiceCountText.Text = summary.TodayPurchaseInvoiceCount.ToString("N0");
            TodayExpensesText.Text = $"{summary.TodayExpenses:N2} ⃁";
            LowStockText.Text = summary.LowStockCount.ToString("N0");
            TodayProfitText.Text = $"{summary.TodayProfit:N2} ⃁";
            // Zero profit counts as success; only a negative profit turns red.
            TodayProfitText.SetResourceReference(TextBlock.ForegroundProperty, summary.TodayProfit >= 0 ? "Status.SuccessTextBrush" : "Status.ErrorTextBrush");
        }
    }

    private void TodayProfit_Click(object sender, RoutedEventArgs e)
    {
        if (!_currentUser.HasPermission("reports.profit"))
        {
            MessageBox.Show(UiLanguage.T("ليست لديك صلاحية عرض الأرباح.", "You do not have permission to view profits."));
            return;
        }
        // Returns silently when no summary has been read yet or the last read failed.
        if (_lastDashboardSummary is not { } summary) return;
        // The callback checks reports.view on its own, so a user can see the profit details but be
        // refused the full report.
        TodayProfitWindow.ShowDetails(this, summary, () =>
        {
            if (!_currentUser.HasPermission("reports.view"))
            {
                MessageBox.Show(UiLanguage.T("ليست لديك صلاحية عرض التقارير.", "You do not have permission to view reports."));
                return;
            }
            var reports = _services.GetRequiredService<ReportsWindow>();
            // Opens the profit and loss report limited to today.
            reports.Configure(ReportKind.ProfitAndLoss, "today");
            reports.Owner = this;
            reports.ShowDialog();
        });
    }
    private void OpenPurchases_Click(object sender, RoutedEventArgs e)
    {
        // Either the manage or the view purchases permission opens the window.
        if (!_currentUser.HasPermission("purchases.manage") && !_currentUser.HasPermission("purchases.view")) { MessageBox.Show("ليست لديك صلاحية المشتريات."); return; }
        var window = _services.GetRequiredService<PurchaseWindow>(); window.Owner = this; window.ShowDialog(); _ = LoadDashboardAsync();
    }
    private async void OpenFinance_Click(object sender, RoutedEventArgs e)
    {
        // Any of these three permissions opens the full finance window. Without them, only the
        // read-only control views are considered.
        if (!(_currentUser.HasPermission("accounts.manage") || _currentUser.HasPermission("vouchers.create") || _currentUser.HasPermission("transfers.create")))
        {
            if (!(_currentUser.HasPermission("finance.aging.view") || _currentUser.HasPermission("finance.bank.view") || _currentUser.HasPermission("finance.period.view")))
            {
                MessageBox.Show("ليست لديك صلاحية الحسابات أو السندات."); return;
            }
            var settings = _services.GetRequiredService<IApplicationSettingsService>();
            // The setting must be exactly the lowercase string "true"; a missing value or any
            // other text blocks access.
            if (await settings.GetAsync("Finance.ControlsEnabled") != "true")
            { MessageBox.Show(UiLanguage.T("أدوات الرقابة المالية غير مفعلة؛ راجع مسؤول الإعدادات.", "Financial controls are not enabled; contact the settings administrator.")); return; }
            // Users without the full finance permissions land on the aging view.
            new FinancialControlsWindow("aging") { Owner = this }.ShowDialog();
            return;
        }
        var window = _services.GetRequiredService<FinanceWindow>(); window.Owner = this; window.ShowDialog(); _ = LoadDashboardAsync();
    }
    private void OpenVoucherReceipt_Click(object sender, RoutedEventArgs e)
        => OpenFinanceVoucher(VoucherType.Receipt);
    private void OpenVoucherPayment_Click(object sender, RoutedEventArgs e)
        => OpenFinanceVoucher(VoucherType.Payment);
    private void OpenVoucherExpense_Click(object sender, RoutedEventArgs e)
        => OpenFinanceVoucher(VoucherType.Expense);

    private void OpenFinanceVoucher(VoucherType type)
    {
        // Any unlisted voucher type falls back to the general vouchers.create permission.
        var permission = type switch
        {
            VoucherType.Receipt => "vouchers.receipt.create",
            VoucherType.Payment => "vouchers.payment.create",
            VoucherType.Expense => "vouchers.expense.create",
            _ => "vouchers.create",
        };
        // The type-specific permission, the general vouchers.create permission or accounts.manage
        // each grants access on its own.
        if (!_currentUser.HasPermission(permission) && !_currentUser.HasPermission("vouchers.create") && !_currentUser.HasPermission("accounts.manage"))
        { MessageBox.Show(UiLanguage.T("ليست لديك صلاحية إنشاء هذا السند.", "Permission required for this voucher type.")); return; }
        var window = _services.GetRequiredService<FinanceWindow>();
        // Preselects the voucher type before the window opens, so the window starts on that type.
        window.ConfigureVoucherType(type);
        window.Owner = this;
        window.ShowDialog();
        _ = LoadDashboardAsync();
    }
    private void OpenShifts_Click(object sender, RoutedEventArgs e)
    {
        if (!_currentUser.HasPermission("shifts.manage")) { MessageBox.Show("ليست لديك صلاحية إدارة المناوبات."); return; }
        var window = _services.GetRequiredService<ShiftWindow>(); window.Owner = this; window.ShowDialog(); _ = LoadDashboardAsync();
    }

    private void OpenSalesHistory_Click(object sender, RoutedEventArgs e)
    {
        if (!_currentUser.HasPermission("sales.history.view")) { MessageBox.Show("ليست لديك صلاحية عرض الفواتير السابقة."); return; }
        var window = _services.GetRequiredService<SalesHistoryWindow>(); window.Owner = this; window.ShowDialog();
    }

    private void PendingShortage_Click(object sender, MouseButtonEventArgs e)
    {
        if (!_currentUser.HasPermission("shifts.manage"))
        { MessageBox.Show(UiLanguage.T("صلاحية إدارة المناوبات مطلوبة لمراجعة العجز.", "Permission required to review shortage.")); return; }
        // The shortage handler passes true and the surplus handler passes false; otherwise the two
        // handlers are the same.
        new ShiftVarianceWindow(_services.GetRequiredService<IShiftVarianceService>(), _services.GetRequiredService<IFinanceService>(), _currentUser, true) { Owner = this }.ShowDialog();
        _ = LoadDashboardAsync();
    }

    private void PendingSurplus_Click(object sender, MouseButtonEventArgs e)
    {
        if (!_currentUser.HasPermission("shifts.manage"))
        { MessageBox.Show(UiLanguage.T("صلاحية إدارة المناوبات مطلوبة لمراجعة الفائض.", "Permission required to review surplus.")); return; }
        new ShiftVarianceWindow(_services.GetRequiredService<IShiftVarianceService>(), _services.GetRequiredService<IFinanceService>(), _currentUser, false) { Owner = this }.ShowDialog();
        // The refresh runs after the variance window closes, so reviewed variances drop out of the
        // shortage and surplus totals.
        _ = LoadDashboardAsync();
    }
}
