/*
 * Shows a customer or supplier balance list with search, a net total and actions to open a
 * partner's statement or post a settlement voucher. The supplier flag chosen at construction
 * decides every service call, label, permission, voucher type and offset account. LoadAsync fills
 * the grid and total, and runs on first load, on Enter in the search box and on refresh. The
 * settle action fetches the account list, runs the modal SettleAsync dialog, and reloads the list
 * only when a voucher was actually posted.
 */
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Desktop;

internal sealed class PartnerBalancesWindow : Window
{
    /// <summary>
    /// Passes the Arabic and English text to UiLanguage.T, which returns the one to show.
    /// </summary>
    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal PartnerBalancesWindow(bool supplier)
    {
        Title = supplier ? T("أرصدة الموردين", "Supplier balances") : T("أرصدة العملاء", "Customer balances");
        Width = 960;
        Height = 680;
        MinWidth = 640;
        MinHeight = 440;
        // Caps the height at the desktop work area so the window does not run past the visible
        // screen.
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var partners = AppServices.Get<IPartnerService>();
        var finance = AppServices.Get<IFinanceService>();
        var user = AppServices.Get<ICurrentUser>();
        var root = new DockPanel { Margin = new Thickness(20) };
        Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = Title, Style = (Style)FindResource("Ui.Heading"), FontWeight = FontWeights.Bold });
        header.Children.Add(new TextBlock { Text = "ⓘ " + BalanceExplanation.PartyLegend(supplier, UiLanguage.English), TextWrapping = TextWrapping.Wrap });
        var search = new TextBox { ToolTip = T("بحث بالاسم أو الرقم أو الجوال ثم Enter", "Search name, number or mobile then Enter") };
        header.Children.Add(search);
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false };
        // The header is docked to the top and the actions to the bottom before the grid is added,
        // so the grid, as the last child, fills the space left between them.
        root.Children.Add(grid);
        // Name gets two star shares and the other columns one each; only the balance column uses
        // the N2 number format.
        foreach (var (header2, path) in new[] { (T("الرقم", "Number"), "Number"), (T("الاسم", "Name"), "Name"), (T("الجوال", "Mobile"), "Mobile"), (T("الرصيد", "Balance"), "CurrentBalance") })
        {
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header2,
                Binding = new System.Windows.Data.Binding(path) { StringFormat = path == "CurrentBalance" ? "N2" : null },
                Width = new DataGridLength(path == "Name" ? 2 : 1, DataGridLengthUnitType.Star)
            });
        }
        // Binds the same CurrentBalance a second time, but through a converter that turns the
        // signed amount into text for customers or suppliers.
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = T("توضيح الرصيد ⓘ", "Balance meaning ⓘ"),
            Binding = new System.Windows.Data.Binding("CurrentBalance") { Converter = new PartyBalanceMeaningConverter(supplier) },
            Width = new DataGridLength(210)
        });
        // Uses a different key for the supplier grid and the customer grid.
        ReportColumnOrder.Track(grid, supplier ? "balances.suppliers" : "balances.customers");
        var summary = new TextBlock { Margin = new Thickness(8) };
        actions.Children.Add(summary);
        // Asks for pages of 200 with the current search text until a page comes back short. For
        // example, 450 matches give pages of 200, 200 and 50, then stop; exactly 400 matches need
        // a third, empty page. On an error, a message is shown and the grid and total keep their
        // previous values.
        async Task LoadAsync()
        {
            try
            {
                var all = new List<PartnerListItem>();
                var page = 1;
                while (true)
                {
                    var part = supplier ? await partners.SearchSuppliersAsync(search.Text, page, 200) : await partners.SearchCustomersAsync(search.Text, page, 200);
                    all.AddRange(part);
                    if (part.Count < 200) break;
                    page++;
                }
                grid.ItemsSource = all;
                // Sums the signed balances, so positive and negative amounts cancel; an empty
                // result shows 0.00.
                summary.Text = T("صافي الأرصدة: ", "Net balances: ") + all.Sum(x => x.CurrentBalance).ToString("N2");
            }
            catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
        }
        var refresh = new Button { Content = T("بحث / تحديث", "Search / refresh") };
        refresh.Click += async (_, _) => await LoadAsync();
        actions.Children.Add(refresh);
        var statement = new Button { Content = T("كشف الحساب", "Statement") };
        statement.Click += async (_, _) =>
        {
            if (grid.SelectedItem is not PartnerListItem p) { MessageBox.Show(this, T("اختر العميل أو المورد أولًا.", "Select a customer or supplier first.")); return; }
            try
            {
                var document = AppServices.Get<IDocumentService>();
                var rows = await document.PartnerStatementAsync(supplier, p.Id);
                var title = Title + " — " + p.Name;
                // ShowDialog blocks here until the statement window is closed.
                new LedgerWindow(title, rows, supplier) { Owner = this }.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
        };
        actions.Children.Add(statement);
        // Hidden when the user lacks permission; the save handler checks the permission again
        // before posting.
        var settle = new Button { Content = supplier ? T("سند دفع للمورد", "Pay supplier") : T("سند قبض من العميل", "Collect from customer"), Visibility = CanSettle(user, supplier) ? Visibility.Visible : Visibility.Collapsed };
        actions.Children.Add(settle);
        settle.Click += async (_, _) =>
        {
            if (grid.SelectedItem is not PartnerListItem party) { MessageBox.Show(this, T("اختر العميل أو المورد أولًا.", "Select a customer or supplier first.")); return; }
            try
            {
                // Fetches the accounts on every click, so the dialog choices and the offset lookup
                // use the current list.
                var accounts = await finance.GetAccountsAsync();
                var posted = await SettleAsync(supplier, party, accounts, finance, user);
                // Reloads only after a successful post, so the grid and net total show the settled
                // balance.
                if (posted) await LoadAsync();
            }
            catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
        };
        search.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await LoadAsync(); };
        // The window's first load fills the list with an empty search.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Builds and shows a modal voucher dialog. It returns true only when a voucher was posted, and
    /// then offers preview and printing.
    /// </summary>
    private async Task<bool> SettleAsync(bool supplier, PartnerListItem party, IReadOnlyList<AccountItem> accounts, IFinanceService finance, ICurrentUser user)
    {
        var window = new Window
        {
            Title = supplier ? T("سند دفع", "Payment voucher") : T("سند قبض", "Receipt voucher"),
            Width = 500,
            Height = 520,
            MinHeight = 400,
            MaxHeight = SystemParameters.WorkArea.Height,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var root = new DockPanel { Margin = new Thickness(20) };
        window.Content = root;
        var save = new Button { Content = T("اعتماد السند", "Post voucher") };
        DockPanel.SetDock(save, Dock.Bottom);
        root.Children.Add(save);
        var panel = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(new TextBlock { Text = party.Name + "\n" + BalanceExplanation.PartyText(party.CurrentBalance, supplier, UiLanguage.English), FontSize = 19, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = T("تسوية رصيد فقط: لا تُصدر فاتورة جديدة ولا تحتسب ضريبة مرة أخرى.", "Balance settlement only: no new invoice or duplicate VAT."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) });
        panel.Children.Add(new TextBlock { Text = T("حساب القبض أو الدفع", "Settlement account") });
        // Lists only cash, bank and card accounts, the ones the service takes for a settle-only
        // voucher. SelectedIndex -1 with IsSynchronizedWithCurrentItem false starts with nothing
        // selected, so the user must pick an account.
        var account = new ComboBox { ItemsSource = accounts.Where(x => x.Type is AccountType.Cash or AccountType.Bank or AccountType.Card).ToList(), DisplayMemberPath = nameof(AccountItem.Name), SelectedValuePath = nameof(AccountItem.Id), IsSynchronizedWithCurrentItem = false, SelectedIndex = -1 };
        panel.Children.Add(account);
        var accountBalance = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
        panel.Children.Add(accountBalance);
        account.SelectionChanged += (_, _) => accountBalance.Text = account.SelectedItem is AccountItem a ? "ⓘ " + BalanceExplanation.AccountMeaning(a.Type, a.Balance, UiLanguage.English) + $": {a.Balance:N2}" : "";
        panel.Children.Add(new TextBlock { Text = T("المبلغ (حتى الرصيد المستحق)", "Amount (up to the outstanding balance)") });
        // Proposes the party balance, floored at zero. A balance of 120 gives "120.00", while
        // -35.5 gives "0.00", which the positive-amount check then rejects.
        var amount = new TextBox { Text = Math.Max(0, party.CurrentBalance).ToString("0.00") };
        NumericTouchInput.Mark(amount);
        panel.Children.Add(amount);
        panel.Children.Add(new TextBlock { Text = T("البيان", "Description") });
        var reason = new TextBox { Text = T("تسوية رصيد — ", "Balance settlement — ") + party.Name };
        panel.Children.Add(reason);
        panel.Children.Add(new TextBlock { Text = T("مرجع الفاتورة أو التحويل (اختياري)", "Invoice or transfer reference (optional)") });
        var reference = new TextBox();
        panel.Children.Add(reference);
        var printAfterSave = new CheckBox
        {
            Content = T("معاينة وطباعة السند بعد الحفظ", "Preview and print voucher after saving"),
            Margin = new Thickness(0, 12, 0, 6)
        };
        panel.Children.Add(printAfterSave);
        // The Closing handler and the save handler share these flags; savedNumber stays null until
        // the service returns a voucher number.
        var busy = false;
        string? savedNumber = null;
        // Stops the dialog from closing while a post is running.
        window.Closing += (_, e) => { if (busy) e.Cancel = true; };
        save.Click += async (_, _) =>
        {
            // Ignores repeat clicks during a post or after a voucher has been saved, so one dialog
            // never posts twice.
            if (busy || savedNumber is not null) return;
            try
            {
                // A missing user id stops the post before any other check.
                var actor = user.UserId ?? throw new UnauthorizedAccessException(T("لا توجد صلاحية السندات.", "No voucher permission."));
                if (!CanSettle(user, supplier)) throw new UnauthorizedAccessException(T("لا توجد صلاحية السندات.", "No voucher permission."));
                // Parses the amount with decimal.TryParse using the current culture. An account
                // must be selected and the amount must be greater than zero.
                if (account.SelectedValue is not Guid accountId || !decimal.TryParse(amount.Text, out var value) || value <= 0)
                    throw new ArgumentException(T("اختر حسابًا وأدخل مبلغًا موجبًا.", "Select an account and a positive amount."));
                // Picks the offset account by a fixed number, one for suppliers and another for
                // customers. Single throws unless exactly one account matches, and the catch shows
                // that error.
                var offset = accounts.Single(x => x.Number == (supplier ? "2101" : "1201"));
                busy = true;
                save.IsEnabled = false;
                // Sends the party id as the customer for receipts or as the supplier for payments,
                // leaving the other one null.
                var number = await finance.CreateVoucherAsync(new VoucherInput(supplier ? VoucherType.Payment : VoucherType.Receipt, accountId, offset.Id, value,
                    party.Name, reason.Text, reference.Text, supplier ? null : party.Id, supplier ? party.Id : null, true), actor);
                savedNumber = number;
                // Clears busy before setting DialogResult, because setting it closes the window
                // and raises Closing, which would cancel while busy.
                busy = false;
                window.DialogResult = true;
            }
            catch (Exception ex) { MessageBox.Show(window, UiLanguage.Pick(ex.Message)); }
            finally { busy = false; save.IsEnabled = true; }
        };
        var posted = window.ShowDialog() == true;
        // Previews only after a successful post with the box ticked. A printing failure is
        // reported, but the method still returns true because the voucher is saved.
        if (posted && savedNumber is not null && printAfterSave.IsChecked == true)
        {
            try { await VoucherPrinter.ShowAsync(this, savedNumber); }
            catch (Exception ex) { MessageBox.Show(this, T("السند محفوظ؛ تعذرت المعاينة أو الطباعة: ", "Voucher saved; preview or printing failed: ") + UiLanguage.Pick(ex.Message)); }
        }
        return posted;
    }

    /// <summary>
    /// Either the general voucher permission or the permission for this voucher type is enough.
    /// </summary>
    private static bool CanSettle(ICurrentUser user, bool supplier) =>
        user.HasPermission("vouchers.create") || user.HasPermission(supplier ? "vouchers.payment.create" : "vouchers.receipt.create");
}
