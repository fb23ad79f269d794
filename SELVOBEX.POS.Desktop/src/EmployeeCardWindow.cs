/*
 * Users and roles: the list of employees beside the card of the selected or a new one (user name,
 * display name, new password, active flag, roles, warehouse and maximum discount), saved through
 * IUserAdminService. A blank password keeps the current one; a new employee needs one. The role
 * list opens RolePermissionsWindow for the chosen role, and the employee cash accounts window is
 * reachable for users who manage accounts.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Identity;

namespace SELVOBEX.POS.Desktop;

internal sealed class EmployeeCardWindow : Window
{
    /// <summary>
    /// Both services are resolved once, when the window is created.
    /// </summary>
    private readonly IUserAdminService _users = AppServices.Get<IUserAdminService>();
    private readonly ICurrentUser _currentUser = AppServices.Get<ICurrentUser>();
    private readonly DataGrid _grid = new() { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single };
    private readonly TextBox _userName = new() { FlowDirection = FlowDirection.LeftToRight }, _displayName = new(), _discount = new() { FlowDirection = FlowDirection.LeftToRight };
    private readonly PasswordBox _password = new(), _confirm = new();
    private readonly CheckBox _active = new() { Content = T("حساب فعّال", "Active account"), Margin = new Thickness(0, 6, 0, 6) };
    private readonly StackPanel _roles = new();
    /// <summary>
    /// Items are anonymous objects with Id and Name. The Id is a nullable Guid, so SelectedValue is
    /// null for the Default entry.
    /// </summary>
    private readonly ComboBox _warehouse = new() { DisplayMemberPath = "Name", SelectedValuePath = "Id" };
    /// <summary>
    /// Besides choosing a role for the permissions dialog, this list is the lookup Fill uses to
    /// find each checkbox's role names by id.
    /// </summary>
    private readonly ComboBox _roleForPermissions = new() { DisplayMemberPath = nameof(RoleListItem.DisplayNameAr), Width = 200 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// A null value means a new employee. It decides whether a password is required and which id
    /// SaveAsync sends.
    /// </summary>
    private UserListItem? _selected;
    /// <summary>
    /// Set while Run executes an action, so a second click (for example a double Save) is ignored
    /// until the first finishes.
    /// </summary>
    private bool _busy;

    public EmployeeCardWindow()
    {
        Title = T("الموظفون والصلاحيات", "Employees and permissions");
        Width = 1060; Height = 700; MinWidth = 820; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");

        _grid.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize");
        _grid.Columns.Add(new DataGridTextColumn { Header = T("اسم الدخول", "User name"), Binding = new Binding(nameof(UserListItem.UserName)), Width = 140 });
        _grid.Columns.Add(new DataGridTextColumn { Header = T("الاسم", "Name"), Binding = new Binding(nameof(UserListItem.DisplayName)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = T("الأدوار", "Roles"), Binding = new Binding(nameof(UserListItem.Roles)), Width = 180 });
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = T("فعّال", "Active"), Binding = new Binding(nameof(UserListItem.IsActive)), Width = 60 });
        // A null selection is ignored; the New employee button clears the form itself.
        _grid.SelectionChanged += (_, _) => { if (_grid.SelectedItem is UserListItem user) Fill(user); };

        var form = new StackPanel { Width = 380, Margin = new Thickness(12, 0, 0, 0) };
        form.Children.Add(Labelled(T("اسم الدخول", "User name"), _userName));
        form.Children.Add(Labelled(T("الاسم الظاهر", "Display name"), _displayName));
        form.Children.Add(Labelled(T("كلمة مرور جديدة (اتركها فارغة للإبقاء)", "New password (blank keeps the current one)"), _password));
        form.Children.Add(Labelled(T("تأكيد كلمة المرور", "Confirm password"), _confirm));
        form.Children.Add(_active);
        form.Children.Add(new TextBlock { Text = T("الأدوار", "Roles"), FontSize = 12 });
        form.Children.Add(new Border { BorderThickness = new Thickness(1), Padding = new Thickness(6), Child = _roles, Margin = new Thickness(0, 0, 0, 6) });
        form.Children.Add(Labelled(T("المستودع", "Warehouse"), _warehouse));
        form.Children.Add(Labelled(T("أقصى خصم % (فارغ = حسب الدور)", "Maximum discount % (blank = by role)"), _discount));
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var create = new Button { Content = T("موظف جديد", "New employee"), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 6) };
        var save = new Button { Content = T("حفظ", "Save"), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 6) };
        actions.Children.Add(create); actions.Children.Add(save);
        // The cash accounts button appears only for users with accounts.employee.manage, and only
        // when the till is not remote.
        if (_currentUser.HasPermission("accounts.employee.manage") && !CentralClientRuntime.IsRemote)
        {
            var accounts = new Button { Content = T("صناديق الموظفين", "Employee cash accounts"), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 6) };
            accounts.Click += (_, _) => new EmployeeAccountsWindow { Owner = this }.ShowDialog();
            actions.Children.Add(accounts);
        }
        form.Children.Add(actions);
        // Without roles.manage, the role combo is not shown. It is still filled on load because
        // Fill relies on it.
        if (_currentUser.HasPermission("roles.manage"))
        {
            var permissions = new Button { Content = T("صلاحيات الدور", "Role permissions"), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
            var rolePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            rolePanel.Children.Add(_roleForPermissions); rolePanel.Children.Add(permissions);
            form.Children.Add(rolePanel);
            permissions.Click += async (_, _) => await Run(OpenRolePermissionsAsync);
        }
        form.Children.Add(_status);

        var root = new DockPanel { Margin = new Thickness(16) };
        var scroll = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(scroll, Dock.Right);
        root.Children.Add(scroll);
        root.Children.Add(_grid);
        Content = root;
        create.Click += (_, _) => { _grid.SelectedItem = null; Fill(null); };
        save.Click += async (_, _) => await Run(SaveAsync);
        // Order matters here. Role checkboxes and the role list must exist before Fill ticks them,
        // and warehouse items before Fill sets SelectedValue. Users are loaded last.
        Loaded += async (_, _) => await Run(async () =>
        {
            var roles = await _users.GetRolesAsync();
            _roles.Children.Clear();
            // The checkbox shows the role name in English or when there is no Arabic display name.
            // Tag holds the role id that SaveAsync collects.
            foreach (var role in roles)
                _roles.Children.Add(new CheckBox { Content = string.IsNullOrWhiteSpace(role.DisplayNameAr) || UiLanguage.English ? role.Name : role.DisplayNameAr, Tag = role.Id, Margin = new Thickness(0, 2, 0, 2) });
            _roleForPermissions.ItemsSource = roles;
            if (roles.Count > 0) _roleForPermissions.SelectedIndex = 0;
            var warehouses = await _users.GetAssignableWarehousesAsync(Actor());
            // Only active warehouses are listed. A Default entry with a null id is put at index 0.
            _warehouse.ItemsSource = warehouses.Where(x => x.IsActive).Select(x => new { Id = (Guid?)x.Id, Name = UiLanguage.Name(x.Name, x.NameEn) })
                .Prepend(new { Id = (Guid?)null, Name = T("الافتراضي", "Default") }).ToList();
            await LoadAsync(null);
            Fill(null);
        });
    }

    /// <summary>
    /// When the id is found, the user is reselected and SelectionChanged runs Fill. With a null or
    /// unknown id, nothing is selected and the form keeps its contents.
    /// </summary>
    private async Task LoadAsync(Guid? select)
    {
        var users = await _users.GetUsersAsync();
        _grid.ItemsSource = users;
        if (users.FirstOrDefault(x => x.Id == select) is { } user) _grid.SelectedItem = user;
    }

    private void Fill(UserListItem? user)
    {
        _selected = user;
        _userName.Text = user?.UserName ?? "";
        _displayName.Text = user?.DisplayName ?? "";
        // The password boxes are always cleared, so a blank field on save means keep the current
        // password.
        _password.Clear(); _confirm.Clear();
        _active.IsChecked = user?.IsActive ?? true;
        // The list carries role names, so the boxes are ticked by matching names.
        var names = (user?.Roles ?? "").Split([',', '،'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A box is ticked when its role's name or Arabic display name appears in the list. For
        // example, "Admin، Cashier" splits on either comma into Admin and Cashier.
        foreach (var box in _roles.Children.OfType<CheckBox>())
            box.IsChecked = _roleForPermissions.Items.OfType<RoleListItem>().FirstOrDefault(x => x.Id == (Guid)box.Tag) is { } role
                && (names.Contains(role.Name) || names.Contains(role.DisplayNameAr));
        _warehouse.SelectedValue = user?.WarehouseId;
        // When no item matches, for instance a warehouse that is not in the active list, the
        // Default entry at index 0 is shown.
        if (_warehouse.SelectedIndex < 0 && _warehouse.Items.Count > 0) _warehouse.SelectedIndex = 0;
        // The "0.##" format shows 12.5 as "12.5" and 10 as "10". Blank means the role's limit
        // applies.
        _discount.Text = user?.MaxDiscountPercent?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
        _status.Text = "";
    }

    private async Task SaveAsync()
    {
        // Each check throws ArgumentException, which Run shows in red in the status line; the
        // service is not called until all checks pass.
        if (string.IsNullOrWhiteSpace(_userName.Text) || string.IsNullOrWhiteSpace(_displayName.Text))
            throw new ArgumentException(T("اكتب اسم الدخول والاسم الظاهر.", "Enter the user name and the display name."));
        if (_password.Password != _confirm.Password) throw new ArgumentException(T("كلمتا المرور غير متطابقتين.", "The passwords do not match."));
        // An existing employee may keep a blank password; only a new one must have one.
        if (_selected is null && string.IsNullOrEmpty(_password.Password)) throw new ArgumentException(T("اكتب كلمة مرور للموظف الجديد.", "Enter a password for the new employee."));
        var roles = _roles.Children.OfType<CheckBox>().Where(x => x.IsChecked == true).Select(x => (Guid)x.Tag).ToList();
        if (roles.Count == 0) throw new ArgumentException(T("اختر دورًا واحدًا على الأقل.", "Choose at least one role."));
        decimal? discount = null;
        if (!string.IsNullOrWhiteSpace(_discount.Text))
        {
            // The discount is parsed with the invariant culture and must lie between 0 and 100
            // inclusive. For example, "12.5" is accepted and "150" is rejected.
            if (!decimal.TryParse(_discount.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) || value < 0 || value > 100)
                throw new ArgumentException(T("نسبة الخصم بين 0 و100.", "The discount must be between 0 and 100."));
            discount = value;
        }
        // A null password tells the service to keep the current one. Choosing the Default
        // warehouse sends a null WarehouseId.
        var input = new UserInput(_selected?.Id, _userName.Text.Trim(), _displayName.Text.Trim(),
            string.IsNullOrEmpty(_password.Password) ? null : _password.Password, _active.IsChecked == true, roles)
        {
            WarehouseId = _warehouse.SelectedValue as Guid?,
            MaxDiscountPercent = discount,
        };
        // The saved id is reselected, and that runs Fill, which blanks the status. For this reason
        // the success message is set only after the reload.
        var id = await _users.SaveUserAsync(input, Actor());
        await LoadAsync(id);
        _status.Foreground = ThemeBrushes.Success;
        _status.Text = T("تم حفظ بطاقة الموظف.", "Employee card saved.");
    }

    private async Task OpenRolePermissionsAsync()
    {
        // With no role chosen, the button does nothing.
        if (_roleForPermissions.SelectedItem is not RoleListItem role) return;
        var current = await _users.GetRolePermissionsAsync(role.Id);
        new RolePermissionsWindow(_users, role.Id, Actor(), current.ToList(), roleName: UiLanguage.English ? role.Name : role.DisplayNameAr) { Owner = this }.ShowDialog();
        // The list is reloaded after the modal dialog closes, and the employee in the editor is
        // reselected.
        await LoadAsync(_selected?.Id);
    }

    /// <summary>
    /// Runs one action at a time. Any exception becomes red status text instead of propagating out
    /// of the event handler.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception ex) { _status.Foreground = ThemeBrushes.Error; _status.Text = UiLanguage.Pick(ex.Message); }
        finally { _busy = false; }
    }

    /// <summary>
    /// With no signed-in user id, this throws, and Run shows the error like any other failure.
    /// </summary>
    private Guid Actor() => _currentUser.UserId ?? throw new UnauthorizedAccessException();

    private static StackPanel Labelled(string label, FrameworkElement control)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12 });
        panel.Children.Add(control);
        return panel;
    }

    private static string T(string ar, string en) => UiLanguage.T(ar, en);
}
