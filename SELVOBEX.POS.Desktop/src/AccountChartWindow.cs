/*
 * Shows the chart of accounts as an indented, read-only tree with each account's balance, and
 * opens modal dialogs to add or edit an account, view its statement, or move it under another
 * parent. LoadAsync reads the accounts and a child-to-parent map, then flattens them into
 * depth-tagged ChartRow items in parent-before-child order. The dialogs call the finance services
 * and then reload the tree. Every button and event goes through RunAsync, so only one load or
 * dialog runs at a time. Every path that awaits checks the window is still loaded and the user
 * unchanged before it touches shared state.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Domain.Finance;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

internal sealed class AccountChartWindow : Window
{
    private readonly ICurrentUser _user;
    /// <summary>
    /// Column sorting is off because the tree's nesting comes only from the row order LoadAsync
    /// builds; sorting a column would detach children from their parents.
    /// </summary>
    private readonly DataGrid _grid = new() { Name = "AccountsTree", AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserSortColumns = false, MinRowHeight = 36, HeadersVisibility = DataGridHeadersVisibility.Column, SelectionMode = DataGridSelectionMode.Single };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    private readonly TextBlock _selected = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    private readonly Button _statement = new();
    private readonly Button _organize = new();
    private readonly Button _edit = new();
    private readonly OperationSourceSelector _balanceSource = new();
    private readonly TextBlock _balanceNotice = new() { Name = "ChartBalanceNotice", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    /// <summary>
    /// Accounts as last loaded, sorted by Number. OrganizeAsync reads them to offer parent choices.
    /// </summary>
    private IReadOnlyList<AccountItem> _accounts = [];
    /// <summary>
    /// Maps a child account id to its parent id. An account with no entry is a top-level account.
    /// It is replaced together with _accounts on each load.
    /// </summary>
    private IReadOnlyDictionary<Guid, Guid> _parents = new Dictionary<Guid, Guid>();
    /// <summary>
    /// Set for the whole time a RunAsync action runs, including open dialogs. While it is set,
    /// further clicks are ignored rather than queued.
    /// </summary>
    private bool _busy;
    private static string T(string ar, string en) => UiLanguage.T(ar, en);
    /// <summary>
    /// Null when no row is selected or the grid is empty.
    /// </summary>
    private AccountItem? SelectedAccount => (_grid.SelectedItem as ChartRow)?.Account;

    internal AccountChartWindow()
    {
        _user = AppServices.Get<ICurrentUser>();
        Title = T("شجرة الحسابات", "Chart of accounts");
        _grid.SetResourceReference(FontSizeProperty, "Ui.TableSize");
        Width = 1100; Height = 700; MinWidth = 460; MinHeight = 360; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = Title, Style = (Style)FindResource("Ui.Heading"), FontWeight = FontWeights.Bold });
        header.Children.Add(new TextBlock { Text = T("كل سطر يعرض الرصيد الدفتري للحساب نفسه. اختر حسابًا لعرض تفاصيله، أو انقر عليه مرتين لتعديله.", "Each row shows the account’s own ledger balance. Select an account for its details, or double-click it to edit."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) });
        var tools = new WrapPanel(); header.Children.Add(tools);
        var refresh = new Button { Content = T("تحديث", "Refresh") };
        refresh.Click += async (_, _) => await RunAsync(LoadAsync);
        tools.Children.Add(refresh);
        // Management buttons exist only on a local (non-remote) client with accounts.manage.
        // Changing a parent also needs accounts.employee.manage.
        if (!CentralClientRuntime.IsRemote && _user.HasPermission("accounts.manage"))
        {
            var add = new Button { Content = T("حساب جديد", "New account") };
            add.Click += async (_, _) => await RunAsync(() => EditAccountAsync(null));
            tools.Children.Add(add);
            _edit.Content = T("تعديل الحساب", "Edit account");
            _edit.Click += async (_, _) => { if (SelectedAccount is { } account) await RunAsync(() => EditAccountAsync(account)); };
            tools.Children.Add(_edit);
            _statement.Content = T("كشف حركة الحساب", "Account statement");
            _statement.Click += async (_, _) => await RunAsync(ShowStatementAsync);
            tools.Children.Add(_statement);
            if (_user.HasPermission("accounts.employee.manage"))
            {
                _organize.Content = T("تغيير الحساب الأعلى", "Change parent account");
                _organize.Click += async (_, _) => await RunAsync(OrganizeAsync);
                tools.Children.Add(_organize);
            }
        }
        // The balance source picker and double-click editing are local-only too. Changing the
        // source reloads the balances through the same guarded path as Refresh.
        if (!CentralClientRuntime.IsRemote)
        {
            header.Children.Add(_balanceSource);
            header.Children.Add(_balanceNotice);
            _balanceSource.Changed = async () => await RunAsync(LoadAsync);
            _grid.MouseDoubleClick += async (_, e) =>
            {
                // FindRow keeps a double-click on the header or scrollbar from opening the editor
                // for whichever row happens to be selected.
                if (e.OriginalSource is DependencyObject source && FindRow(source) && SelectedAccount is { } account && _user.HasPermission("accounts.manage")) await RunAsync(() => EditAccountAsync(account));
            };
        }
        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        footer.Children.Add(new Border { Child = _selected, Padding = new Thickness(8), Margin = new Thickness(0, 8, 0, 0) });
        footer.Children.Add(_status);
        var indent = new Style(typeof(TextBlock));
        // Binds each name cell's left margin to ChartRow.Indent, so deeper accounts shift further
        // in.
        indent.Setters.Add(new Setter(MarginProperty, new Binding(nameof(ChartRow.Indent))));
        indent.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        indent.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        // Accounts that have children are drawn semi-bold so parents stand out from leaves.
        indent.Triggers.Add(new DataTrigger { Binding = new Binding(nameof(ChartRow.HasChildren)), Value = true, Setters = { new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold) } });
        var numbers = new Style(typeof(TextBlock));
        // Account numbers and amounts are forced left-to-right so digits read correctly when the
        // window is right-to-left.
        numbers.Setters.Add(new Setter(FlowDirectionProperty, FlowDirection.LeftToRight));
        numbers.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        numbers.Setters.Add(new Setter(MarginProperty, new Thickness(8, 0, 8, 0)));
        _grid.Columns.Add(new DataGridTextColumn { Header = T("رقم الحساب", "Number"), Binding = new Binding($"{nameof(ChartRow.Account)}.{nameof(AccountItem.Number)}"), ElementStyle = numbers, Width = 95 });
        _grid.Columns.Add(new DataGridTextColumn { Header = T("الحساب", "Account"), Binding = new Binding($"{nameof(ChartRow.Account)}.{nameof(AccountItem.Name)}"), ElementStyle = indent, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        var money = new Style(typeof(TextBlock));
        money.Setters.Add(new Setter(FlowDirectionProperty, FlowDirection.LeftToRight));
        money.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        money.Setters.Add(new Setter(TextBlock.FontFamilyProperty, MoneyTypography.Font));
        money.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        money.Setters.Add(new Setter(MarginProperty, new Thickness(8, 0, 8, 0)));
        _grid.Columns.Add(new DataGridTextColumn { Header = T("الرصيد الدفتري", "Ledger balance"), Binding = new Binding($"{nameof(ChartRow.Account)}.{nameof(AccountItem.Balance)}") { StringFormat = "{0:N2} ⃁" }, ElementStyle = money, Width = 155 });
        var detail = new Style(typeof(TextBlock));
        detail.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        detail.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        detail.Setters.Add(new Setter(MarginProperty, new Thickness(8, 0, 8, 0)));
        _grid.Columns.Add(new DataGridTextColumn { Header = T("نوع الحساب", "Type"), Binding = new Binding($"{nameof(ChartRow.Account)}.{nameof(AccountItem.Type)}") { Converter = new AccountTypeNameConverter() }, ElementStyle = detail, Width = 120 });
        _grid.Columns.Add(new DataGridTextColumn { Header = T("توضيح الرصيد", "Balance meaning"), Binding = new Binding(nameof(ChartRow.Meaning)), ElementStyle = detail, Width = 190 });
        _grid.Columns.Add(new DataGridTextColumn { Header = T("في الرئيسية", "On home"), Binding = new Binding(nameof(ChartRow.OnHome)), ElementStyle = detail, Width = 85 });
        ReportColumnOrder.Track(_grid, "account-chart-full");
        root.Children.Add(_grid);
        _grid.SelectionChanged += (_, _) => UpdateSelection();
        // Runs once before any data arrives, so Edit, Statement and Change-parent start disabled.
        UpdateSelection();
        Loaded += async (_, _) => await RunAsync(LoadAsync);
    }

    /// <summary>
    /// Requires a signed-in user with accounts.manage, otherwise it throws, and RunAsync shows the
    /// message. It remembers the selected id so the same account is reselected after the rows are
    /// rebuilt.
    /// </summary>
    private async Task LoadAsync()
    {
        var actor = _user.UserId ?? throw new UnauthorizedAccessException(T("صلاحية إدارة الحسابات مطلوبة.", "Accounts permission required."));
        if (!_user.HasPermission("accounts.manage")) throw new UnauthorizedAccessException(T("صلاحية إدارة الحسابات مطلوبة.", "Accounts permission required."));
        var selected = SelectedAccount?.Id;
        var accounts = await AppServices.Get<IFinanceService>().GetAccountsAsync(false);
        var parents = await AppServices.Get<IAccountChart>().ReadParentsAsync(actor);
        var notice = "";
        // With a balance source chosen, the accounts from the terminal balance snapshot replace
        // the ledger list. The hierarchy still comes from the parent map read above.
        if (!CentralClientRuntime.IsRemote && _balanceSource.Filter is { } sourceFilter)
        {
            var snapshot = await AppServices.Get<ITerminalBalanceService>().ReadAsync(sourceFilter, actor);
            accounts = snapshot.Accounts;
            notice = snapshot.Notice ?? "";
        }
        _balanceNotice.Text = notice;
        _balanceNotice.Visibility = notice.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The awaits above may outlast the window or a change of user. In that case the results
        // are discarded instead of being shown to the wrong session.
        if (!IsLoaded || _user.UserId != actor) return;
        // Ordinal ordering compares character by character, so "10" sorts before "2". Siblings and
        // roots appear in this order.
        _accounts = accounts.OrderBy(account => account.Number, StringComparer.Ordinal).ToArray(); _parents = parents;
        var visible = _accounts.Select(account => account.Id).ToHashSet();
        // Only accounts whose parent is also in the list are grouped as children. An account whose
        // parent is missing or filtered out is treated as a root in the next step.
        var children = _accounts.Where(account => _parents.TryGetValue(account.Id, out var parent) && visible.Contains(parent)).ToLookup(account => _parents[account.Id]);
        var rendered = new HashSet<Guid>();
        var rows = new List<ChartRow>();
        // Adds an account and then its children depth-first, so each parent row comes directly
        // before its subtree.
        void Add(AccountItem account, int depth)
        {
            // The rendered set stops an account from appearing twice and ends the recursion if the
            // parent map contains a cycle.
            if (!rendered.Add(account.Id)) return;
            rows.Add(new ChartRow(account, depth, children[account.Id].Any()));
            foreach (var child in children[account.Id]) Add(child, depth + 1);
        }
        foreach (var root in _accounts.Where(account => !_parents.TryGetValue(account.Id, out var parent) || !visible.Contains(parent))) Add(root, 0);
        // Catches accounts never reached from a root, which happens only when parents form a
        // cycle. For example, if A's parent is B and B's parent is A, neither is a root. A is then
        // added at depth 0 with B below it.
        foreach (var orphan in _accounts) Add(orphan, 0);
        // Reselects the previously selected account if it still exists, otherwise the first row.
        _grid.ItemsSource = rows; _grid.SelectedItem = rows.FirstOrDefault(row => row.Account.Id == selected) ?? rows.FirstOrDefault();
        UpdateSelection();
        _status.Text = _accounts.Count == 0 ? T("لا توجد حسابات متاحة للعرض.", "No accounts available.") : "";
    }

    internal sealed record ChartRow(AccountItem Account, int Depth, bool HasChildren)
    {
        public string Meaning => BalanceExplanation.AccountMeaning(Account.Type, Account.Balance, UiLanguage.English);
        public string OnHome => Account.ShowOnDashboard ? T("نعم", "Yes") : "";
        /// <summary>
        /// Depth is capped at 8 so deep trees stay readable. Depth 3 gives a left margin of 8 +
        /// 3×22 = 74, and depth 12 stops at 8 + 8×22 = 184.
        /// </summary>
        public Thickness Indent => new(8 + (Math.Min(Depth, 8) * 22), 0, 8, 0);
    }

    private void UpdateSelection()
    {
        var account = SelectedAccount;
        // Change parent is enabled only for Cash, Bank and Card accounts, the only types for which
        // Compatible allows any parent.
        _statement.IsEnabled = account != null; _edit.IsEnabled = account is not null; _organize.IsEnabled = account is { Type: AccountType.Cash or AccountType.Bank or AccountType.Card };
        _selected.Text = account == null ? "" : $"{account.DisplayName}\n{BalanceExplanation.AccountMeaning(account.Type, account.Balance, UiLanguage.English)}";
    }

    private sealed record TypeChoice(AccountType Type, string Label);

    private async Task EditAccountAsync(AccountItem? account)
    {
        // Checked again here because the double-click and buttons were wired at construction, and
        // the user or permissions may have changed since.
        if (CentralClientRuntime.IsRemote || _user.UserId is not { } actor || !_user.HasPermission("accounts.manage")) throw new UnauthorizedAccessException(T("صلاحية إدارة الحسابات مطلوبة.", "Accounts permission required."));
        var dialog = new Window { Owner = this, Title = account == null ? T("حساب جديد", "New account") : T("تعديل الحساب", "Edit account"), Width = 480, SizeToContent = SizeToContent.Height, MaxHeight = SystemParameters.WorkArea.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, FlowDirection = FlowDirection };
        var body = new StackPanel { Margin = new Thickness(18) }; dialog.Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        void Line(string label, Control input)
        {
            body.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 3) });
            body.Children.Add(input);
        }
        var name = new TextBox { Name = "ChartAccountName", Text = account?.Name ?? "", MaxLength = 150 };

        var number = new TextBox { Name = "ChartAccountNumber", FlowDirection = FlowDirection.LeftToRight, MaxLength = 30 };
        var type = new ComboBox { Name = "ChartAccountType", DisplayMemberPath = nameof(TypeChoice.Label), SelectedValuePath = nameof(TypeChoice.Type) };
        var opening = new TextBox { Name = "ChartAccountOpening", Text = "0", FlowDirection = FlowDirection.LeftToRight };
        NumericTouchInput.SetMode(opening, "Decimal");
        var dashboard = new CheckBox { Content = T("إظهار في الرئيسية", "Show on dashboard"), Name = "ChartAccountShowOnDashboard", IsChecked = account?.ShowOnDashboard ?? true, Margin = new Thickness(0, 10, 0, 0) };
        var suggestedNumber = "";
        Line(T("اسم الحساب", "Account name"), name);

        // Only a new account gets a type choice, a suggested number and an opening balance. When
        // editing, only the name, dashboard and active flags are offered.
        if (account == null)
        {
            var suggestions = await AppServices.Get<IFinanceService>().GetNextAccountNumbersAsync(actor);
            // The suggestion fetch is awaited before the dialog opens, so the window and user are
            // rechecked first.
            if (!IsLoaded || _user.UserId != actor) return;
            type.ItemsSource = new[] { new TypeChoice(AccountType.Cash, T("نقدي", "Cash")), new TypeChoice(AccountType.Bank, T("بنك", "Bank")), new TypeChoice(AccountType.Card, T("شبكة وبطاقات", "Card")), new TypeChoice(AccountType.Customer, T("ذمم عملاء", "Receivables")), new TypeChoice(AccountType.Supplier, T("ذمم موردين", "Payables")), new TypeChoice(AccountType.Expense, T("مصروفات", "Expenses")), new TypeChoice(AccountType.Other, T("أخرى", "Other")) };
            type.SelectedIndex = 0;
            Line(T("نوع الحساب", "Account type"), type);
            Line(T("رقم الحساب المقترح (يمكن تعديله)", "Suggested account number (editable)"), number);
            type.SelectionChanged += (_, _) => UpdateSuggestion();
            void UpdateSuggestion()
            {
                // Whether the number box is "untouched" is decided before the suggestion is
                // replaced. A blank box, or one still holding the old suggestion, takes the new
                // one; a number the user typed is kept. For example, if the Cash suggestion was
                // 1101, switching to Bank replaces 1101, but a typed 1500 stays.
                var empty = string.IsNullOrWhiteSpace(number.Text) || number.Text == suggestedNumber;
                suggestedNumber = suggestions[(AccountType)type.SelectedValue];
                if (empty) number.Text = suggestedNumber;
            }
            UpdateSuggestion();
            // Without accounts.opening.manage the opening box is never shown and keeps its text
            // "0", so the save parses a zero opening balance.
            if (_user.HasPermission("accounts.opening.manage"))
            {
                Line(T("الرصيد الافتتاحي", "Opening balance"), opening);
                type.SelectionChanged += (_, _) => UpdateOpening();
                // Only Cash, Bank and Card accept an opening balance. Any other type disables the
                // box and resets it to 0, so a value typed earlier is not saved.
                void UpdateOpening() { opening.IsEnabled = type.SelectedValue is AccountType.Cash or AccountType.Bank or AccountType.Card; if (!opening.IsEnabled) opening.Text = "0"; }
                UpdateOpening();
            }
        }
        body.Children.Add(dashboard);
        var active = new CheckBox { Name = "ChartAccountActive", Content = T("الحساب فعال", "Account is active"), IsChecked = account?.IsActive ?? true, Margin = new Thickness(0, 8, 0, 0), ToolTip = T("الحساب الموقوف لا يظهر في القوائم والسندات، وتبقى قيوده كما هي.", "A stopped account leaves the lists and vouchers; its postings stay as they are.") };
        // The active checkbox appears only when editing. New accounts are always saved active.
        if (account != null) body.Children.Add(active);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) }; body.Children.Add(error);
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) }; body.Children.Add(actions);
        var save = new Button { Content = T("حفظ", "Save"), IsDefault = true };
        var cancel = new Button { Content = T("إلغاء", "Cancel"), IsCancel = true };
        actions.Children.Add(save); actions.Children.Add(cancel);
        Guid? savedId = null; bool saving = false;
        // Closing the dialog with Escape, Cancel or the window button is refused while a save is
        // in flight.
        dialog.Closing += (_, e) => { if (saving) e.Cancel = true; };
        save.Click += async (_, _) =>
        {
            if (saving) return;
            error.Text = ""; saving = true; save.IsEnabled = cancel.IsEnabled = false;
            try
            {
                // Aborts if a different user signed in while the dialog was open.
                if (_user.UserId != actor) throw new UnauthorizedAccessException();
                if (string.IsNullOrWhiteSpace(name.Text)) throw new ArgumentException(T("أدخل اسم الحساب.", "Enter the account name."));
                var finance = AppServices.Get<IFinanceService>();
                AccountInput input;
                if (account == null)
                {
                    // Parsed with the current culture's separators. In en-US, for example,
                    // "1,234.50" gives 1234.50, and text that does not parse blocks the save with
                    // a message.
                    if (!decimal.TryParse(opening.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var openingAmount)) throw new ArgumentException(T("الرصيد الافتتاحي غير صحيح.", "Invalid opening balance."));
                    // If the trimmed number still equals the suggestion, an empty number is sent
                    // instead of the suggested one. Only a number the user changed is passed as
                    // entered.
                    input = new(null, number.Text.Trim() == suggestedNumber ? "" : number.Text, name.Text, (AccountType)type.SelectedValue, openingAmount, dashboard.IsChecked == true, true);
                }
                else
                {
                    // Re-reads the account so an edit uses its stored number and type and fails if
                    // the account is no longer listed. The opening balance is always 0 on edit.
                    var accounts = await finance.GetAccountsAsync(false);
                    var current = accounts.SingleOrDefault(m => m.Id == account.Id) ?? throw new InvalidOperationException(T("الحساب غير متاح للتعديل.", "The account is unavailable for editing."));
                    if (_user.UserId != actor) throw new UnauthorizedAccessException();
                    input = new(current.Id, current.Number, name.Text, current.Type, 0m, dashboard.IsChecked == true, active.IsChecked == true);
                }
                savedId = await finance.SaveAccountAsync(input, actor);
                // saving is cleared before DialogResult is set, because setting it closes the
                // dialog and the Closing handler would otherwise cancel the close.
                saving = false; if (dialog.IsVisible) dialog.DialogResult = true;
            }
            catch (Exception ex) { error.Text = UiLanguage.Pick(ex.InnerException?.Message ?? ex.Message); }
            finally { saving = false; save.IsEnabled = cancel.IsEnabled = true; }
        };
        dialog.Loaded += (_, _) => { name.Focus(); name.SelectAll(); };
        dialog.ShowDialog();
        // Reloads only after a successful save, with this window still open and the same user
        // signed in.
        if (savedId is not { } id || !IsLoaded || _user.UserId != actor) return;
        // Called directly rather than through RunAsync, because this runs inside a RunAsync action
        // and the busy flag would make RunAsync skip it.
        await LoadAsync();
        // Selects the saved account, which for a new account is the row returned by
        // SaveAccountAsync.
        _grid.SelectedItem = _grid.Items.OfType<ChartRow>().FirstOrDefault(row => row.Account.Id == id);
    }

    private static bool FindRow(DependencyObject? node)
    {
        // Walks up the visual tree from the clicked element. Reaching the root without meeting a
        // DataGridRow means the click was outside the rows.
        for (var current = node; current is not null; current = VisualTreeHelper.GetParent(current)) { if (current is DataGridRow) return true; }
        return false;
    }

    private async Task ShowStatementAsync()
    {
        if (SelectedAccount is not { } account) return;
        var rows = await AppServices.Get<IDocumentService>().AccountStatementAsync(account.Id);
        // Opens the statement only if this window is still open after the fetch.
        if (IsLoaded) new LedgerWindow(account.Name, rows) { Owner = this }.ShowDialog();
    }

    private sealed record ParentChoice(Guid? Id, string Label);

    private async Task OrganizeAsync()
    {
        if (SelectedAccount is not { } child || _user.UserId is not Guid actor) return;
        var window = new Window { Owner = this, Title = T("تغيير الحساب الأعلى", "Change parent account"), Width = 490, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, FlowDirection = FlowDirection };
        var body = new StackPanel { Margin = new Thickness(18) }; window.Content = body;
        body.Children.Add(new TextBlock { Text = child.DisplayName, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
        List<ParentChoice> choices = [new(null, T("دون حساب أعلى", "No parent account"))];
        // A parent candidate must be active, different from the child, of a compatible type, and
        // not already below the child, so no cycle can form. If the child itself is inactive, only
        // "No parent account" is offered.
        choices.AddRange(_accounts.Where(a => child.IsActive && a.IsActive && a.Id != child.Id && Compatible(child.Type, a.Type) && !DescendsFrom(a.Id, child.Id)).Select(a => new ParentChoice(a.Id, a.DisplayName)));
        // Preselects the current parent. An account without a parent yields Guid.Empty, which
        // matches no choice, so the fallback selects "No parent account".
        var combo = new ComboBox { ItemsSource = choices, DisplayMemberPath = nameof(ParentChoice.Label), MinHeight = 28, FontSize = 12, SelectedItem = choices.FirstOrDefault(c => c.Id == _parents.GetValueOrDefault(child.Id)) ?? choices[0] };
        body.Children.Add(combo);
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) }; body.Children.Add(actions);
        var save = new Button { Content = T("حفظ التنظيم", "Save hierarchy"), IsDefault = true };
        save.Click += (_, _) => window.DialogResult = true; actions.Children.Add(save);
        actions.Children.Add(new Button { Content = T("إلغاء", "Cancel"), IsCancel = true });
        // Cancelling, or closing the window, leaves the hierarchy unchanged.
        if (!window.ShowDialog().GetValueOrDefault() || combo.SelectedItem is not ParentChoice parent) return;
        await AppServices.Get<IEmployeeAccountSetupService>().SetParentAsync(child.Id, parent.Id, actor);
        await LoadAsync();
    }

    /// <summary>
    /// Follows parent links upward from account and reports whether ancestor is reached. For the
    /// chain C→B→A, DescendsFrom(C, A) is true. The seen set ends the walk if the links loop.
    /// </summary>
    private bool DescendsFrom(Guid account, Guid ancestor)
    {
        var seen = new HashSet<Guid>();
        while (seen.Add(account) && _parents.TryGetValue(account, out var parent))
        {
            if (parent == ancestor) return true; account = parent;
        }
        return false;
    }

    /// <summary>
    /// Cash may sit only under Cash, Bank only under Bank, and Card under Bank or Card. Every other
    /// type accepts no parent here.
    /// </summary>
    private static bool Compatible(AccountType child, AccountType parent) => child switch { AccountType.Cash => parent == AccountType.Cash, AccountType.Bank => parent == AccountType.Bank, AccountType.Card => parent is AccountType.Bank or AccountType.Card, _ => false };

    /// <summary>
    /// Runs one UI action at a time. A call made while another is running is dropped, and any
    /// failure is logged and shown in the status line instead of escaping the event handler.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (_busy) return; _busy = true; _status.Text = "";
        try { await action(); }
        catch (Exception ex) { App.Log(ex); _status.Text = UiLanguage.Pick(ex.Message); }
        finally { _busy = false; }
    }
}
