/*
 * Builds a dialog over the target window's data grids. A combo box lists each grid by its number
 * and its first two visible column headers, and a scrollable list of check boxes shows the
 * selected grid's available columns. Ticks are kept in one dictionary keyed by column entry across
 * all grids, so switching grids keeps unsaved choices. Save checks every grid first, then applies
 * the choices, writes the target's layout, and on an IO or access failure puts every entry's
 * hidden flag back.
 */
using System.IO;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace SELVOBEX.POS.Desktop;

/// <summary>A small choice dialog for the columns in a window's data tables.</summary>
internal sealed class ColumnLayoutWindow : Window
{
    private readonly Window _target;
    private readonly ComboBox _tables;
    private readonly StackPanel _columns;
    /// <summary>
    /// Holds only columns the user has toggled; an absent entry falls back to its current state,
    /// read as !Hidden wherever the dictionary is queried.
    /// </summary>
    private readonly Dictionary<WindowLayoutSettings.Entry, bool> _choices;

    internal ColumnLayoutWindow(Window target)
    {
        _target = target;
        _tables = new ComboBox { MinWidth = 200, DisplayMemberPath = nameof(TableChoice.Name) };
        _columns = new StackPanel();
        _choices = new Dictionary<WindowLayoutSettings.Entry, bool>();
        Owner = target;
        Title = UiLanguage.T("تخصيص الأعمدة", "Customize columns");
        Width = 470;
        Height = 560;
        MinWidth = 350;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var shell = new DockPanel { Margin = new Thickness(14) };
        Content = shell;

        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        shell.Children.Add(header);
        header.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("اختر الأعمدة التي تريد إظهارها.", "Choose the columns to display."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13
        });
        header.Children.Add(_tables);

        var actions = new StackPanel();
        DockPanel.SetDock(actions, Dock.Bottom);
        shell.Children.Add(actions);
        actions.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(
                "الحفظ يشمل ترتيب الأعمدة وعرضها، وحجم النافذة وموقعها، لحسابك على هذا الجهاز.",
                "Saving includes column order and widths, and window size and position, for your account on this device."),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 4)
        });
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(buttons);
        var cancel = new Button { Content = UiLanguage.T("إلغاء", "Cancel"), IsCancel = true };
        buttons.Children.Add(cancel);
        cancel.Click += (_, _) => Close();
        var save = new Button { Content = UiLanguage.T("حفظ الإعدادات والتنسيق", "Save settings and layout"), IsDefault = true };
        buttons.Children.Add(save);
        save.Click += (_, _) => Save();

        shell.Children.Add(new ScrollViewer
        {
            Content = _columns,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });

        // Materialized once so combo box indexes match FindIndex below and the table numbers in
        // the labels.
        var grids = WindowLayoutSettings.Tables(target).ToArray();
        _tables.ItemsSource = grids
            .Select((grid, index) => new TableChoice(
                UiLanguage.T("الجدول ", "Table ") + (index + 1) + " — " +
                string.Join("، ", grid.Columns
                    .Where(x => x.Visibility == Visibility.Visible)
                    .Take(2)
                    .Select(x => x.Header is TextBlock text ? text.Text : x.Header?.ToString())),
                WindowLayoutSettings.Track(grid)))
            .ToArray();
        // Subscribed before SelectedIndex is set, so the initial selection fires ShowColumns and
        // fills the list.
        _tables.SelectionChanged += (_, _) => ShowColumns();
        // Prefers the first grid currently shown. FindIndex gives -1 when none is visible, for
        // example when every grid sits on a hidden tab, and the next step falls back to the first
        // grid. With no grids the index stays -1 and the list stays empty.
        _tables.SelectedIndex = Array.FindIndex(grids, x => x.IsVisible);
        if (_tables.SelectedIndex < 0 && grids.Length > 0)
        {
            _tables.SelectedIndex = 0;
        }
        // One grid needs no picker, so the combo box is collapsed for zero or one grid.
        _tables.Visibility = grids.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowColumns()
    {
        _columns.Children.Clear();
        // A cleared selection leaves the column list empty.
        if (_tables.SelectedItem is not TableChoice choice)
        {
            return;
        }
        choice.State.Load();
        // Sorted by DisplayIndex so the check boxes follow the on-screen column order. Unavailable
        // entries get no check box and are never changed here.
        foreach (var column in choice.State.Entries.Where(x => x.Available).OrderBy(x => x.Column.DisplayIndex))
        {
            var check = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = column.Label,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap
                },
                IsChecked = _choices.GetValueOrDefault(column, !column.Hidden),
                Margin = new Thickness(4, 7, 4, 7)
            };
            // Handlers attach after IsChecked is initialised, so building the list writes nothing
            // into the dictionary.
            check.Checked += (_, _) => _choices[column] = true;
            check.Unchecked += (_, _) => _choices[column] = false;
            _columns.Children.Add(check);
        }
    }

    private void Save()
    {
        // Every grid is validated, not just the one on screen, because choices may be pending for
        // any of them.
        var choices = ((IEnumerable<TableChoice>)_tables.ItemsSource).ToArray();
        foreach (var choice in choices)
        {
            choice.State.Load();
            var available = choice.State.Entries.Where(x => x.Available).ToArray();
            // Example: three available columns, two already hidden and never touched, and the
            // third unticked, so none resolves visible. The message shows and nothing is changed.
            // A grid with no available columns passes.
            if (available.Length > 0 && !available.Any(x => _choices.GetValueOrDefault(x, !x.Hidden)))
            {
                MessageBox.Show(this, UiLanguage.T("أبقِ عمودًا واحدًا ظاهرًا على الأقل في كل جدول.", "Keep at least one visible column in each table."), Title);
                return;
            }
        }

        // Snapshot of every entry's hidden flag, unavailable ones included, taken before any
        // SetHidden so a failed write can be undone.
        var previous = choices
            .SelectMany(x => x.State.Entries.Select(entry => (x.State, entry, entry.Hidden)))
            .ToArray();
        try
        {
            foreach (var choice in choices)
            {
                foreach (var column in choice.State.Entries.Where(x => x.Available))
                {
                    choice.State.SetHidden(column, !_choices.GetValueOrDefault(column, !column.Hidden));
                }
            }
            WindowLayoutSettings.Save(_target);
            // Setting DialogResult closes the dialog, and it is reached only after the layout was
            // written.
            DialogResult = true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are handled and rolled back; any other exception
            // propagates. The dialog stays open so the user can retry or cancel.
            foreach (var item in previous)
            {
                item.State.SetHidden(item.entry, item.Hidden);
            }
            App.Log(exception);
            MessageBox.Show(this, UiLanguage.T("تعذر حفظ التنسيق.", "Could not save the layout."), Title);
        }
    }

    /// <summary>
    /// Pairs a grid's display label with the layout state that Save and ShowColumns read and
    /// change.
    /// </summary>
    private sealed record TableChoice(string Name, WindowLayoutSettings.TableState State);
}
