/*
 * Drives the finance window. It loads accounts and partners, fills the voucher and transfer forms,
 * and sends finished vouchers and transfers to the finance service, or to the cashier voucher
 * service when running as a remote client. The constructor builds the permission-gated header
 * buttons, folds those tagged MoreTag into a drop-down, and hooks Loaded to fetch data and show
 * any unposted openings. LoadAsync refreshes the account lists, then calls ApplyVoucherDefaults
 * and LoadPartiesAsync, which set the party type, the counter account and the partner list, in
 * that order. Shared boolean flags make selection handlers do nothing while the code itself is
 * changing the form or a save is running.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Finance;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SELVOBEX.POS.Desktop;

public partial class FinanceWindow : Window
{
    /// <summary>
    /// Tag value that marks header buttons which InstallMoreMenu moves out of the header into the
    /// More drop-down.
    /// </summary>
    private const string MoreTag = "FinanceMore";
    /// <summary>
    /// The notice border now in the header panel, kept so a refresh can remove it before adding a
    /// new one; null when no notice is shown.
    /// </summary>
    private Border? _openingsNotice;
    private readonly IFinanceService _finance;
    private readonly IPartnerService _partners;
    private readonly ICurrentUser _user;
    /// <summary>
    /// True while a voucher save is running; it blocks a second save and cancels closing the
    /// window.
    /// </summary>
    private bool _voucherSaving;
    /// <summary>
    /// True for the whole of LoadAsync, so selection handlers fired by replacing ItemsSource lists
    /// do not reapply defaults or reload parties.
    /// </summary>
    private bool _loadingFinance;
    /// <summary>
    /// Set during ApplyVoucherDefaults so that setting PartyTypeBox there does not start
    /// PartyType_Changed's own reload.
    /// </summary>
    private bool _applyingVoucherDefaults;
    /// <summary>
    /// Guards LoadPartiesAsync against reentry and makes SaveVoucher_Click ignore clicks while
    /// partner lists load.
    /// </summary>
    private bool _loadingParties;
    /// <summary>
    /// Set when a save is tried without a voucher account, so the prompt uses the error brush until
    /// an account is picked or defaults are reapplied.
    /// </summary>
    private bool _voucherAccountRequired;
    /// <summary>
    /// Number returned by the last successful save in this window, used by the reprint button.
    /// </summary>
    private string? _lastVoucherNumber;
    /// <summary>
    /// Tab indexes into FinanceTabs, matching the tab order in the XAML: vouchers first, transfers
    /// second.
    /// </summary>
    internal const int VouchersPage = 0;
    internal const int TransfersPage = 1;
    /// <summary>
    /// Moves every header button tagged MoreTag into a collapsed panel and adds one More button
    /// whose menu lists those still visible. It collects only children present at call time, so it
    /// must run after all tagged buttons are added.
    /// </summary>
    private void InstallMoreMenu()
    {
        var sources = FinanceHeaderActions.Children.OfType<Button>().Where(x => Equals(x.Tag, MoreTag))
            .ToList();
        // With no tagged buttons the header is left unchanged and no More button is added.
        if (sources.Count == 0) return;
        // The source buttons stay in the tree, only collapsed, so their Click handlers and
        // permission settings keep working; menu items raise Click on them.
        var hidden = new StackPanel { Name = "FinanceMoreSources", Visibility = Visibility.Collapsed };
        foreach (var source in sources)
        {
            FinanceHeaderActions.Children.Remove(source);
            hidden.Children.Add(source);
        }
        var more = new Button
        {
            Name = "FinanceMoreButton",
            Content = T("أخرى ▾", "More ▾"),
            ToolTip = T("أعمار الذمم، والتسوية البنكية، والفترات، وفحص البيانات، وحسابات الموظفين، والأرصدة والرسوم والمالك",
                "Aging, bank reconciliation, periods, data check, employee accounts, openings, fees and owner")
        };
        FinanceHeaderActions.Children.Add(more);
        FinanceHeaderActions.Children.Add(hidden);
        // The More button shows only while at least one source is Visible. For example, if the
        // three control buttons stay Collapsed and no other tagged button was added, the More
        // button hides too.
        void UpdateMore() => more.Visibility = sources.Any(x => x.Visibility == Visibility.Visible)
            ? Visibility.Visible : Visibility.Collapsed;
        EventHandler changed = (_, _) => UpdateMore();
        // Source visibility can change after this runs, for example in the async Loaded checks, so
        // a value-changed listener on each button recomputes the More button.
        var visibility = DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(Button));
        foreach (var source in sources) visibility.AddValueChanged(source, changed);
        // The listeners are detached when the window closes, so the property descriptor no longer
        // refers to this window's handler.
        Closed += (_, _) =>
        {
            foreach (var source in sources) visibility.RemoveValueChanged(source, changed);
        };
        UpdateMore();
        more.Click += (_, _) =>
        {
            // The menu is rebuilt on every click so it reflects current visibility, and it takes
            // the window's flow direction so it lays out the same way as the window.
            var menu = new ContextMenu { PlacementTarget = more, Placement = PlacementMode.Bottom, FlowDirection = FlowDirection };
            foreach (var source in sources.Where(x => x.Visibility == Visibility.Visible))
            {
                var item = new MenuItem { Header = source.Content, Name = "FinanceMoreItem" + menu.Items.Count };
                // Choosing an item raises the source button's Click event, reusing whatever
                // handler was attached when the button was created.
                item.Click += (_, _) => source.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                menu.Items.Add(item);
            }
            // An empty menu is never opened.
            if (menu.Items.Count > 0) menu.IsOpen = true;
        };
    }

    // Openings not yet posted to the accounts: shown as a notice with a review action.
    private async Task ShowOpeningsNoticeAsync()
    {
        // Runs only locally, for a signed-in user with accounts.opening.manage. It can be called
        // repeatedly, and each call replaces any notice already shown.
        if (CentralClientRuntime.IsRemote || _user.UserId is not { } actor
            || !_user.HasPermission("accounts.opening.manage")) return;
        LegacyOpeningPreview preview;
        // A failure to read the openings is logged, and the header is left as it is.
        try { preview = await AppServices.Get<SELVOBEX.POS.Application.Finance.IFinanceAdministration>().LegacyOpeningsAsync(actor); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { App.Log(ex); return; }
        // The notice goes into the panel holding the header actions, which is the top StackPanel
        // of the window.
        if (FinanceHeaderActions.Parent is not Panel hostPanel) return;
        // The old notice is removed before the row check, so once approval leaves no rows the
        // notice simply disappears.
        if (_openingsNotice is not null) { hostPanel.Children.Remove(_openingsNotice); _openingsNotice = null; }
        if (preview.Rows.Count == 0) return;

        // Rows are split by Kind, and rows of any other kind are not counted in the text. Example:
        // two customer rows with openings 100 and 50.5 give "2 customers (150.50)", formatted N2
        // in the current culture.
        var customers = preview.Rows.Where(r => r.Kind == "Customer").ToList();
        var suppliers = preview.Rows.Where(r => r.Kind == "Supplier").ToList();
        var parts = new List<string>();
        if (customers.Count > 0)
            parts.Add(T($"{customers.Count} عميل ({customers.Sum(r => r.Opening):N2})",
                $"{customers.Count} customers ({customers.Sum(r => r.Opening):N2})"));
        if (suppliers.Count > 0)
            parts.Add(T($"{suppliers.Count} مورد ({suppliers.Sum(r => r.Opening):N2})",
                $"{suppliers.Count} suppliers ({suppliers.Sum(r => r.Opening):N2})"));
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Text = T("افتتاحيات غير مرحّلة إلى الحسابات: ",
                "Openings not yet posted to the accounts: ")
                + string.Join(T(" و", " and "), parts)
                + T(". لن تظهر في ذمم العملاء والموردين حتى تعتمدها مرة واحدة.",
                    ". They show in receivables and payables after a one-time approval.")
                + (preview.Matched ? "" : " " + UiLanguage.Pick(preview.Message))
        };
        var review = new Button
        {
            Name = "ReviewOpeningsButton",
            Content = T("مراجعة واعتماد", "Review and approve"),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // After the review dialog closes, accounts are reloaded and the notice is rebuilt, so
        // approved openings drop out of the counts.
        review.Click += async (_, _) =>
        {
            try
            {
                await LegacyOpeningReview.ShowAsync(this, AppServices.Get<SELVOBEX.POS.Application.Finance.IFinanceAdministration>(), actor);
                await LoadAsync();
                await ShowOpeningsNoticeAsync();
            }
            catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
        };
        var row = new DockPanel();
        // Docking the button to the right before adding the text lets the text fill the rest of
        // the width and wrap.
        DockPanel.SetDock(review, Dock.Right);
        row.Children.Add(review);
        row.Children.Add(text);
        _openingsNotice = new Border
        {
            Name = "OpeningsNotice",
            Child = row,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 247, 224)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(233, 185, 73)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 8, 0, 0)
        };
        hostPanel.Children.Add(_openingsNotice);
    }

    /// <summary>
    /// Opens the reports window preset to the partner aging summary, as a modal dialog over this
    /// window.
    /// </summary>
    private void FinanceReport_Click(object sender, RoutedEventArgs e)
    {
        var window = AppServices.Get<ReportsWindow>();
        window.Owner = this;
        window.Configure(ReportKind.PartnerAgingSummary);
        window.ShowDialog();
    }

    /// <summary>
    /// Returns the Arabic or English text for the current UI language; it is internal static so
    /// other code can reuse it.
    /// </summary>
    internal static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// All accounts from the last LoadAsync. The combo boxes hold filtered lists taken from it, and
    /// ReadVoucherInput looks up the counter account here.
    /// </summary>
    private IReadOnlyList<AccountItem> _accounts = Array.Empty<AccountItem>();

    /// <summary>
    /// Order matters here: every header button must be added before InstallMoreMenu collects those
    /// tagged MoreTag, and the Loaded handlers attached here fetch the openings notice and the
    /// account data.
    /// </summary>
    public FinanceWindow(IFinanceService finance, IPartnerService partners, ICurrentUser user)
    {
        InitializeComponent();
        _finance = finance; _partners = partners; _user = user;
        InstallFinancialControlActions();
        // The employee accounts button is tagged MoreTag and linked to accounts.employee.manage
        // through UiAccess, but it is only added locally for users with accounts.manage.
        var employeeButton = new Button { Content = T("حسابات الموظفين", "Employee accounts"), Tag = MoreTag };
        UiAccess.SetPermission(employeeButton, "accounts.employee.manage");
        if (!CentralClientRuntime.IsRemote && _user.HasPermission("accounts.manage"))
            FinanceHeaderActions.Children.Add(employeeButton);
        // Each dialog button reloads accounts after its dialog closes, so the lists reflect any
        // change made there.
        employeeButton.Click += async (_, _) =>
        {
            new EmployeeAccountsWindow { Owner = this }.ShowDialog();
            await LoadAsync();
        };
        // Review and cancel vouchers and transfers.
        if (!CentralClientRuntime.IsRemote)
        {
            var register = new Button { Content = T("إدارة السندات", "Manage vouchers") };
            // The voucher register button appears if the user holds any voucher, transfer or
            // owner-draw creation permission.
            if (new[] { "vouchers.create", "vouchers.receipt.create", "vouchers.payment.create", "vouchers.expense.create",
                "transfers.create", "finance.ownerDraw.create" }.Any(_user.HasPermission))
                FinanceHeaderActions.Children.Add(register);
            register.Click += async (_, _) =>
            {
                new VoucherRegisterWindow(false) { Owner = this }.ShowDialog();
                await LoadAsync();
            };
            // Opens FinanceSetupWindow with 0; the owner transfer buttons open the same window
            // with 2.
            var setup = new Button { Content = T("الأرصدة والرسوم والمالك", "Openings, fees and owner"), Tag = MoreTag };
            if (new[] { "accounts.opening.manage", "finance.cardFees.enable", "finance.cardFees.rate", "finance.ownerDraw.create" }
                .Any(_user.HasPermission))
                FinanceHeaderActions.Children.Add(setup);
            setup.Click += async (_, _) =>
            {
                new FinanceSetupWindow(0) { Owner = this }.ShowDialog();
                await LoadAsync();
            };
            // The transfer report and owner transfer buttons go into the transfers tab's panel;
            // the report is inserted first, above the From field.
            if (FromAccountBox.Parent is Panel transferPanel)
            {
                var report = new Button { Content = T("تقرير التحويلات", "Transfer report"), HorizontalAlignment = HorizontalAlignment.Left };
                UiAccess.SetPermission(report, "transfers.create");
                transferPanel.Children.Insert(0, report);
                report.Click += async (_, _) =>
                {
                    new VoucherRegisterWindow(true) { Owner = this }.ShowDialog();
                    await LoadAsync();
                };
                AddOwnerTransferButton(transferPanel);
            }
            // A second owner transfer button is added at the end of the voucher form's field
            // panel.
            if (VoucherAmountBox.Parent is Panel voucherActionPanel) AddOwnerTransferButton(voucherActionPanel);
        }
        InstallMoreMenu();
        Loaded += async (_, _) => await ShowOpeningsNoticeAsync();
        PrintVoucherCheck.Content = T("معاينة وطباعة السند بعد الحفظ", "Preview and print voucher after saving");
        LastVoucherPrintButton.Content = T("عرض آخر سند محفوظ / طباعته", "View / print last saved voucher");
        // Closing is refused while a save is running, so the awaited save can finish updating the
        // form.
        Closing += (_, e) => { if (_voucherSaving) e.Cancel = true; };
        // Only voucher types the user may create are listed, and the first allowed type is
        // selected.
        VoucherTypeBox.ItemsSource = new[]
        {
            new Option<VoucherType>(VoucherType.Receipt, T("سند قبض", "Receipt voucher")),
            new Option<VoucherType>(VoucherType.Payment, T("سند دفع", "Payment voucher")),
            new Option<VoucherType>(VoucherType.Expense, T("سند مصروف", "Expense voucher"))
        }.Where(x => CanCreateVoucher(x.Value)).ToArray();
        VoucherTypeBox.SelectedIndex = 0;
        // The party-type values are fixed Arabic strings that other methods compare literally;
        // only the display names are translated.
        PartyTypeBox.ItemsSource = new[]
        {
            new Option<string>("عميل", T("عميل", "Customer")),
            new Option<string>("مورد", T("مورد", "Supplier")),
            new Option<string>("جهة أخرى", T("جهة أخرى", "Other party"))
        };
        PartyTypeBox.SelectedIndex = 0;
        // If loading fails, the voucher form is disabled and the message shown, while the
        // transfers tab and header actions stay usable.
        Loaded += async (_, _) =>
        {
            try { await LoadAsync(); }
            catch (Exception ex)
            {
                VoucherForm.IsEnabled = false;
                MessageBox.Show(this, UiLanguage.Pick(ex.Message), T("تعذر تحميل السندات", "Unable to load vouchers"));
            }
        };
    }

    /// <summary>
    /// Rebinds every account box. Voucher accounts are cash, bank or card. Transfer accounts are
    /// the same types minus numbers 1201 and 2101. Defaults and the partner list are then
    /// reapplied, so earlier selections are reset.
    /// </summary>
    private async Task LoadAsync()
    {
        _loadingFinance = true;
        try
        {
            // Remote clients read accounts through the cashier voucher service for the current
            // user, which requires UserId to be set.
            _accounts = CentralClientRuntime.IsRemote
                ? await AppServices.Get<ICashierVoucherService>().ReadAccountsAsync(_user.UserId!.Value)
                : await _finance.GetAccountsAsync();
            VoucherAccountBox.ItemsSource = _accounts.Where(x => x.Type is AccountType.Cash or AccountType.Bank or AccountType.Card).ToList();
            // This first counter list is replaced by ApplyVoucherDefaults whenever a voucher type
            // is selected and accounts exist.
            CounterAccountBox.ItemsSource = _accounts.Where(x => !x.IsAutomaticStockAccount).ToList();
            var transferAccounts = _accounts.Where(x => x.Type is AccountType.Cash or AccountType.Bank or AccountType.Card
                && x.Number is not "1201" and not "2101").ToList();
            FromAccountBox.ItemsSource = transferAccounts;
            ToAccountBox.ItemsSource = transferAccounts;
            ApplyVoucherDefaults();
            await LoadPartiesAsync();
            // For remote users, or users without accounts.manage, an enabled employee binding
            // narrows voucher accounts to the bound cash, card and bank ids, with nothing
            // selected. This runs after the defaults, so the narrowing is what remains.
            if (CentralClientRuntime.IsRemote || !_user.HasPermission("accounts.manage"))
            {
                var binding = await EmployeeAccountUiState.ReadAsync();
                if (binding.Enabled)
                {
                    var allowed = _accounts.Where(a => a.Id == binding.Cash || a.Id == binding.Card || a.Id == binding.Bank).ToArray();
                    VoucherAccountBox.ItemsSource = allowed;
                    VoucherAccountBox.SelectedIndex = -1;
                }
            }
        }
        finally { _loadingFinance = false; }
    }

    /// <summary>
    /// Ignored before the window has loaded and during LoadAsync, which applies defaults itself.
    /// </summary>
    private async void VoucherType_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || _loadingFinance) return;
        try { ApplyVoucherDefaults(); await LoadPartiesAsync(); }
        catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
    }

    /// <summary>
    /// Resets the form for the selected voucher type: party type, voucher account, counter account
    /// list and default counter. It does nothing until accounts are loaded. Example: Payment
    /// selects the supplier party type, limits counters to non-cash, non-bank, non-card accounts,
    /// and preselects account 2101 if it exists.
    /// </summary>
    private void ApplyVoucherDefaults()
    {
        if (VoucherTypeBox.SelectedValue is not VoucherType type || _accounts.Count == 0) return;
        _applyingVoucherDefaults = true;
        try
        {
            // Setting PartyTypeBox raises PartyType_Changed, which returns early because of the
            // flag; callers run LoadPartiesAsync afterwards.
            PartyTypeBox.SelectedValue = type == VoucherType.Receipt ? "عميل" : type == VoucherType.Payment ? "مورد" : "جهة أخرى";
            // Expense vouchers stay on "other party", and remote clients cannot change the party
            // type at all.
            PartyTypeBox.IsEnabled = type != VoucherType.Expense && !CentralClientRuntime.IsRemote;
            // Clearing the voucher account forces an explicit choice each time the type changes.
            _voucherAccountRequired = false;
            VoucherAccountBox.SelectedIndex = -1;
            UpdateVoucherAccountPrompt();
            CounterAccountBox.ItemsSource = _accounts.Where(x => !x.IsAutomaticStockAccount
                && (type == VoucherType.Expense
                    ? x.Type == AccountType.Expense
                    : x.Type is not (AccountType.Cash or AccountType.Bank or AccountType.Card))).ToList();
            // Expense picks the first expense account in _accounts order. If the numbered account
            // is missing, the selection becomes null.
            CounterAccountBox.SelectedValue = type == VoucherType.Receipt
                ? _accounts.FirstOrDefault(x => x.Number == "1201")?.Id
                : type == VoucherType.Payment
                    ? _accounts.FirstOrDefault(x => x.Number == "2101")?.Id
                    : _accounts.FirstOrDefault(x => x.Type == AccountType.Expense)?.Id;
        }
        finally { _applyingVoucherDefaults = false; }
    }

    private void VoucherCustomer_Changed(object sender, SelectionChangedEventArgs e)
        => UpdateVoucherPartyHint();

    /// <summary>
    /// Keeps the party name box and the balance hint in step with the chosen partner, returning
    /// early if those named elements do not exist yet.
    /// </summary>
    private void UpdateVoucherPartyHint()
    {
        if (VoucherPartyBalanceHint is null || PartyBox is null) return;
        var type = PartyTypeBox.SelectedValue?.ToString();
        // The name can be typed only for other parties; for customers and suppliers it mirrors the
        // selected partner.
        PartyBox.IsReadOnly = type != "جهة أخرى";
        if (VoucherCustomerBox.SelectedItem is PartnerListItem party)
        {
            PartyBox.Text = party.Name;
            // A supplier's balance is explained with the supplier wording, and any other type with
            // the customer wording.
            VoucherPartyBalanceHint.Text = "ⓘ " + BalanceExplanation.PartyText(
                party.CurrentBalance, type == "مورد", UiLanguage.English);
            VoucherPartyBalanceHint.ToolTip = BalanceExplanation.PartyLegend(type == "مورد", UiLanguage.English);
        }
        else
        {
            // Typed text is kept for other parties and cleared otherwise, and a hint warns that a
            // typed name alone does not link the partner's account.
            if (type != "جهة أخرى") PartyBox.Clear();
            VoucherPartyBalanceHint.Text = type == "جهة أخرى" ? "" : T("اختر العميل أو المورد؛ كتابة الاسم وحدها لا تربط السند بحسابه.",
                "Select the customer or supplier; typing a name alone does not link their account.");
        }
    }

    /// <summary>
    /// Skipped during load and during ApplyVoucherDefaults, whose caller reloads parties
    /// afterwards.
    /// </summary>
    private async void PartyType_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || _loadingFinance || _applyingVoucherDefaults) return;
        try { await LoadPartiesAsync(); }
        catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
    }

    /// <summary>
    /// Loads active partners for the current party type and locks the counter account to match. A
    /// reentrant call returns at once. The form is disabled meanwhile and then restored to its
    /// earlier state, so a form disabled by a load failure stays disabled.
    /// </summary>
    private async Task LoadPartiesAsync()
    {
        if (_loadingParties) return;
        _loadingParties = true;
        var wasEnabled = VoucherForm.IsEnabled;
        VoucherForm.IsEnabled = false;
        try
        {
            var type = PartyTypeBox.SelectedValue?.ToString();
            VoucherCustomerBox.IsEnabled = type != "جهة أخرى";
            // Only page 1 of an unfiltered search, up to 200 entries, is fetched before inactive
            // partners are dropped, so the list can hold fewer than 200.
            VoucherCustomerBox.ItemsSource = type == "عميل"
                ? (await _partners.SearchCustomersAsync(null, 1, 200)).Where(x => x.IsActive).ToList()
                : type == "مورد" ? (await _partners.SearchSuppliersAsync(null, 1, 200)).Where(x => x.IsActive).ToList() : [];
            VoucherCustomerBox.SelectedIndex = -1;
            PartyBox.Clear();
            UpdateVoucherPartyHint();
            // A customer fixes the counter account to 1201 and a supplier to 2101, and the box is
            // disabled so it cannot be changed.
            var control = type == "عميل" ? "1201" : type == "مورد" ? "2101" : null;
            if (control is not null)
            {
                CounterAccountBox.SelectedValue = _accounts.FirstOrDefault(x => x.Number == control)?.Id;
                CounterAccountBox.IsEnabled = false;
            }
            else
            {
                CounterAccountBox.IsEnabled = true;
                // For other parties the box is unlocked. If it still holds 1201 or 2101 from the
                // previous party type, it moves to the first expense account; for example,
                // switching a receipt from customer to other party leaves an expense account
                // selected.
                var current = _accounts.FirstOrDefault(x => x.Id == CounterAccountBox.SelectedValue as Guid?)?.Number;
                if (current is "1201" or "2101")
                    CounterAccountBox.SelectedValue = _accounts.FirstOrDefault(x => !x.IsAutomaticStockAccount && x.Type == AccountType.Expense)?.Id;
            }
        }
        finally { _loadingParties = false; VoucherForm.IsEnabled = wasEnabled; }
    }

    /// <summary>
    /// Shows the vouchers tab with the given type. ApplyVoucherDefaults is called directly because
    /// VoucherType_Changed ignores changes made before the window has loaded.
    /// </summary>
    public void ConfigureVoucherType(VoucherType type)
    {
        FinanceTabs.SelectedIndex = VouchersPage;
        VoucherTypeBox.SelectedValue = type;
        ApplyVoucherDefaults();
    }

    /// <summary>
    /// A type may be created with the general vouchers.create or with its own permission; any type
    /// other than Receipt or Payment maps to the expense permission.
    /// </summary>
    private bool CanCreateVoucher(VoucherType type)
        => _user.HasPermission("vouchers.create") || _user.HasPermission(type switch
            {
                VoucherType.Receipt => "vouchers.receipt.create",
                VoucherType.Payment => "vouchers.payment.create",
                _ => "vouchers.expense.create"
            });

    /// <summary>
    /// Hides every tab except the given one and retitles the window; any index other than
    /// TransfersPage gets the vouchers title.
    /// </summary>
    internal void ConfigureSinglePage(int page)
    {
        for (var i = 0; i < FinanceTabs.Items.Count; i++)
            if (i != page) ((TabItem)FinanceTabs.Items[i]).Visibility = Visibility.Collapsed;
        FinanceTabs.SelectedIndex = page;
        Title = page == TransfersPage ? T("التحويل بين الحسابات", "Transfers between accounts") : T("السندات", "Vouchers");
    }

    /// <summary>
    /// Turns the window into a cashier voucher screen. Header actions are hidden, the subtitle is
    /// rewritten, other tabs are hidden, and the save, print option and reprint controls move into
    /// a toolbar docked below the scrolling form so they stay visible.
    /// </summary>
    internal void ConfigureVoucherOnly()
    {
        Title = T("سندات الكاشير", "Cashier vouchers");
        FinanceHeaderActions.Visibility = Visibility.Collapsed;
        VoucherAccountBox.DisplayMemberPath = CounterAccountBox.DisplayMemberPath = "Name";
        if (FinanceHeaderActions.Parent is Panel outer)
        {
            // The first two text blocks in the header panel are the title and subtitle from the
            // XAML.
            var labels = outer.Children.OfType<TextBlock>().ToArray();
            if (labels.Length > 0) labels[0].Text = T("السندات", "Vouchers");
            if (labels.Length > 1)
                labels[1].Text = T("الحسابات المخصصة لهذا الكاشير فقط؛ إدارة الحسابات والتحويلات من الرئيسي.",
                    "Only this cashier's assigned accounts. Account administration and transfers are managed on the primary.");
        }
        for (var i = 0; i < FinanceTabs.Items.Count; i++)
            if (i != VouchersPage) ((TabItem)FinanceTabs.Items[i]).Visibility = Visibility.Collapsed;
        FinanceTabs.SelectedIndex = VouchersPage;
        if (FinanceTabs.Items[VouchersPage] is not TabItem page) return;
        // The ScrollViewer is detached from the tab before joining the new DockPanel, because an
        // element can have only one logical parent.
        var scroller = page.Content as ScrollViewer;
        if (scroller is null) return;
        page.Content = null;
        var shell = new DockPanel();
        var toolbar = new WrapPanel { Margin = new Thickness(12, 8, 12, 0) };
        DockPanel.SetDock(toolbar, Dock.Bottom);
        shell.Children.Add(toolbar);
        // The toolbar is added first, with its bottom dock, so the scroller fills the remaining
        // space.
        shell.Children.Add(scroller);
        page.Content = shell;
        foreach (var action in new FrameworkElement[] { SaveVoucherButton, PrintVoucherCheck, LastVoucherPrintButton })
        {
            // Each control is removed from its current panel first, for the same single-parent
            // reason.
            if (action.Parent is Panel p) p.Children.Remove(action);
            action.Margin = new Thickness(4);
            toolbar.Children.Add(action);
        }
    }

    /// <summary>
    /// Validates, saves through the remote or local service, clears amount, description and
    /// reference, reloads, then previews or confirms. Clicks during a save or a load are ignored.
    /// </summary>
    private async void SaveVoucher_Click(object sender, RoutedEventArgs e)
    {
        if (_voucherSaving || _loadingFinance || _loadingParties) return;
        // A missing voucher account is caught before any saving state is set: the prompt turns to
        // the error brush and the drop-down opens, with nothing saved.
        if (VoucherTypeBox.SelectedValue is VoucherType selectedType && CanCreateVoucher(selectedType)
            && _user.UserId.HasValue && VoucherAccountBox.SelectedItem is not AccountItem)
        {
            _voucherAccountRequired = true;
            UpdateVoucherAccountPrompt();
            VoucherAccountBox.BringIntoView();
            VoucherAccountBox.Focus();
            VoucherAccountBox.IsDropDownOpen = true;
            return;
        }
        // The form and button stay disabled until the finally block, whichever path is taken.
        _voucherSaving = true;
        VoucherForm.IsEnabled = false;
        SaveVoucherButton.IsEnabled = false;
        var saved = false;
        try
        {
            // Permission is checked again here against the chosen type.
            var type = VoucherTypeBox.SelectedValue is VoucherType selected ? selected : VoucherType.Receipt;
            var permission = type switch
            {
                VoucherType.Receipt => "vouchers.receipt.create",
                VoucherType.Payment => "vouchers.payment.create",
                VoucherType.Expense => "vouchers.expense.create",
                _ => "vouchers.create"
            };
            if (!_user.HasPermission(permission) && !_user.HasPermission("vouchers.create"))
                throw new UnauthorizedAccessException("ليست لديك صلاحية إنشاء هذا السند (" + permission + ").");
            // Without a user id the method returns with no save and no message.
            if (_user.UserId is not { } actor) return;
            var input = ReadVoucherInput(type);
            var number = CentralClientRuntime.IsRemote
                ? await AppServices.Get<ICashierVoucherService>().CreateAsync(input, actor)
                : await _finance.CreateVoucherAsync(input, actor);
            // From here on the voucher exists, so an error from reloading or printing is reported
            // as a display failure, not a failed save.
            saved = true;
            _lastVoucherNumber = number;
            LastVoucherPrintButton.Visibility = Visibility.Visible;
            // Only these three fields are cleared here; the reload that follows resets accounts
            // and party selections.
            VoucherAmountBox.Clear(); VoucherDescriptionBox.Clear(); VoucherReferenceBox.Clear();
            await LoadAsync();
            if (PrintVoucherCheck.IsChecked == true)
                await VoucherPrinter.ShowAsync(this, number);
            else
                MessageBox.Show(this, T("تم حفظ السند والقيد المتوازن برقم " + number, "Voucher and balanced posting saved: " + number));
        }
        catch (Exception ex)
        {
            // The inner exception's message is shown when there is one.
            MessageBox.Show(this, (saved ? T("السند محفوظ؛ تعذر إكمال العرض أو الطباعة. يمكنك فتح آخر سند دون إعادة الحفظ.\n", "Voucher saved; preview or printing failed. Open the last voucher without saving again.\n") : "")
                + UiLanguage.Pick(ex.InnerException?.Message ?? ex.Message), saved ? T("السند محفوظ", "Voucher saved") : T("تعذر حفظ السند", "Unable to save voucher"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _voucherSaving = false; VoucherForm.IsEnabled = true; SaveVoucherButton.IsEnabled = true; }
    }

    /// <summary>
    /// Clears the required flag once an account is chosen and shows that account's balance
    /// explanation.
    /// </summary>
    private void VoucherAccount_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (VoucherAccountBalanceHint is null) return;
        if (VoucherAccountBox.SelectedItem is AccountItem) _voucherAccountRequired = false;
        UpdateVoucherAccountPrompt();
        // Balances are shown locally, or remotely to users with accounts.manage or
        // dashboard.balances; others see a fixed notice instead. Example: a cash account with
        // balance 1500 shows its meaning text followed by ": 1,500.00 SAR" in English.
        VoucherAccountBalanceHint.Text = !CentralClientRuntime.IsRemote || _user.HasPermission("accounts.manage") || _user.HasPermission("dashboard.balances")
            ? VoucherAccountBox.SelectedItem is AccountItem account
                ? "ⓘ " + BalanceExplanation.AccountMeaning(account.Type, account.Balance, UiLanguage.English)
                  + $": {account.Balance:N2} {T("ريال", "SAR")}"
                : ""
            : T("حسابات القبض والدفع المخصصة لك فقط؛ عرض الرصيد يحتاج صلاحية مستقلة.",
                "Only your assigned receipt and payment accounts. Viewing balances needs separate permission.");
    }

    /// <summary>
    /// Prompt text for each type; it is also the exception message in ReadVoucherInput when no
    /// account is chosen.
    /// </summary>
    private static string VoucherAccountPrompt(VoucherType type) => type switch
    {
        VoucherType.Receipt => T("اختر حساب القبض.", "Select the receipt account."),
        VoucherType.Payment => T("اختر حساب الدفع.", "Select the payment account."),
        _ => T("اختر حساب الصرف.", "Select the disbursement account.")
    };

    /// <summary>
    /// Relabels the voucher account field for the type. The prompt shows while no account is
    /// selected: in the error brush after a failed save, otherwise in the theme's muted brush.
    /// </summary>
    private void UpdateVoucherAccountPrompt()
    {
        if (VoucherAccountRequiredHint is null || VoucherAccountLabel is null) return;
        var type = VoucherTypeBox.SelectedValue is VoucherType selected ? selected : VoucherType.Receipt;
        VoucherAccountLabel.Text = type switch
        {
            VoucherType.Receipt => T("حساب القبض", "Receipt account"),
            VoucherType.Payment => T("حساب الدفع", "Payment account"),
            _ => T("حساب الصرف", "Disbursement account")
        };
        VoucherAccountRequiredHint.Text = VoucherAccountPrompt(type);
        VoucherAccountRequiredHint.Visibility = VoucherAccountBox.SelectedItem is AccountItem
            ? Visibility.Collapsed : Visibility.Visible;
        if (_voucherAccountRequired)
        {
            VoucherAccountRequiredHint.Foreground = ThemeBrushes.Error;
        }
        else VoucherAccountRequiredHint.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
    }

    /// <summary>
    /// Reprints by number without saving again; it does nothing before the first save in this
    /// window.
    /// </summary>
    private async void PrintLastVoucher_Click(object sender, RoutedEventArgs e)
    {
        if (_lastVoucherNumber is null) return;
        try { await VoucherPrinter.ShowAsync(this, _lastVoucherNumber); }
        catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
    }

    /// <summary>
    /// Builds the voucher request from the form, throwing InvalidOperationException with a message
    /// for the user when a field is missing or invalid.
    /// </summary>
    private VoucherInput ReadVoucherInput(VoucherType type)
    {
        if (VoucherAccountBox.SelectedValue is not Guid accountId)
            throw new InvalidOperationException(VoucherAccountPrompt(type));
        if (CounterAccountBox.SelectedValue is not Guid counterId) throw new InvalidOperationException(T("اختر الحساب المقابل.", "Select the counter account."));
        if (!TryAmount(VoucherAmountBox.Text, out var amount)) throw new InvalidOperationException(T("المبلغ غير صحيح.", "Invalid amount."));
        var partyType = PartyTypeBox.SelectedValue?.ToString();
        var party = VoucherCustomerBox.SelectedItem as PartnerListItem;
        // Single expects the counter id exactly once in _accounts, which holds because the counter
        // box is filled from that list.
        var counter = _accounts.Single(x => x.Id == counterId);
        // Customer and supplier party types need a selected partner, an Asset counter needs a
        // customer, and a Liability counter needs a supplier. Example: a supplier voucher with an
        // Asset counter account is rejected.
        if ((partyType != "جهة أخرى" && party is null)
            || counter.Type == AccountType.Asset && partyType != "عميل"
            || counter.Type == AccountType.Supplier && partyType != "مورد")
            throw new InvalidOperationException(T("اختر العميل أو المورد الذي تم القبض منه أو الدفع له.",
                "Select the customer or supplier receiving or making this payment."));
        // The party name comes from the selected partner, or else from the typed text. The partner
        // id goes to the customer or supplier slot by party type, with the other slot null, and
        // the last argument is always false.
        return new(type, accountId, counterId, amount, party?.Name ?? PartyBox.Text, VoucherDescriptionBox.Text,
            VoucherReferenceBox.Text, partyType == "عميل" ? party?.Id : null, partyType == "مورد" ? party?.Id : null, false);
    }

    /// <summary>
    /// Checks permission, both accounts and the amount, then transfers through the local finance
    /// service and reloads; any error is shown in a message box.
    /// </summary>
    private async void Transfer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!_user.HasPermission("transfers.create")) throw new UnauthorizedAccessException("ليست لديك صلاحية التحويل.");
            if (_user.UserId is not { } actor || FromAccountBox.SelectedValue is not Guid from
                || ToAccountBox.SelectedValue is not Guid to) throw new InvalidOperationException("اختر الحسابين.");
            if (!TryAmount(TransferAmountBox.Text, out var amount)) throw new InvalidOperationException("المبلغ غير صحيح.");
            var number = await _finance.TransferAsync(new(from, to, amount, TransferNotesBox.Text), actor);
            await LoadAsync();
            MessageBox.Show("تم التحويل بنجاح " + number);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "تعذر التحويل"); }
    }

    /// <summary>
    /// Parses with the current culture first and then the invariant culture. Zero or negative
    /// values return false even when the text parses, for example "0".
    /// </summary>
    private static bool TryAmount(string text, out decimal value)
        => (decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out value)
            || decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value)) && value > 0;

    // Control windows: permission gated and hidden outright when the feature is off.
    private void InstallFinancialControlActions()
    {
        // Runs only locally. The aging, bank and period buttons start collapsed and become visible
        // on load only if Finance.ControlsEnabled reads "true" and the user has the permission; a
        // failed settings read keeps them hidden. Every button here is tagged MoreTag and ends up
        // in the More menu.
        if (CentralClientRuntime.IsRemote) return;
        InstallInstallmentRegisterAction();
        foreach (var (mode, permission, arabic, english) in new[]
        {
            ("aging", "finance.aging.view", "أعمار الذمم", "Aging"),
            ("bank", "finance.bank.view", "التسوية البنكية", "Bank reconciliation"),
            ("period", "finance.period.view", "الفترات المحاسبية", "Accounting periods")
        })
        {
            var button = new Button { Content = T(arabic, english), Visibility = Visibility.Collapsed, Tag = MoreTag };
            UiAccess.SetPermission(button, permission);
            FinanceHeaderActions.Children.Add(button);
            button.Click += (_, _) => new FinancialControlsWindow(mode) { Owner = this }.ShowDialog();
            // One Loaded handler is attached per button, and each reads the setting on its own.
            Loaded += async (_, _) =>
            {
                try
                {
                    button.Visibility = await AppServices.Get<IApplicationSettingsService>().GetAsync("Finance.ControlsEnabled") == "true"
                        && _user.HasPermission(permission) ? Visibility.Visible : Visibility.Collapsed;
                }
                catch { button.Visibility = Visibility.Collapsed; }
            };
        }
        // The consistency check button's visibility is set once, here, from
        // ConsistencyCheckWindow.Allowed.
        var check = new Button { Content = T("فحص سلامة البيانات", "Data consistency check"),
            Visibility = ConsistencyCheckWindow.Allowed(_user) ? Visibility.Visible : Visibility.Collapsed, Tag = MoreTag };
        check.Click += (_, _) => new ConsistencyCheckWindow { Owner = this }.ShowDialog();
        FinanceHeaderActions.Children.Add(check);
    }

    private void InstallInstallmentRegisterAction()
    {
        // The button is added only when InstallmentRegisterWindow.CanOpen allows this user.
        if (!InstallmentRegisterWindow.CanOpen(_user)) return;
        var button = new Button { Content = T("تسويات التقسيط", "Installment settlements"), Tag = MoreTag };
        UiAccess.SetPermission(button, "installments.settle");
        button.Click += (_, _) => InstallmentRegisterWindow.Open(this, _user);
        FinanceHeaderActions.Children.Add(button);
    }

    /// <summary>
    /// Adds an owner transfer button to the given panel; it opens FinanceSetupWindow with 2 and
    /// reloads afterwards. It is used for both the transfer panel and the voucher panel.
    /// </summary>
    private void AddOwnerTransferButton(Panel panel)
    {
        var transferToOwner = new Button { Content = T("تحويل إلى حساب المالك", "Transfer to owner"), HorizontalAlignment = HorizontalAlignment.Left };
        UiAccess.SetPermission(transferToOwner, "finance.ownerDraw.create");
        panel.Children.Add(transferToOwner);
        transferToOwner.Click += async (_, _) =>
        {
            new FinanceSetupWindow(2) { Owner = this }.ShowDialog();
            await LoadAsync();
        };
    }

    /// <summary>
    /// Display pair for the combo boxes, bound through DisplayMemberPath Name and SelectedValuePath
    /// Value.
    /// </summary>
    private sealed record Option<T>(T Value, string Name);
}
