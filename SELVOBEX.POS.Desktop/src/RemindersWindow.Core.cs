/*
 * Lays out the reminders window: a filter and refresh row, the list on one side and the edit form
 * (title, note, schedule date and time, repeat) with its commands on the other, and a status line.
 * Edit loads one item into the form. A window opened without editing rights (a companion till)
 * can only read and complete reminders.
 */
using SELVOBEX.POS.Application.Reminders;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Identity;

namespace SELVOBEX.POS.Desktop;

internal sealed partial class RemindersWindow
{
    /// <summary>
    /// Only the controls are hidden or locked by canEdit here; the constructor does not store the
    /// flag. Every event handler is attached at the end, so the initial values set while building
    /// the window do not fire them.
    /// </summary>
    internal RemindersWindow(IReminderService service, bool canEdit = true)
    {
        _service = service;
        Title = UiLanguage.T("التنبيهات والملاحظات", "Reminders and notes");
        Width = 980; Height = 620; MinWidth = 720; MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");

        _filter = new ComboBox { Width = 170, DisplayMemberPath = "Label", SelectedValuePath = "Value" };
        // The Value keys ("all", "due", "upcoming", "notes", "done") stay the same in both
        // languages, so the filter is read through SelectedValue and never through the label.
        _filter.ItemsSource = new[]
        {
            new Choice<string>("all", UiLanguage.T("الكل", "All")), new Choice<string>("due", UiLanguage.T("المستحقة", "Due")),
            new Choice<string>("upcoming", UiLanguage.T("القادمة", "Upcoming")), new Choice<string>("notes", UiLanguage.T("الملاحظات", "Notes")),
            new Choice<string>("done", UiLanguage.T("المكتملة", "Completed")),
        };
        // Selecting "all" here runs before FilterChanged is attached further down, so it does not
        // trigger a reload of its own.
        _filter.SelectedIndex = 0;
        // Single selection and read-only rows keep the grid a picker: at most one item is loaded
        // into the form at a time, and edits happen only in the form.
        _list = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single, MinWidth = 420 };
        _list.SetResourceReference(Control.FontSizeProperty, "Ui.TableSize");
        _list.Columns.Add(new DataGridTextColumn { Header = UiLanguage.T("العنوان", "Title"), Binding = new Binding(nameof(Row.Title)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _list.Columns.Add(new DataGridTextColumn { Header = UiLanguage.T("الموعد", "Due"), Binding = new Binding(nameof(Row.Due)), Width = 140 });
        _list.Columns.Add(new DataGridTextColumn { Header = UiLanguage.T("التكرار", "Repeat"), Binding = new Binding(nameof(Row.Repeat)), Width = 80 });
        _list.Columns.Add(new DataGridTextColumn { Header = UiLanguage.T("الحالة", "State"), Binding = new Binding(nameof(Row.State)), Width = 80 });

        _title = new TextBox { MaxLength = 200 };
        // The MaxLength values of the title (200) and the note (4000) stop typing past those
        // lengths in the box itself.
        _note = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 110, MaxLength = 4000, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _scheduled = new CheckBox { Content = UiLanguage.T("تذكير في موعد", "Remind at a time"), Margin = new Thickness(0, 10, 0, 6) };
        _date = new DatePicker { Width = 140 };
        // Left-to-right flow keeps the time readable, as in "09:05", when the window runs
        // right-to-left in Arabic.
        _time = new TextBox { Width = 70, FlowDirection = FlowDirection.LeftToRight };
        _repeat = new ComboBox { Width = 120, DisplayMemberPath = "Label", SelectedValuePath = "Value" };
        // None is one of the choices, so the repeat box always has a value that matches an
        // unscheduled item.
        _repeat.ItemsSource = new[] { ReminderRepeat.None, ReminderRepeat.Daily, ReminderRepeat.Weekly, ReminderRepeat.Monthly }
            .Select(x => new Choice<ReminderRepeat>(x, RepeatLabel(x))).ToArray();
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

        var form = new StackPanel { Margin = new Thickness(12, 0, 0, 0), Width = 380 };
        form.Children.Add(new TextBlock { Text = UiLanguage.T("العنوان", "Title") });
        form.Children.Add(_title);
        form.Children.Add(new TextBlock { Text = UiLanguage.T("الملاحظة", "Note"), Margin = new Thickness(0, 8, 0, 0) });
        form.Children.Add(_note);
        form.Children.Add(_scheduled);
        var schedule = new WrapPanel();
        Field(UiLanguage.T("التاريخ", "Date"), _date, schedule);
        Field(UiLanguage.T("الوقت", "Time"), _time, schedule);
        Field(UiLanguage.T("التكرار", "Repeat"), _repeat, schedule);
        form.Children.Add(schedule);
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        form.Children.Add(actions);
        // New and Save are built by Command, which returns the button; that return value is what
        // lets the read-only branch below hide them.
        var create = Command("NewReminder", UiLanguage.T("جديد", "New"), "add", Create, actions);
        var save = Command("SaveReminder", UiLanguage.T("حفظ", "Save"), "save", SaveAsync, actions);
        _complete = new Button { Name = "CompleteReminder", Content = UiLanguage.T("إكمال", "Complete"), MinWidth = 100 };
        UiStyle.SetIcon(_complete, "check");
        _delete = new Button { Name = "DeleteReminder", Content = UiLanguage.T("حذف", "Delete"), MinWidth = 100 };
        UiStyle.SetIcon(_delete, "delete");
        actions.Children.Add(_complete);
        actions.Children.Add(_delete);
        // A window without editing rights keeps Complete, hides New, Save and Delete, locks the
        // title and note, and disables the schedule checkbox.
        if (!canEdit)
        {
            create.Visibility = save.Visibility = _delete.Visibility = Visibility.Collapsed;
            _title.IsReadOnly = _note.IsReadOnly = true;
            _scheduled.IsEnabled = false;
        }

        var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        Field(UiLanguage.T("عرض", "Show"), _filter, top);
        var refresh = new Button { Content = UiLanguage.T("تحديث", "Refresh"), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8, 0, 0, 0) };
        top.Children.Add(refresh);
        var close = new Button { Content = UiLanguage.T("إغلاق", "Close"), HorizontalAlignment = HorizontalAlignment.Left, IsCancel = true, Margin = new Thickness(0, 8, 0, 0) };

        _root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(top, Dock.Top);
        var bottom = new StackPanel();
        bottom.Children.Add(_status);
        bottom.Children.Add(close);
        DockPanel.SetDock(bottom, Dock.Bottom);
        // Dock.Right is the end side of the flow, so the form follows the list in both languages.
        var formScroll = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Width = 400 };
        DockPanel.SetDock(formScroll, Dock.Right);
        // Top and bottom are added before the form and the list so they span the full width. The
        // list is added last and fills the space that remains.
        _root.Children.Add(top);
        _root.Children.Add(bottom);
        _root.Children.Add(formScroll);
        _root.Children.Add(_list);
        Content = _root;

        _scheduled.Checked += ToggleSchedule;
        _scheduled.Unchecked += ToggleSchedule;
        _repeat.SelectionChanged += (sender, e) => RepeatChanged(sender, e);
        _complete.Click += Complete;
        _delete.Click += Delete;
        close.Click += Close;
        refresh.Click += this.refresh;
        _filter.SelectionChanged += FilterChanged;
        _list.SelectionChanged += SelectionChanged;
        base.Closing += Closing;
        // Reset runs before Loaded, so the form holds its starting state while the first load is
        // still pending.
        Reset();
        // The list loads only once the window is shown, passing through Run.
        Loaded += async (_, _) => await Run(() => Reload());
    }

    /// <summary>Loads the item into the form; only an unfinished item can still be completed.</summary>
    private void Edit(ReminderItem item)
    {
        // Keeps the item so that later commands know which reminder the form holds.
        _selected = item;
        _title.Text = item.Title;
        _note.Text = item.Note ?? "";
        _scheduled.IsChecked = item.DueUtc is not null;
        // A scheduled item shows its due time converted from UTC to local time. An unscheduled
        // note proposes one hour from now, so opening it at 14:20 fills in 15:20.
        var due = item.DueUtc is { } utc ? BusinessPeriod.Local(utc) : RiyadhTime.Now.AddHours(1);
        _date.SelectedDate = due.Date;
        // The time is written as 24-hour "HH:mm" with the invariant culture, for example "17:05",
        // whatever the machine's culture.
        _time.Text = due.ToString("HH:mm", CultureInfo.InvariantCulture);
        RefreshSchedule();
        // Repeat is set after the schedule state has been refreshed. An item without a due time
        // always shows None, whatever Repeat it stores.
        _repeat.SelectedValue = item.DueUtc is null ? ReminderRepeat.None : item.Repeat;
        // A completed item cannot be completed again, but it can still be deleted; in a read-only
        // window Delete stays hidden anyway.
        _complete.IsEnabled = !item.Completed;
        _delete.IsEnabled = true;
    }
}
