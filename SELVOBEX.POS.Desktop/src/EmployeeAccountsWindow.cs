/*
 * Builds a three-tab window for assigning employees their accounts, verifying each assigned cash
 * drawer once, and switching account allocation on or off. LoadAsync reads the setup, the accounts
 * and the devices, then refills every list; the shared fields setup and accounts feed all later
 * filtering and validation. The form's choice handlers (SelectEmployee, ApplyBindingChoices,
 * BindingSummary) chain into each other, and the loadingChoices flag stops them from re-entering
 * while lists are being rebuilt. Every button runs through Run, which allows one action at a time,
 * locks the tabs, and shows any exception message in the status line. Each save, verification or
 * toggle reloads everything so that the lists and the requirement checks match the service again.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Desktop;

internal sealed class EmployeeAccountsWindow : Window
{
    private readonly IEmployeeAccountSetupService service;
    private readonly ICurrentUser user;
    private readonly CheckBox requireShift;
    private readonly Dictionary<SalePaymentAccess, CheckBox> paymentOptions = [];
    /// <summary>
    /// Starts empty so that handlers firing before the first load see no users, bindings or
    /// verified drawers.
    /// </summary>
    private EmployeeAccountSetup setup = new(false, [], [], [], []);
    private IReadOnlyList<AccountItem> accounts = [];
    private readonly CheckBox changeOpening;
    private readonly TextBlock openingInfo, bindingSummary;
    private readonly StackPanel openingPane, requirements;
    private readonly TabControl tabs;
    private readonly ComboBox verifyCash;
    /// <summary>
    /// Assigned inside EmployeesPane and ReviewPane, which the constructor calls, so both exist
    /// before any load or selection handler can touch them.
    /// </summary>
    private Button apply = null!, verify = null!;
    private readonly TextBlock status;
    private readonly DataGrid employees;
    private readonly ComboBox person, cash, card, clearing, bank, terminal;
    private readonly TextBox opening, reason;
    /// <summary>
    /// busy blocks overlapping actions and window closing; loadingChoices is true while item
    /// sources or selections are set in code, so the selection handlers return early instead of
    /// reacting to half-built lists.
    /// </summary>
    private bool busy, loadingChoices;

    /// <summary>
    /// Forwards a label's Arabic and English text to UiLanguage.T, so every visible string in the
    /// window is given in both languages.
    /// </summary>
    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// The controls are created before the panes are built, because the pane builders add them to
    /// layouts and attach their events.
    /// </summary>
    internal EmployeeAccountsWindow()
    {
        service = AppServices.Get<IEmployeeAccountSetupService>(); user = AppServices.Get<ICurrentUser>();
        requireShift = new CheckBox { Margin = new Thickness(4), IsChecked = true };
        changeOpening = new CheckBox { Margin = new Thickness(4) };
        openingInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
        bindingSummary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 8, 4, 8) };
        openingPane = new StackPanel(); requirements = new StackPanel(); tabs = new TabControl();
        verifyCash = Choice(); status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
        employees = Table(); person = Choice(); cash = Choice(); card = Choice(); clearing = Choice(); bank = Choice(); terminal = Choice();
        // The balance box starts read-only; it becomes editable only while the "post a different
        // opening balance" box is ticked.
        opening = new TextBox { Text = "0", FlowDirection = FlowDirection.LeftToRight, IsReadOnly = true }; reason = new TextBox { MaxLength = 500 };
        Title = T("تهيئة حسابات الموظفين", "Employee account setup"); Width = 1020; Height = 740; MinWidth = 720; MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        NumericTouchInput.SetMode(opening, "Decimal");
        var root = new DockPanel { Margin = new Thickness(10) }; TextBlock.SetFontSize(root, 12); Content = root;
        var top = new WrapPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(new TextBlock { Text = T("الصندوق يتبع الموظف، والفرع يتبع جهاز البيع.", "The drawer follows the employee, and the branch follows the sales device."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
        top.Children.Add(Action(T("تحديث", "Refresh"), LoadAsync));
        DockPanel.SetDock(status, Dock.Bottom);
        // Status is docked at the bottom and the tabs are added last, so the DockPanel gives the
        // tabs all the remaining space.
        root.Children.Add(status); root.Children.Add(tabs);
        tabs.Items.Add(new TabItem { Header = T("1 · ربط الموظفين", "1 · Assign employees"), Content = EmployeesPane() });
        tabs.Items.Add(new TabItem { Header = T("2 · اعتماد الصناديق", "2 · Verify drawers"), Content = new ScrollViewer { Content = openingPane, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(6) } });
        tabs.Items.Add(new TabItem { Header = T("3 · مراجعة وتفعيل", "3 · Review and enable"), Content = ReviewPane() });
        // The first load goes through Run, so a failed read shows in the status line instead of
        // being thrown from the event.
        Loaded += async (_, _) => await Run(LoadAsync);
        // Closing is refused while an action is still awaiting, so a save cannot be left half
        // applied.
        Closing += (_, e) => { if (busy) e.Cancel = true; };
    }

    private FrameworkElement EmployeesPane()
    {
        var panel = new DockPanel { Margin = new Thickness(6) };
        var content = new StackPanel();
        var scroll = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 330 };
        DockPanel.SetDock(scroll, Dock.Top);
        panel.Children.Add(scroll);
        content.Children.Add(new TextBlock { Text = T("اختر الموظف وحساباته. للمدير اختر «بدون تجميع» لاستخدام الشبكة الرئيسية. لبقية الموظفين ذوي المناوبات اختر حساب تجميع مستقلًا.", "Select the employee and their accounts. For shift work, choose a separate card clearing account."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
        var form = new WrapPanel(); content.Children.Add(form);
        foreach (var (title, box) in new[] { (T("الموظف *", "Employee *"), person), (T("صندوق النقد *", "Cash drawer *"), cash), (T("شبكة الموظف *", "Employee card *"), card), (T("وجهة الشبكة عند الإقفال", "Card destination at close"), clearing), (T("تحويل / بنك", "Transfer / bank"), bank), (T("الجهاز المسموح للموظف", "Employee's allowed device"), terminal) }) form.Children.Add(Field(title, box, 154));
        requireShift.Content = T("الوردية مطلوبة — إلغاؤها يحتاج صلاحية العمل دون وردية", "Shift required — disabling needs the independent no-shift permission");
        content.Children.Add(requireShift);
        var paymentsPanel = new WrapPanel { Margin = new Thickness(4) };
        paymentsPanel.Children.Add(new TextBlock { Text = T("طرق دفع البيع المسموحة", "Allowed sale payments"), Margin = new Thickness(4) });
        foreach (var (method, label) in new[] { (SalePaymentAccess.Cash, T("نقدي", "Cash")), (SalePaymentAccess.Card, T("شبكة", "Card")), (SalePaymentAccess.Transfer, T("تحويل", "Transfer")), (SalePaymentAccess.Mixed, T("مختلط", "Mixed")), (SalePaymentAccess.OnCredit, T("آجل (بصلاحية الآجل)", "Credit (requires credit permission)")) })
        {
            var box = new CheckBox { Content = label, Margin = new Thickness(8, 4, 8, 4) };
            paymentOptions.Add(method, box); paymentsPanel.Children.Add(box);
        }
        content.Children.Add(paymentsPanel);
        content.Children.Add(bindingSummary);
        // Changing the employee rebuilds the drawer and card lists and fills the form from that
        // employee's binding, if any.
        person.SelectionChanged += (_, _) => SelectEmployee();
        foreach (var box in new[] { cash, clearing, terminal }) box.SelectionChanged += (_, _) => BindingSummary();
        // Card, bank and shift changes go through ApplyBindingChoices, because they decide which
        // clearing accounts and payment methods are allowed; the other boxes only change the
        // summary text.
        card.SelectionChanged += (_, _) => ApplyBindingChoices();
        bank.SelectionChanged += (_, _) => ApplyBindingChoices();
        requireShift.Checked += (_, _) => ApplyBindingChoices();
        requireShift.Unchecked += (_, _) => ApplyBindingChoices();
        var actions = new WrapPanel(); content.Children.Add(actions);
        actions.Children.Add(Action(T("اختيار الحسابات الرئيسية", "Use main accounts"), () =>
        {
            // Looks for the active Cash account numbered 1001 and the active Network account
            // numbered 1003 in the loaded accounts.
            var mainCash = accounts.FirstOrDefault(a => a.IsActive && a.Number == "1001" && a.Type == AccountType.Cash);
            var mainCard = accounts.FirstOrDefault(a => a.IsActive && a.Number == "1003" && a.Type == AccountType.Card);
            var employeeId = Id(person);
            // Fails when no employee is chosen, when either account is missing, or when it is
            // absent from the filtered lists because another employee already holds it.
            if (employeeId is null || mainCash is null || mainCard is null ||
                !cash.Items.OfType<ChoiceItem>().Any(x => x.Id == mainCash.Id) ||
                !card.Items.OfType<ChoiceItem>().Any(x => x.Id == mainCard.Id))
                throw new InvalidOperationException(T("اختر موظفًا وتأكد أن الحسابات الرئيسية متاحة.", "Select an employee and check that main accounts are available."));
            Select(cash, mainCash.Id); Select(card, mainCard.Id);
            // The transfer account is optional: when no active account 1002 of type Transfer
            // exists, Select(null) picks the "No transfer bank" entry.
            Select(bank, accounts.FirstOrDefault(a => a.IsActive && a.Number == "1002" && a.Type == AccountType.Bank)?.Id);
            // Clearing is set to its null entry, which means direct settlement with no separate
            // card clearing account.
            Select(clearing, null); BindingSummary();
            return Task.CompletedTask;
        }));
        
        actions.Children.Add(Action(T("حفظ ربط المستخدم", "Save assignment"), async () =>
        {
            // Needs a signed-in user: a null UserId makes .Value throw, and Run shows the message.
            var updatedBy = user.UserId!.Value;
            await service.SaveBindingAsync(new(
                Id(person) ?? throw new ArgumentException(T("اختر المستخدم", "Select employee")),
                Id(cash) ?? throw new ArgumentException(T("اختر الصندوق", "Select drawer")),
                Id(card) ?? throw new ArgumentException(T("اختر الشبكة", "Select card account")),
                Id(clearing), Id(bank), Id(terminal), requireShift.IsChecked == true)
            {
                // ORs the ticked boxes into one flag value; for example, ticking Cash and Card
                // gives Cash | Card, and ticking nothing gives None.
                PaymentAccess = paymentOptions.Where(p => p.Value.IsChecked == true).Aggregate(SalePaymentAccess.None, (value, p) => value | p.Key)
            }, updatedBy);
            // Reloading refreshes the grid, the drawers waiting for verification and the readiness
            // checks, since a new binding can change all three.
            await LoadAsync();
        }));
        actions.Children.Add(Action(T("فك الربط بعد إخلاء الحسابات", "Remove cleared assignment"), async () =>
        {
            var userId = Id(person) ?? throw new ArgumentException(T("اختر المستخدم", "Select employee"));
            // The confirmation defaults to No, and any answer except Yes ends the action without
            // calling the service.
            if (MessageBox.Show(this, T("فك ربط المستخدم فقط؟ تبقى الحسابات وحركاتها وكل الإقفالات محفوظة.", "Remove this user assignment? Accounts, movements and saved closings remain preserved."), Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            await service.DeleteBindingAsync(userId, user.UserId!.Value); await LoadAsync();
        }));
        openingPane.Children.Add(new TextBlock { Text = T("اعتماد مرة واحدة لكل صندوق مخصص، حتى لو رصيده صفر. اعتمد الرصيد المسجل كما هو دون إضافته مرة ثانية. هذه المراجعة غير عدّ العهدة عند بداية كل وردية؛ فروق العدّ تحفظ للمراجعة دون تغيير الرصيد.", "Verify each assigned drawer once, including a zero balance. Verify the recorded amount without adding it again. This is separate from counting cash at each shift opening; count differences stay unposted for review."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 8, 4, 12) });
        openingPane.Children.Add(Field(T("الصندوق وحالة الاعتماد", "Drawer and verification status"), verifyCash, 450));
        openingPane.Children.Add(openingInfo);
        changeOpening.Content = T("تسجيل رصيد بداية مختلف بقيد محاسبي", "Post a different opening balance");
        // The option to post a different opening balance is only shown to users holding the
        // accounts.opening.manage permission.
        changeOpening.Visibility = user.HasPermission("accounts.opening.manage") ? Visibility.Visible : Visibility.Collapsed;
        openingPane.Children.Add(changeOpening);
        changeOpening.Checked += (_, _) => opening.IsReadOnly = false;
        // Unticking makes the box read-only again and puts back the book balance, so an edited
        // amount cannot be verified unless it is being posted.
        changeOpening.Unchecked += (_, _) => { opening.IsReadOnly = true; SetOpeningAmount(); };
        var openingActions = new WrapPanel(); openingPane.Children.Add(openingActions);
        openingActions.Children.Add(Field(T("الرصيد المعتمد", "Verified balance"), opening, 154));
        openingActions.Children.Add(Field(T("سبب المراجعة *", "Verification reason *"), reason, 420));
        openingPane.Children.Add(new TextBlock { Text = T("اعتماد نفس الرصيد لا يضيف قيدًا. الرصيد المختلف يرحّل الفرق فقط مقابل رأس مال افتتاح الصناديق بتاريخ اليوم، وبصلاحية أرصدة افتتاحية. لا يستخدم لتسوية عجز أو تغيير إقفال سابق.", "Verifying the same amount adds no ledger entry. A different amount posts only its difference against opening equity today and needs opening-balance permission. This is not a shortage adjustment or a way to change a saved closing."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 8, 4, 12) });
        verify = Action(T("اعتماد الصندوق مرة واحدة", "Verify drawer once"), async () =>
        {
            var id = Id(verifyCash) ?? throw new ArgumentException(T("اختر الصندوق", "Select drawer"));
            // Single expects the selected drawer to be in the accounts loaded by the last
            // LoadAsync.
            var account = accounts.Single(a => a.Id == id);
            // The text is parsed with the current culture, the same culture SetOpeningAmount uses
            // to format it, so the shown book balance reads back as the same number.
            if (!decimal.TryParse(opening.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount)) throw new ArgumentException(T("أدخل رصيدًا صحيحًا", "Enter a valid balance"));
            // When no new opening is being posted, the amount must equal the book balance; a
            // difference means the shown figure no longer matches the loaded account, so the user
            // must refresh.
            if (changeOpening.IsChecked != true && amount != account.Balance) throw new InvalidOperationException(T("حدث البيانات وأعد المراجعة.", "Refresh and review the balance again."));
            // For example, a book balance of 250.00 with 300.00 entered shows an opening
            // difference of 50.00 to post; equal amounts show that nothing is posted.
            var text = account.DisplayName + "\n" + T("الرصيد الحالي: ", "Current balance: ") + account.Balance.ToString("N2") + "\n" + T("الرصيد المعتمد: ", "Verified balance: ") + amount.ToString("N2") + "\n" + (amount == account.Balance ? T("اعتماد فقط؛ لا يضاف مبلغ أو قيد.", "Verification only; no amount or entry is added.") : T("فرق الافتتاح الذي سيرحّل: ", "Opening difference to post: ") + (amount - account.Balance).ToString("N2"));
            if (MessageBox.Show(this, text, Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // Sends the book balance the user saw, plus the new amount only when posting is
            // ticked; otherwise null asks for verification alone.
            await service.VerifyCashAsync(id, account.Balance, changeOpening.IsChecked == true ? amount : null, reason.Text, user.UserId!.Value);
            reason.Clear(); await LoadAsync();
        });
        openingPane.Children.Add(verify);
        verifyCash.SelectionChanged += (_, _) => OpeningSelection();

        foreach (var (title, path, width) in new[] { (T("الموظف", "Employee"), "Employee", 105.0), (T("الصندوق", "Drawer"), "Cash", 105.0), (T("الشبكة", "Card"), "Card", 105.0), (T("التجميع", "Clearing"), "Clearing", 105.0), (T("البنك", "Bank"), "Bank", 95.0), (T("الوردية", "Shift"), "Shift", 80.0) }) employees.Columns.Add(Column(title, path, width));
        panel.Children.Add(employees);
        // Clicking a grid row selects that employee in the person box; the person handler then
        // calls SelectEmployee, which sets the grid row while loadingChoices is true, so this
        // handler does not run again.
        employees.SelectionChanged += (_, _) =>
        {
            if (loadingChoices || employees.SelectedItem is not BindingRow row) return;
            var selectedEmployee = Id(person);
            if (selectedEmployee != row.Binding.UserId) { person.SelectedValue = row.Binding.UserId; return; }
            SelectEmployee();
        };
        employees.Columns.Add(Column(T("الجهاز / الفرع", "Device / branch"), "Device", 132));
        // Removes the fixed height Table sets, so the grid fills the dock space below the
        // scrolling form.
        employees.ClearValue(FrameworkElement.HeightProperty);
        return panel;
    }

    private FrameworkElement ReviewPane()
    {
        var panel = new StackPanel { Margin = new Thickness(6) };
        panel.Children.Add(new TextBlock { Text = T("متطلبات حقيقية من بيانات النظام. اختر المتطلب الناقص للانتقال إلى مكانه، ثم حدث القائمة. لن يعمل التخصيص قبل اكتمال المتطلبات وحفظ التفعيل.", "These checks use current system data. Select a missing requirement to open its step, then refresh. Allocation stays off until requirements are complete and activation is saved."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 8, 4, 12) });
        panel.Children.Add(requirements);
        apply = Action("", async () =>
        {
            // The button toggles: when allocation is on it turns it off, and when it is off it
            // turns it on.
            var enable = !setup.Enabled;
            // The confirmation text depends on the direction, and the default answer is No.
            if (MessageBox.Show(this, enable ? T("تفعيل التخصيص لمستخدمي العمليات في المنشأة، على الرئيسي والكاشيرات المصاحبة؟", "Enable allocation for all financial-operation users on the primary and companion cashiers?") : T("إيقاف التخصيص؟ يلزم إقفال المناوبات وإخلاء الحسابات المخصصة ومراجعة الفروق أولًا.", "Disable allocation? Close shifts, clear assigned accounts and review differences first."), Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            await service.SetEnabledAsync(enable, user.UserId!.Value);
            await LoadAsync();
        });
        panel.Children.Add(apply);
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private async Task LoadAsync()
    {
        // Remembers the selected employee so the selection can be restored after the lists are
        // replaced.
        var selectedUser = Id(person);
        var loadedSetup = await service.ReadAsync(user.UserId!.Value);
        var loadedAccounts = await AppServices.Get<IFinanceService>().GetAccountsAsync(false);
        var devices = await AppServices.Get<IWorkstationDirectory>().ReadAsync(user.UserId!.Value);
        // Both fields are replaced only after all three reads succeed, so a failed read leaves the
        // previous data in place.
        setup = loadedSetup; accounts = loadedAccounts;
        // Item sources are replaced under loadingChoices so the person and grid handlers stay
        // quiet; SelectEmployee is then called once after the flag is cleared.
        loadingChoices = true;
        person.ItemsSource = setup.Users.Select(u => new ChoiceItem(u.Id, u.Name)).ToArray();
        // The first entry has a null Id and stands for "no transfer bank"; the rest are all
        // Transfer accounts.
        bank.ItemsSource = new[] { new ChoiceItem(null, T("بدون بنك تحويل", "No transfer bank")) }.Concat(accounts.Where(a => a.Type == AccountType.Bank).Select(a => new ChoiceItem(a.Id, a.DisplayName))).ToArray();
        var primaryDevice = devices.Terminals.FirstOrDefault(t => t.IsPrimary);
        var primaryName = primaryDevice is null ? T("هذا الجهاز (محلي)", "This device (local)") : T("الرئيسي: ", "Primary: ") + primaryDevice.Name + " / " + primaryDevice.BranchName;
        // The null entry stands for the primary (or local) device; active companions are always
        // listed, while the primary device is listed by id only when some binding already refers
        // to it.
        terminal.ItemsSource = new[] { new ChoiceItem(null, primaryName) }.Concat(devices.Terminals.Where(t => t.IsActive && (!t.IsPrimary || setup.Bindings.Any(b => b.Binding.TerminalId == t.Id))).Select(t => new ChoiceItem(t.Id, (t.IsPrimary ? T("الرئيسي: ", "Primary: ") : T("مصاحب: ", "Companion: ")) + t.Name + " / " + t.BranchName))).ToArray();
        employees.ItemsSource = setup.Bindings.Select(b =>
        {
            // Shows "—" when an account id is null or not among the loaded accounts.
            string Name(Guid? id) => accounts.FirstOrDefault(a => a.Id == id)?.DisplayName ?? "—";
            var selection = b.Binding.TerminalId is null ? primaryName : devices.Terminals.FirstOrDefault(t => t.Id == b.Binding.TerminalId) is { } device ? device.Name + " / " + device.BranchName : "—";
            return new BindingRow(b.Binding, b.Employee, Name(b.Binding.CashAccountId), Name(b.Binding.CardAccountId), Name(b.Binding.CardSettlementAccountId), Name(b.Binding.BankAccountId), b.Binding.RequireShift ? T("مطلوبة", "Required") : T("عمل مباشر", "Direct work"), selection);
        }).ToArray();
        try
        {
            // Keeps the previous employee if still listed, otherwise the first bound employee,
            // otherwise the first user, otherwise no selection.
            person.SelectedValue = setup.Users.Any(u => u.Id == selectedUser) ? selectedUser : setup.Bindings.FirstOrDefault()?.Binding.UserId ?? setup.Users.FirstOrDefault()?.Id;
            // Selects the grid row of the chosen employee, or no row when that employee has no
            // binding.
            employees.SelectedItem = employees.ItemsSource.Cast<BindingRow>().FirstOrDefault(r => r.Binding.UserId == Id(person));
        }
        finally { loadingChoices = false; }
        SelectEmployee();
        var selectedCash = Id(verifyCash);
        var assigned = setup.Bindings.Select(b => b.Binding.CashAccountId).ToHashSet();
        // Lists only Cash accounts that some binding uses as its drawer; ordering by the verified
        // flag puts false first, so drawers still waiting for verification come at the top.
        var cashAccounts = accounts.Where(a => a.Type == AccountType.Cash && assigned.Contains(a.Id)).OrderBy(a => setup.InitializedCashAccounts.Contains(a.Id)).Select(a => new ChoiceItem(a.Id, a.DisplayName + " · " + (setup.InitializedCashAccounts.Contains(a.Id) ? T("معتمد", "Verified") : T("بانتظار الاعتماد", "Needs verification")))).ToArray();
        verifyCash.ItemsSource = cashAccounts;
        // Keeps the previous drawer when it is still listed, otherwise picks the first one.
        verifyCash.SelectedValue = cashAccounts.Any(x => x.Id == selectedCash) ? selectedCash : cashAccounts.FirstOrDefault()?.Id;
        // Called directly, because setting the same SelectedValue again may not raise
        // SelectionChanged, but the book balance may have changed.
        OpeningSelection();
        await LoadRequirementsAsync();
    }

    private async Task LoadRequirementsAsync()
    {
        // The readiness checks come from the service, so this list shows what the service thinks
        // is still missing, not what the form shows.
        var checks = await service.ReadinessAsync(user.UserId!.Value);
        requirements.Children.Clear();
        foreach (var check in checks)
        {
            var text = new TextBlock { Text = (check.Satisfied ? "✓ " : "○ ") + UiLanguage.Pick(check.Message), TextWrapping = TextWrapping.Wrap, Foreground = check.Satisfied ? ThemeBrushes.Success : ThemeBrushes.Warning };
            // Only unmet checks with one of these four codes get a clickable button that jumps to
            // the step where they are fixed; all others are shown as plain bordered text.
            if (!check.Satisfied && check.Code is "cash" or "employee" or "assignment" or "binding")
            {
                var repair = Action("", () =>
                {
                    // A "cash" check opens the drawer verification tab (index 1); the other codes
                    // open the assignment tab, and the check's user or account is selected there
                    // when given.
                    tabs.SelectedIndex = check.Code == "cash" ? 1 : 0;
                    if (check.UserId is { } employee) person.SelectedValue = employee;
                    if (check.AccountId is { } cash) verifyCash.SelectedValue = cash;
                    return Task.CompletedTask;
                });
                repair.Content = text; repair.HorizontalContentAlignment = HorizontalAlignment.Left; repair.HorizontalAlignment = HorizontalAlignment.Left;
                requirements.Children.Add(repair);
            }
            else
                requirements.Children.Add(new Border { Child = text, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(8), Margin = new Thickness(4) });
        }
        var missing = checks.Count(r => !r.Satisfied);
        // For example, two unmet checks while allocation is off gives "Allocation disabled ·
        // Remaining: 2 requirements — step 3".
        status.Text = (setup.Enabled ? T("التخصيص مفعّل", "Allocation enabled") : T("التخصيص غير مفعّل", "Allocation disabled")) + " · " + (missing == 0 ? T("المتطلبات مكتملة", "Requirements complete") : T("متبقي ", "Remaining: ") + missing + T(" متطلبات — الخطوة3", " requirements — step 3"));
        apply.Content = setup.Enabled ? T("إيقاف التخصيص", "Disable allocation") : T("تفعيل تخصيص الحسابات", "Enable account allocation");
        // Turning allocation on needs zero unmet checks; turning it off is always allowed here.
        apply.IsEnabled = setup.Enabled || missing == 0;
    }

    /// <summary>
    /// Uses zero when no drawer is selected, and formats with two decimals in the current culture.
    /// </summary>
    private void SetOpeningAmount() => opening.Text = (accounts.FirstOrDefault(a => a.Id == Id(verifyCash))?.Balance ?? 0).ToString("0.00", CultureInfo.CurrentCulture);
    /// <summary>
    /// Selecting an id that is not in the list, or a null id with no null entry, clears the
    /// selection.
    /// </summary>
    private static void Select(ComboBox box, Guid? id) => box.SelectedItem = box.Items.OfType<ChoiceItem>().FirstOrDefault(c => c.Id == id);
    /// <summary>
    /// Fills the form from the selected employee's binding, or from defaults when the employee has
    /// none.
    /// </summary>
    private void SelectEmployee()
    {
        if (loadingChoices) return;
        var employee = Id(person);
        var selected = setup.Bindings.FirstOrDefault(b => b.Binding.UserId == employee)?.Binding;
        // With no employee selected, every binding counts as taken; otherwise the employee's own
        // binding is left out, so that employee's drawer and card stay selectable.
        var assigned = setup.Bindings.Where(b => employee is null || b.Binding.UserId != employee).Select(b => b.Binding).ToArray();
        loadingChoices = true;
        try
        {
            // Drawers and cards already held by other employees are left out, so saving from this
            // form cannot give one drawer or card account to two bindings.
            cash.ItemsSource = accounts.Where(a => a.Type == AccountType.Cash && !assigned.Any(b => b.CashAccountId == a.Id)).Select(a => new ChoiceItem(a.Id, a.DisplayName)).ToArray();
            card.ItemsSource = accounts.Where(a => a.Type == AccountType.Card && !assigned.Any(b => b.CardAccountId == a.Id)).Select(a => new ChoiceItem(a.Id, a.DisplayName)).ToArray();
            Select(cash, selected?.CashAccountId); Select(card, selected?.CardAccountId);
            Select(bank, selected?.BankAccountId); Select(terminal, selected?.TerminalId);
            // A new employee defaults to requiring a shift and to all five payment methods.
            requireShift.IsChecked = selected?.RequireShift ?? true;
            var methods = selected?.PaymentAccess ?? (SalePaymentAccess.Cash | SalePaymentAccess.Card | SalePaymentAccess.Transfer | SalePaymentAccess.Mixed | SalePaymentAccess.OnCredit);
            foreach (var (method, box) in paymentOptions) box.IsChecked = methods.HasFlag(method);
            employees.SelectedItem = employees.Items.OfType<BindingRow>().FirstOrDefault(r => r.Binding.UserId == employee);
        }
        finally { loadingChoices = false; }
        // Called after the flag is cleared, because ApplyBindingChoices returns early while
        // loadingChoices is true.
        ApplyBindingChoices();
        // The stored clearing account is shown only when a shift is required and it differs from
        // the card account; otherwise the null entry (direct settlement) is chosen.
        Select(clearing, requireShift.IsChecked == true && selected?.CardSettlementAccountId != selected?.CardAccountId ? selected?.CardSettlementAccountId : null);
    }

    /// <summary>
    /// Rebuilds the clearing list and the payment method rules from the current card, bank and
    /// shift choices.
    /// </summary>
    private void ApplyBindingChoices()
    {
        if (loadingChoices) return;
        var full = requireShift.IsChecked == true;
        // The current clearing choice is kept only when a shift is required; without a shift it
        // resets to the null entry.
        var selectedClearing = full ? Id(clearing) : null;
        clearing.ItemsSource = new[] { new ChoiceItem(null, full ? T("بدون تجميع (للمدير)", "Direct settlement (administrator)") : T("بدون تجميع", "No clearing")) }
            .Concat(accounts.Where(a => a.Type == AccountType.Card && a.Id != Id(card)).Select(a => new ChoiceItem(a.Id, a.DisplayName))).ToArray();
        Select(clearing, selectedClearing);
        // Falls back to the first entry, the null "no clearing" choice, when the old choice is no
        // longer listed.
        if (clearing.SelectedIndex < 0) clearing.SelectedIndex = 0;
        clearing.IsEnabled = full;
        void Allow(SalePaymentAccess method, bool enabled)
        {
            var box = paymentOptions[method];
            box.IsEnabled = enabled;
            // A disabled method is also unticked, and it stays unticked if it is enabled again
            // later.
            if (!enabled) box.IsChecked = false;
        }
        // Card sales need a shift, and transfer sales need a bank account; these limits apply
        // before saving.
        Allow(SalePaymentAccess.Card, full);
        Allow(SalePaymentAccess.Transfer, Id(bank) is not null);
        BindingSummary();
    }
    /// <summary>
    /// Writes a plain summary of where each kind of takings goes; "—" marks an empty choice.
    /// </summary>
    private void BindingSummary()
    {
        string Name(ComboBox box) => (box.SelectedItem as ChoiceItem)?.Name ?? "—";
        bindingSummary.Text = T("الجهاز: ", "Device: ") + Name(terminal) + "\n" + T("النقد يبقى في: ", "Cash stays in: ") + Name(cash) + "\n" + T("الشبكة: ", "Card: ") + Name(card) + (requireShift.IsChecked == true ? T(" ← عند الإقفال ← ", " → at close → ") + Name(clearing) : T(" (عمل مباشر)", " (direct work)"));
    }

    private void OpeningSelection()
    {
        // Each drawer change cancels any pending new opening amount and shows that drawer's book
        // balance.
        changeOpening.IsChecked = false; opening.IsReadOnly = true; SetOpeningAmount();
        var selected = accounts.FirstOrDefault(a => a.Id == Id(verifyCash));
        var initialized = selected is not null && setup.InitializedCashAccounts.Contains(selected.Id);
        // Verification is offered only once per drawer: it is disabled when no drawer is selected
        // or the drawer is already verified.
        verify.IsEnabled = selected is not null && !initialized;
        changeOpening.IsEnabled = !initialized; reason.IsEnabled = !initialized; openingInfo.Text = selected is null ? T("اربط موظفًا بصندوق في الخطوة1 أولًا.", "Assign an employee drawer in step 1 first.") : T("الرصيد الدفتري: ", "Book balance: ") + selected.Balance.ToString("N2") + " · " + (initialized ? T("سبق اعتماده؛ لا يحتاج افتتاحًا جديدًا.", "Already verified; no new opening is needed.") : T("بانتظار اعتماد واحد، ويمكن اعتماد الصفر.", "One-time verification needed; zero can be verified."));
    }

    /// <summary>
    /// Every button built here runs its work through Run, so all actions share the busy guard and
    /// the error display.
    /// </summary>
    private Button Action(string text, Func<Task> action)
    {
        var button = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(4), MinHeight = 28, FontSize = 12, Padding = new Thickness(8, 2, 8, 2) };
        button.Click += async (_, _) => await Run(action); return button;
    }

    private async Task Run(Func<Task> action)
    {
        // A second click while an action is still running is ignored, and the tabs are locked
        // until it finishes.
        if (busy) return; busy = true; tabs.IsEnabled = false;
        try { status.Foreground = SystemColors.ControlTextBrush; await action(); }
        catch (Exception exception) { status.Text = UiLanguage.Pick(exception.Message); status.Foreground = ThemeBrushes.Error; }
        finally { tabs.IsEnabled = true; busy = false; }
    }

    /// <summary>
    /// Combo boxes hold ChoiceItem values: the name is shown, the Id is the selected value, and the
    /// tooltip repeats the selected name in case it is cut off.
    /// </summary>
    private static ComboBox Choice()
    {
        var box = new ComboBox
        {
            DisplayMemberPath = nameof(ChoiceItem.Name),
            SelectedValuePath = nameof(ChoiceItem.Id),
            MinHeight = 28, FontSize = 12,
            IsSynchronizedWithCurrentItem = false
        };
        box.SetBinding(ToolTipProperty, new Binding("SelectedItem.Name") { Source = box });
        return box;
    }
    /// <summary>
    /// Returns null both when nothing is selected and when the selected entry is a null-Id option
    /// such as "no transfer bank".
    /// </summary>
    private static Guid? Id(ComboBox box) => box.SelectedValue as Guid?;
    /// <summary>
    /// The fixed height here is cleared again for the employees grid once its pane is built.
    /// </summary>
    private static DataGrid Table() => new()
    {
        AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false,
        MinHeight = 116, Height = 146, FontSize = 12, MinRowHeight = 28, SelectionMode = DataGridSelectionMode.Single,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    private static DataGridTextColumn Column(string title, string path, double width) => new()
    {
        Header = new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeights.Bold },
        Binding = new Binding(path),
        Width = width
    };
    private static FrameworkElement Field(string title, FrameworkElement control, double width = 154) => new StackPanel { Width = width, Margin = new Thickness(4), Children = { new TextBlock { Text = title, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 2) }, control } };

    /// <summary>
    /// A null Id marks a "none", "direct" or primary-device entry in a list.
    /// </summary>
    private sealed record ChoiceItem(Guid? Id, string Name);
    /// <summary>
    /// The text fields are bound by name to the grid columns; Binding keeps the stored ids for
    /// selection and comparison.
    /// </summary>
    private sealed record BindingRow(EmployeeAccountInput Binding, string Employee, string Cash, string Card, string Clearing, string Bank, string Shift, string Device);
}
