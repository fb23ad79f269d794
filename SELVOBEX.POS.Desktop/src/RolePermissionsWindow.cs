/*
 * Builds a dialog that lists permission codes as checkboxes grouped by business area, filters them
 * with a section picker and a search box, and saves the ticked codes for one role. Group maps each
 * code to an area heading. The constructor groups codes by that heading into expanders and records
 * every checkbox and expander in lists, which the local filter walks to hide rows and groups. On
 * save, the checkbox tags go to SaveRolePermissionsAsync together with any retained codes, and a
 * shared saving flag blocks closing until the call ends.
 */
namespace SELVOBEX.POS.Desktop;

using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Domain.Identity;

internal sealed class RolePermissionsWindow : Window
{
    /// <summary>
    /// The checks run in order, so the serial rule wins over the printing rule: a code such as
    /// x.serial.print lands under serial numbers, and purchases.print lands under printing rather
    /// than purchases. The serial match is case-sensitive, while the print match ignores case.
    /// Otherwise the text before the first dot picks the area. A code with no dot uses its whole
    /// text, and any unlisted prefix falls to settings and administration.
    /// </summary>
    internal static string Group(string code)
    {
        if (code.Contains(".serial.")) return UiLanguage.T("الأرقام التسلسلية", "Serial numbers");
        if (code == "products.barcode.importPurchase" || code.Contains("print", StringComparison.OrdinalIgnoreCase) || code.Contains("reprint", StringComparison.OrdinalIgnoreCase)) return UiLanguage.T("الطباعة", "Printing");
        return code.Split('.')[0] switch
        {
            "sales" or "pos" => UiLanguage.T("البيع والمرتجعات", "Sales and returns"),
            "purchases" => UiLanguage.T("المشتريات", "Purchases"),
            "units" or "inventory" or "products" or "categories" or "warehouses" => UiLanguage.T("الأصناف والمخزون", "Items and stock"),
            "customers" or "suppliers" => UiLanguage.T("العملاء والموردون", "Customers and suppliers"),
            "finance" => UiLanguage.T("الرقابة المالية والفترات", "Financial controls and periods"),
            "installments" => UiLanguage.T("التقسيط", "Installments"),
            "companies" => UiLanguage.T("إدارة المنشآت", "Company administration"),
            "cashiers" => UiLanguage.T("الكاشيرات والاتصال", "Cashiers and connections"),
            "transfers" or "accounts" or "vouchers" or "cashdrawer" or "capital" => UiLanguage.T("الحسابات والصناديق والسندات", "Accounts, drawers and vouchers"),
            "closing" or "shifts" => UiLanguage.T("المناوبات والإقفال", "Shifts and closing"),
            "users" or "roles" => UiLanguage.T("الموظفون والأدوار", "Employees and roles"),
            "backup" => UiLanguage.T("النسخ الاحتياطي", "Backups"),
            "repairs" => UiLanguage.T("الصيانة", "Repairs"),
            "dashboard" or "reports" => UiLanguage.T("التقارير والرئيسية", "Reports and dashboard"),
            "web" => UiLanguage.T("SELVOBEX متابعة", "SELVOBEX Follow-up"),
            "reminders" => UiLanguage.T("التنبيهات والملاحظات", "Reminders and notes"),
            "fiscal" => UiLanguage.T("الربط الضريبي", "Fiscal integration"),
            _ => UiLanguage.T("الإعدادات والإدارة", "Settings and administration")
        };
    }

    internal RolePermissionsWindow(IUserAdminService users, Guid role, Guid actor, IReadOnlyCollection<string> current, bool optionalOnly = false, string? roleName = null)
    {
        Title = UiLanguage.T("صلاحيات الدور — حسب الوظيفة", "Role permissions — by function"); Width = 680; Height = 740; MinWidth = 480; MinHeight = 420; MaxHeight = SystemParameters.WorkArea.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner; FlowDirection = UiLanguage.English ? System.Windows.FlowDirection.LeftToRight : System.Windows.FlowDirection.RightToLeft;
        if (!string.IsNullOrWhiteSpace(roleName)) Title = UiLanguage.T("صلاحيات الدور", "Role permissions") + " · " + roleName;
        // Dock order matters here. The note and the search bar stack at the top. The actions and
        // then the status stack from the bottom, so the status sits just above the buttons. The
        // scroll viewer is added last and fills the remaining space.
        var root = new DockPanel { Margin = new Thickness(18) }; Content = root;
        var note = new TextBlock { Text = UiLanguage.T("تُطبَّق هذه الصلاحيات على جميع موظفي الدور.", "These permissions apply to everyone assigned this role."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        note.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        DockPanel.SetDock(note, Dock.Top);
        root.Children.Add(note);
        var actions = new WrapPanel();
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var save = new Button { Content = UiLanguage.T("حفظ الصلاحيات", "Save permissions") };
        var cancel = new Button { Content = UiLanguage.T("إلغاء", "Cancel") };
        actions.Children.Add(save); actions.Children.Add(cancel); cancel.Click += (_, _) => Close();
        var searchPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(searchPanel, Dock.Top);
        root.Children.Add(searchPanel);
        var section = new ComboBox { MinWidth = 138, MaxWidth = 200, Margin = new Thickness(0, 0, 6, 0) };
        // Item zero is the all-sections entry. Group headings are appended during the grouping
        // loop, so any index above zero is a heading that filter compares with an expander header.
        section.Items.Add(UiLanguage.T("كل الأقسام", "All sections")); section.SelectedIndex = 0;
        searchPanel.Children.Add(section);
        var search = new TextBox { Name = "RolePermissionSearch", ToolTip = UiLanguage.T("البحث باسم الصلاحية أو الوظيفة", "Search permission or function") };
        searchPanel.Children.Add(new Label { Content = UiLanguage.T("بحث", "Search"), Target = search, VerticalContentAlignment = VerticalAlignment.Center });
        searchPanel.Children.Add(search);
        save.SetResourceReference(FrameworkElement.StyleProperty, "WorkspaceAction");
        save.SetResourceReference(Control.BackgroundProperty, "PrimaryBrush");
        save.Foreground = System.Windows.Media.Brushes.White;
        UiStyle.SetIcon(save, "save"); UiStyle.SetIcon(cancel, "close");
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 6, 4, 6) };
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        var panel = new StackPanel();
        var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(scroll); var checks = new List<CheckBox>();
        var groups = new List<Expander>();
        // With optionalOnly, only codes in ExplicitOptIns get a checkbox. The role's other current
        // codes are set aside in retained, so the save sends them back unchanged instead of
        // dropping them.
        var allCodes = PermissionCodes.All.Where(x => !optionalOnly || PermissionCodes.ExplicitOptIns.Contains(x.Key));
        var retained = optionalOnly ? current.Where(x => !PermissionCodes.ExplicitOptIns.Contains(x)).ToArray() : [];
        foreach (var grouped in allCodes.GroupBy(x => Group(x.Key)))
        {
            section.Items.Add(grouped.Key);
            var box = new StackPanel();
            var expander = new Expander { Header = grouped.Key, Content = box, IsExpanded = true, Margin = new Thickness(0, 0, 0, 10) };
            groups.Add(expander);
            panel.Children.Add(expander);
            foreach (var s in grouped)
            {
                // The code is kept in Tag for saving and filtering and shown in the tooltip. The
                // label comes from the code's display value, and the initial tick reflects whether
                // the role already holds the code.
                var cb = new CheckBox { Content = new TextBlock { Text = s.Value, TextWrapping = TextWrapping.Wrap }, Tag = s.Key, IsChecked = current.Contains(s.Key), Margin = new Thickness(8, 5, 8, 5), ToolTip = s.Key };
                checks.Add(cb); box.Children.Add(cb);
            }
        }
        void filter()
        {
            var q = search.Text.Trim();
            foreach (var group in groups)
            {
                // A row stays visible when the query is empty or appears, ignoring case, in its
                // label, its code or its group heading. Searching for an area name therefore shows
                // that whole area.
                foreach (var c in ((StackPanel)group.Content).Children.Cast<CheckBox>()) c.Visibility = q.Length == 0 || ((TextBlock)c.Content).Text.Contains(q, StringComparison.OrdinalIgnoreCase) || ((string)c.Tag!).Contains(q, StringComparison.OrdinalIgnoreCase) || group.Header.ToString()!.Contains(q, StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
                var inScope = section.SelectedIndex == 0 || Equals(section.SelectedItem, group.Header);
                // A group shows only if it is in the chosen section and still has a visible row.
                // Groups are forced open while a filter is active, but they are never collapsed
                // again afterward.
                group.Visibility = inScope && ((StackPanel)group.Content).Children.Cast<CheckBox>().Any(x => x.Visibility == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed;
                if (q.Length > 0 || section.SelectedIndex > 0) group.IsExpanded = true;
            }
            // The no-match message appears only when every group is hidden, and the list returns
            // to the top after each filter change.
            status.Text = groups.Any(g => g.Visibility == Visibility.Visible) ? "" : UiLanguage.T("لا توجد صلاحية تطابق البحث في هذا القسم.", "No matching permission in this section.");
            scroll.ScrollToTop();
        }
        search.TextChanged += (_, _) => filter();
        section.SelectionChanged += (_, _) => filter();
        bool saving = false;
        // The window refuses to close while the save call is in flight, so it cannot be dismissed
        // mid-save.
        Closing += (_, e) => { if (saving) e.Cancel = true; };
        // The flag is cleared before DialogResult is set, because setting DialogResult closes the
        // window and the Closing handler would otherwise cancel that close. Both buttons stay
        // disabled during the call. On failure the error text goes to the status line and the
        // dialog stays open for another try.
        save.Click += async (_, _) => { saving = true; save.IsEnabled = cancel.IsEnabled = false; try { await users.SaveRolePermissionsAsync(role, [.. retained, .. checks.Where(x => x.IsChecked == true).Select(x => (string)x.Tag!)], actor); saving = false; DialogResult = true; } catch (Exception ex) { status.Text = UiLanguage.Pick(ex.Message); } finally { saving = false; save.IsEnabled = cancel.IsEnabled = true; } };
    }
}
