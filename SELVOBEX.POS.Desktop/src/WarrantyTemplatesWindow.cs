/*
 * Builds a code-only WPF window that lists warranty templates on the left, edits one in a form on
 * the right and docks a global invoice-print switch along the bottom. On load it reads the print
 * switch, fills the observable template collection from IWarrantyService, then opens a blank form
 * for a new template. Picking a list item copies it into the form through Fill. SaveAsync reads
 * the form back, saves it, reloads the list and reselects the saved item by its returned id. The
 * _editing field ties Fill to SaveAsync: null means the next save adds a template, otherwise it
 * updates that id. Service failures other than out-of-memory are shown in the status line instead
 * of being thrown.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Desktop;

/// <summary>إدارة قوالب الضمان؛ تحرير القالب ينطبق على المبيعات الجديدة ولا يمس فواتير بيعت سابقًا.</summary>
internal sealed class WarrantyTemplatesWindow : Window
{
    /// <summary>
    /// Pairs a stored value with its display label; ToString returns the label so the combo boxes
    /// show text, while SelectedItem still carries the value that Fill, Enter and SaveAsync match
    /// on.
    /// </summary>
    private sealed record Choice<TValue>(TValue Value, string Name)
    {
        public override string ToString() => Name;
    }

    private sealed class TemplateLabel : IMultiValueConverter
    {
        /// <summary>
        /// Builds one list row as the short warranty text plus an inactive marker; anything that is
        /// not a WarrantyTemplateView yields an empty string.
        /// </summary>
        public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture) =>
            values[0] is not WarrantyTemplateView template
                ? ""
                : WarrantyText.Short(template) +
                  (template.IsActive ? "" : UiLanguage.T("  (موقوف)", "  (inactive)"));

        /// <summary>
        /// The list only displays labels, so converting back is never supported.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// Bound once as the list's ItemsSource; LoadAsync clears and refills it in place, so the
    /// ListBox updates without rebinding.
    /// </summary>
    private readonly ObservableCollection<WarrantyTemplateView> _templates = new();
    private readonly ListBox _list;
    private readonly TextBox _name, _nameEn, _provider, _months, _claim, _terms;
    private readonly ComboBox _kind, _start;
    private readonly CheckBox _show, _active, _printAll;
    private readonly TextBlock _status;
    /// <summary>
    /// Id of the template shown in the form, or null when the form holds a new template.
    /// </summary>
    private Guid? _editing;

    internal WarrantyTemplatesWindow()
    {
        _list = new ListBox { Name = "WarrantyTemplateList", MinWidth = 220 };
        _name = new TextBox { Name = "WarrantyTemplateName", MinHeight = 32, MaxLength = 120 };
        _nameEn = new TextBox
        {
            Name = "WarrantyTemplateNameEn", MinHeight = 32, MaxLength = 120, FlowDirection = FlowDirection.LeftToRight
        };
        _kind = new ComboBox { Name = "WarrantyTemplateKind", MinHeight = 32 };
        _provider = new TextBox { Name = "WarrantyTemplateProvider", MinHeight = 32, MaxLength = 160 };
        // Kept as free text and parsed only at save time; left-to-right keeps the digits readable
        // when the window runs right-to-left.
        _months = new TextBox
        {
            Name = "WarrantyTemplateMonths", MinHeight = 32, Width = 90,
            HorizontalAlignment = HorizontalAlignment.Left, FlowDirection = FlowDirection.LeftToRight
        };
        _start = new ComboBox { Name = "WarrantyTemplateStart", MinHeight = 32 };
        _claim = new TextBox
        {
            Name = "WarrantyTemplateClaim", MinHeight = 52, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MaxLength = 400
        };
        _terms = new TextBox
        {
            Name = "WarrantyTemplateTerms", MinHeight = 70, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MaxLength = 1000
        };
        _show = new CheckBox
        {
            Name = "WarrantyTemplateShow",
            Content = T("يظهر ملخصه تحت الجهاز في الفاتورة", "Its summary prints under the device on the invoice"),
            IsChecked = true, Margin = new Thickness(0, 4, 0, 4)
        };
        _active = new CheckBox
        {
            Name = "WarrantyTemplateActive",
            Content = T("فعال (الموقوف لا يُختار في البيع)", "Active (an inactive one is not offered at sale)"),
            IsChecked = true, Margin = new Thickness(0, 4, 0, 4)
        };
        // Starts unchecked; the Loaded handler sets it from the stored setting.
        _printAll = new CheckBox
        {
            Name = "WarrantyPrintAll",
            Content = T("طباعة ملخص الضمان في الفواتير (عام لكل القوالب)",
                "Print warranty summaries on invoices (for all templates)"),
            Margin = new Thickness(0, 0, 0, 10)
        };

        _status = new TextBlock
            { Name = "WarrantyTemplateStatus", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

        Title = T("قوالب الضمان", "Warranty templates");
        Width = 900;
        Height = 640;
        MinWidth = 680;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;

        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        // DockPanel gives space in child order, so adding the switch first makes it span the full
        // bottom; the left pane comes next, and the scrolling form, added last, fills what
        // remains.
        DockPanel.SetDock(_printAll, Dock.Bottom);
        root.Children.Add(_printAll);

        var left = new DockPanel { Margin = new Thickness(0, 0, 14, 0) };
        var add = new Button
        {
            Name = "WarrantyTemplateNew", Content = T("قالب جديد", "New template"), Margin = new Thickness(0, 0, 0, 8)
        };
        UiStyle.SetIcon(add, "add");
        // Clears the form to new-template defaults, deselects the list and focuses the name box.
        add.Click += (_, _) => Fill(null);
        // Docked before the list is added so the list fills the rest of the left pane.
        DockPanel.SetDock(add, Dock.Bottom);
        left.Children.Add(add);
        left.Children.Add(_list);
        DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(left);

        var form = new Grid();
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        form.ColumnDefinitions.Add(new ColumnDefinition());
        Field(T("الاسم", "Name"), _name);
        Field(T("الاسم بالإنجليزية (اختياري)", "English name (optional)"), _nameEn);
        Field(T("النوع", "Kind"), _kind);
        Field(T("الجهة المقدمة", "Provider"), _provider);
        Field(T("المدة بالأشهر", "Months"), _months);
        Field(T("يبدأ", "Starts"), _start);
        Field(T("طريقة المطالبة", "How to claim"), _claim);
        Field(T("الشروط", "Terms"), _terms);
        // An empty label places both checkboxes in the input column of their own row.
        Field("", new StackPanel { Children = { _show, _active } });

        var save = new Button
        {
            Name = "WarrantyTemplateSave", Content = T("حفظ القالب", "Save template"), MinWidth = 130,
            HorizontalAlignment = HorizontalAlignment.Left, Foreground = Brushes.White
        };
        save.SetResourceReference(BackgroundProperty, "PrimaryBrush");
        UiStyle.SetIcon(save, "save");
        save.Click += async (_, _) => await SaveAsync();
        var pane = new StackPanel { Children = { form, save, _status } };
        root.Children.Add(new ScrollViewer
        {
            Content = pane, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });

        // Labels are picked by UI language, while Value stays the stored kind code that Fill and
        // Enter look up.
        _kind.ItemsSource = WarrantyText.Kinds
            .Select(x => new Choice<string>(x.Code, T(x.Ar, x.En))).ToList();
        _start.ItemsSource = new[]
        {
            new Choice<WarrantyStart>(WarrantyStart.SaleDate, WarrantyText.Start(WarrantyStart.SaleDate)),
            new Choice<WarrantyStart>(WarrantyStart.Activation, WarrantyText.Start(WarrantyStart.Activation))
        };

        _list.ItemsSource = _templates;
        _list.ItemTemplate = new DataTemplate { VisualTree = ListItem() };
        // A null selection, raised when the list is cleared or Fill(null) deselects, leaves the
        // form as it is; only a real template refills it.
        _list.SelectionChanged += (_, _) =>
        {
            if (_list.SelectedItem is WarrantyTemplateView template)
                Fill(template);
        };
        // Both handlers defer to SavePrintAsync, which does nothing while the window is not loaded
        // or no user is signed in.
        _printAll.Checked += async (_, _) => await SavePrintAsync(true);
        _printAll.Unchecked += async (_, _) => await SavePrintAsync(false);
        Loaded += async (_, _) =>
        {
            // The switch is set before the templates load; Fill(null) then runs after LoadAsync,
            // so the window always opens on an empty new-template form.
            _printAll.IsChecked = await UiSettings.Flag(AppServices.Get<IApplicationSettingsService>(), "Print.ShowWarranty", true);
            await LoadAsync();
            Fill(null);
        };

        // Appends one auto-height row with the label in column 0 and the input in column 1, so
        // fields appear in call order.
        void Field(string label, FrameworkElement input)
        {
            // The row index is the count before adding, so the first call gets row 0 and the
            // checkbox panel, the ninth call, gets row 8.
            int row = form.RowDefinitions.Count;
            form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var text = new TextBlock { Text = label, Margin = new Thickness(0, 7, 10, 0) };
            input.Margin = new Thickness(0, 0, 0, 6);
            Grid.SetRow(text, row); Grid.SetRow(input, row); Grid.SetColumn(input, 1);
            form.Children.Add(text);
            form.Children.Add(input);
        }
    }

    private static FrameworkElementFactory ListItem()
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        // A MultiBinding with a single empty Binding passes the whole list item to TemplateLabel.
        text.SetBinding(TextBlock.TextProperty, new MultiBinding { Converter = new TemplateLabel(), Bindings = { new Binding() } });
        text.SetValue(MarginProperty, new Thickness(4, 6, 4, 6));
        return text;
    }

    internal IReadOnlyList<WarrantyTemplateView> Templates => _templates;

    internal async Task LoadAsync(Guid? select = null)
    {
        try
        {
            var all = await AppServices.Get<IWarrantyService>().TemplatesAsync(true);
            _templates.Clear();
            foreach (var template in all) _templates.Add(template);
            // Reselecting raises SelectionChanged, so the form is refilled from the freshly loaded
            // copy; if the id is not found, the selection stays empty and the form is left as it
            // is.
            if (select is { } id)
                _list.SelectedItem = _templates.FirstOrDefault(x => x.Id == id);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        { Status(UiLanguage.Pick(error.Message), true); }
    }

    /// <summary>
    /// With null, the form gets defaults: 12 months, kind SHOP, start on sale day, and both
    /// checkboxes ticked.
    /// </summary>
    internal void Fill(WarrantyTemplateView? template)
    {
        _editing = template?.Id;
        _name.Text = template?.Name ?? "";
        _nameEn.Text = template?.NameEn ?? "";
        _provider.Text = template?.Provider ?? "";
        _months.Text = template?.Months.ToString(CultureInfo.InvariantCulture) ?? "12";
        _claim.Text = template?.ClaimMethod ?? "";
        _terms.Text = template?.Terms ?? "";
        // Needs ItemsSource set first, which the constructor does; a stored kind missing from the
        // list leaves the combo blank, and SaveAsync then falls back to SHOP.
        _kind.SelectedItem = ((IEnumerable<object>)_kind.ItemsSource!).Cast<Choice<string>>()
            .FirstOrDefault(x => x.Value == (template?.Kind ?? "SHOP"));
        _start.SelectedItem = ((IEnumerable<object>)_start.ItemsSource!).Cast<Choice<WarrantyStart>>()
            .FirstOrDefault(x => x.Value == (template?.Start ?? WarrantyStart.SaleDate));
        _show.IsChecked = template?.ShowOnInvoice ?? true;
        _active.IsChecked = template?.IsActive ?? true;
        // Clearing the selection here raises SelectionChanged with null, which the handler
        // ignores, so the blank form is kept.
        if (template is null)
        { _list.SelectedItem = null; _name.Focus(); }
    }

    /// <summary>
    /// Fills the form as a new template; the English name and claim text stay blank and the
    /// template stays active from Fill(null).
    /// </summary>
    internal void Enter(string name, string kind, string provider, int months, WarrantyStart start, string terms, bool show)
    {
        Fill(null);
        _name.Text = name;
        _provider.Text = provider ?? "";
        _months.Text = months.ToString(CultureInfo.InvariantCulture);
        _terms.Text = terms ?? "";
        _show.IsChecked = show;
        // First rather than FirstOrDefault, so a kind or start that is not offered throws
        // InvalidOperationException.
        _kind.SelectedItem = ((IEnumerable<object>)_kind.ItemsSource!).Cast<Choice<string>>()
            .First(x => x.Value == kind);
        _start.SelectedItem = ((IEnumerable<object>)_start.ItemsSource!).Cast<Choice<WarrantyStart>>()
            .First(x => x.Value == start);
    }

    internal async Task<bool> SaveAsync()
    {
        // Without a signed-in user, the save returns false and shows no message.
        if (AppServices.Get<ICurrentUser>().UserId is not { } user) return false;
        // Trimmed and parsed with invariant culture, so " 24 " gives 24, while "2.5" or an empty
        // box stops the save with a message.
        if (!int.TryParse(_months.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var months))
        { Status(T("اكتب المدة بالأشهر.", "Enter the months."), true); return false; }
        try
        {
            // An empty combo falls back to SHOP or SaleDay, and an indeterminate checkbox counts
            // as false.
            var id = await AppServices.Get<IWarrantyService>().SaveTemplateAsync(new WarrantyTemplateInput(
                _editing, _name.Text, _nameEn.Text,
                ((_kind.SelectedItem as Choice<string>)?.Value) ?? "SHOP", _provider.Text, months,
                (_start.SelectedItem as Choice<WarrantyStart>)?.Value ?? WarrantyStart.SaleDate, _claim.Text,
                _terms.Text, _show.IsChecked == true, _active.IsChecked == true), user);
            // Taken before LoadAsync, because reselecting the saved item runs Fill and sets
            // _editing to its id.
            var added = _editing is null;
            await LoadAsync(id);
            Status(added ? T("أُضيف القالب.", "Template added.")
                : T("حُفظ القالب؛ ينطبق على المبيعات الجديدة.", "Template saved; it applies to new sales."), false);
            return true;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        { Status(UiLanguage.Pick(error.Message), true); return false; }
    }

    private async Task SavePrintAsync(bool on)
    {
        // IsLoaded gates out checkbox changes made before the window has loaded.
        if (!IsLoaded || AppServices.Get<ICurrentUser>().UserId is not { } user) return;
        try
        {
            // Stored as the text "true" or "false" under the same key that the Loaded handler
            // reads.
            await AppServices.Get<IApplicationSettingsService>()
                .SetAsync("Print.ShowWarranty", on ? "true" : "false", user);
            Status(on ? T("يُطبع ملخص الضمان في الفواتير.", "Warranty summaries print on invoices.")
                : T("لا يُطبع الضمان في الفواتير.", "Warranties do not print on invoices."), false);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        { Status(UiLanguage.Pick(error.Message), true); }
    }
    /// <summary>
    /// One shared status line; the brush marks whether the message is an error or a success.
    /// </summary>
    private void Status(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = error ? ThemeBrushes.Error : ThemeBrushes.Success;
    }

}
