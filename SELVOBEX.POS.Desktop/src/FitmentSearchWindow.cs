/*
 * Collects a make, an optional model, year and search word, asks the fitment service for matching
 * parts and shows them in a grid through Row wrappers. When the window loads it fills the make
 * list, and choosing or typing a make loads that make's models. Search replaces the grid rows and
 * selects the first one. Add or a double-click hands the selected row's match to the caller's
 * callback. Every service or callback failure is caught and shown in the status line instead of
 * being thrown.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

/// <summary>"Find the right item for the vehicle" — the everyday question at a
/// parts counter ("what does this car take"). A small window over the fitment
/// service; adding a row to the cart is left to the caller.</summary>
internal sealed class FitmentSearchWindow : Window
{
    private readonly ComboBox _make, _model;
    private readonly TextBox _year, _word;
    private readonly DataGrid _grid;
    private readonly TextBlock _status;
    /// <summary>
    /// This is the grid's ItemsSource, so SearchAsync refills it in place and the grid updates
    /// without being rebound; Rows exposes the same collection.
    /// </summary>
    private readonly ObservableCollection<Row> _rows = new();
    /// <summary>
    /// When this is null the window is lookup-only: the Add button is collapsed, and a double-click
    /// or AddAsync does nothing.
    /// </summary>
    private readonly Func<FitmentMatch, Task>? _add;

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>Whether to offer this window at all: never on a remote client,
    /// and only to a user who may view or manage products or create sales.</summary>
    internal static bool Allowed(Application.Abstractions.ICurrentUser user) =>
        !CentralClientRuntime.IsRemote
        && new[] { "products.view", "products.manage", "sales.create" }
            .Any(user.HasPermission);

    /// <summary>The rows currently shown in the results grid.</summary>
    internal IReadOnlyList<Row> Rows => _rows;

    internal FitmentSearchWindow(Func<FitmentMatch, Task>? addToCart = null)
    {
        _make = new ComboBox
        {
            Name = "FitmentMake",
            MinHeight = 32,
            Width = 170,
            IsEditable = true,
        };
        _model = new ComboBox
        {
            Name = "FitmentModel",
            MinHeight = 32,
            Width = 170,
            IsEditable = true,
        };
        // MaxLength caps the year at four characters but does not force digits; SearchAsync treats
        // any non-number as no year. Left-to-right keeps the digits in order inside a
        // right-to-left layout.
        _year = new TextBox
        {
            Name = "FitmentYear",
            MinHeight = 32,
            Width = 80,
            FlowDirection = FlowDirection.LeftToRight,
            MaxLength = 4,
        };
        _word = new TextBox
        {
            Name = "FitmentWord",
            MinHeight = 32,
            Width = 170,
        };
        _grid = new DataGrid
        {
            Name = "FitmentResults",
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            MinRowHeight = 32,
            SelectionMode = DataGridSelectionMode.Single,
        };
        _status = new TextBlock
        {
            Name = "FitmentSearchStatus",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };
        _add = addToCart;

        Title = T("بحث قطع الغيار بالسيارة", "Find parts by vehicle");
        Width = 1000;
        Height = 620;
        MinWidth = 640;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Child controls inherit this, so the whole form is mirrored for Arabic; the year box
        // overrides it.
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;

        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;

        // Filter row: make, model, year and a word of the name or number.
        var filter = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        AddLabeled(filter, T("الشركة", "Make"), _make);
        AddLabeled(filter, T("الطراز", "Model"), _model);
        AddLabeled(filter, T("السنة", "Year"), _year);
        AddLabeled(filter, T("كلمة من الاسم أو الرقم", "A word of the name or number"), _word);
        // IsDefault makes Enter in any filter field press this button.
        var searchBtn = new Button
        {
            Name = "FitmentSearch",
            Content = T("بحث", "Search"),
            MinWidth = 90,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 4),
            IsDefault = true,
        };
        UiStyle.SetIcon(searchBtn, "search");
        searchBtn.Click += async (_, _) => await SearchAsync();
        filter.Children.Add(searchBtn);
        DockPanel.SetDock(filter, Dock.Top);
        root.Children.Add(filter);

        var footer = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var add = new Button
        {
            Name = "FitmentAdd",
            Content = T("إضافة للسلة", "Add to cart"),
            MinWidth = 120,
            Margin = new Thickness(0, 4, 8, 0),
            Foreground = System.Windows.Media.Brushes.White,
            Visibility = _add == null ? Visibility.Collapsed : Visibility.Visible,
        };
        add.SetResourceReference(Control.BackgroundProperty, "PrimaryBrush");
        UiStyle.SetIcon(add, "cart");
        add.Click += async (_, _) => await AddAsync();
        // IsCancel lets Escape close the window, and a click closes it as well.
        var close = new Button
        {
            Content = T("إغلاق", "Close"),
            IsCancel = true,
            MinWidth = 100,
            Margin = new Thickness(0, 4, 0, 0),
        };
        close.Click += (_, _) => Close();
        footer.Children.Add(add);
        footer.Children.Add(close);
        // The footer buttons sit above the status text.
        var bottom = new StackPanel { Children = { footer, _status } };
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        // Ordering: part name first, then its number, vehicle, price, stock.
        // The search text above is "a word of the name or number", so the grid
        // leads with the same two. The name is the widest column.
        foreach (var (header, binding, width) in new[]
        {
            (T("القطعة", "Part"), "Name", 2.0),
            (T("الرقم", "No."), "Number", 0.8),
            (T("السيارة", "Vehicle"), "Vehicle", 1.8),
            (T("السعر", "Price"), "Price", 0.9),
            (T("المتوفر", "Stock"), "Stock", 0.7),
        })
        {
            // Star widths share the free space in proportion, so Part gets 2.0 of the 6.2 total,
            // about a third. MinWidth keeps the narrow columns readable.
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(binding),
                Width = new DataGridLength(width, DataGridLengthUnitType.Star),
                MinWidth = 60,
            });
        }
        _grid.ItemsSource = _rows;
        // The grid is added last so that the DockPanel's last child fills the space between the
        // filter row and the bottom panel.
        root.Children.Add(_grid);

        // A double-click adds whichever row is selected, and only when a callback exists.
        _grid.MouseDoubleClick += async (_, _) =>
        {
            if (_add != null) await AddAsync();
        };

        // Models load when the make is chosen. The make can also be typed (it is
        // editable, so a brand the list does not know yet can be entered) —
        // losing focus is the commit point for that case.
        _make.SelectionChanged += async (_, _) =>
            await LoadModelsAsync(_make.SelectedItem as string);
        // Picking a make from the list and then leaving the box loads the models twice for the
        // same make.
        _make.LostFocus += async (_, _) => await LoadModelsAsync(_make.Text);

        Loaded += async (_, _) =>
        {
            try
            {
                // A failure here leaves the make list empty and shows the message. Focus goes to
                // the make box so typing can start at once.
                _make.ItemsSource = await AppServices.Get<IFitmentService>().MakesAsync();
                _make.Focus();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Status(UiLanguage.Pick(ex.Message), error: true);
            }
        };
    }

    private async Task LoadModelsAsync(string? make)
    {
        // A blank make keeps the current model list unchanged.
        if (string.IsNullOrWhiteSpace(make)) return;
        try
        {
            // The make is trimmed here, but SearchAsync passes the make text as typed.
            _model.ItemsSource = await AppServices.Get<IFitmentService>().ModelsAsync(make.Trim());
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Status(UiLanguage.Pick(ex.Message), error: true);
        }
    }

    /// <summary>Pre-fill the form, so a cashier does not retype a vehicle that
    /// is already known. A missing model, year or word leaves that field empty.</summary>
    internal void Enter(string make, string? model, int? year, string? word)
    {
        // Only the fields are filled; no search runs until SearchAsync is called. Setting the make
        // text does not load the models by itself.
        _make.Text = make;
        _model.Text = model ?? "";
        // The year is written with invariant culture so that SearchAsync's invariant parse reads
        // it back, for example 2015 becomes "2015".
        _year.Text = year is int y ? y.ToString(CultureInfo.InvariantCulture) : "";
        _word.Text = word ?? "";
    }

    internal async Task SearchAsync()
    {
        // Only the make is required; model, year and word may be empty.
        if (string.IsNullOrWhiteSpace(_make.Text))
        {
            Status(T("اختر الشركة المصنعة.", "Choose the make."), error: true);
            return;
        }
        // " 2015 " parses to 2015, while "" or "20a5" gives null, and the search then runs without
        // a year and shows no warning.
        int? year = int.TryParse(_year.Text.Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int y) ? y : null;
        try
        {
            IReadOnlyList<FitmentMatch> results =
                await AppServices.Get<IFitmentService>().SearchAsync(
                    _make.Text, _model.Text, year, _word.Text);
            // The old rows are cleared only after the service has answered, so a failed search
            // keeps the previous results on screen.
            _rows.Clear();
            foreach (FitmentMatch m in results) _rows.Add(new Row(m));
            // Selecting the first row lets Add work straight after a search, without an extra
            // click.
            if (_rows.Count > 0) _grid.SelectedIndex = 0;
            // An empty result is shown in the error colour; otherwise a count appears, for example
            // "12 parts.".
            Status(_rows.Count == 0
                    ? T("لا توجد قطع مسجلة لهذه السيارة.",
                        "No parts are recorded for this vehicle.")
                    : T($"{_rows.Count} قطعة.", $"{_rows.Count} parts."),
                error: _rows.Count == 0);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Status(UiLanguage.Pick(ex.Message), error: true);
        }
    }

    internal async Task AddAsync()
    {
        // With no callback or no selected row this returns silently and shows no message.
        if (_add == null || _grid.SelectedItem is not Row row) return;
        try
        {
            // The confirmation uses the row's display name in the current language.
            await _add(row.Match);
            Status(T("أضيفت " + row.Name + " للسلة.", "Added " + row.Name + " to the cart."), error: false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Status(UiLanguage.Pick(ex.Message), error: true);
        }
    }

    /// <summary>
    /// The status line holds one message, so each call replaces the previous text and colour.
    /// </summary>
    private void Status(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = error ? ThemeBrushes.Error : ThemeBrushes.Success;
    }

    /// <summary>
    /// Stacks a caption above its input and adds the pair to the wrapping filter row.
    /// </summary>
    private static void AddLabeled(WrapPanel filter, string label, FrameworkElement input)
        => filter.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, 0, 10, 4),
            Children =
            {
                new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 3) },
                input,
            },
        });

    /// <summary>One grid row: display strings for a <see cref="FitmentMatch"/>.</summary>
    internal sealed class Row
    {
        /// <summary>
        /// Each property below is computed from the match on every read; nothing is cached.
        /// </summary>
        public Row(FitmentMatch match) => Match = match;
        public FitmentMatch Match { get; }
        public string Name => UiLanguage.Name(Match.Name, Match.NameEn);
        public string Number => Match.ProductNumber;
        /// <summary>
        /// A non-blank note is appended after " · ", for example the vehicle text followed by " · "
        /// and the note. A blank note adds nothing.
        /// </summary>
        public string Vehicle => Match.Vehicle
            + (string.IsNullOrWhiteSpace(Match.Note) ? "" : " · " + Match.Note);
        public string Price => ShelfPricing.Money(Match.SalePrice);
        /// <summary>
        /// With "0.##", 12 shows as "12", 2.5 as "2.5" and 1.234 as "1.23", always with a dot as
        /// the decimal separator.
        /// </summary>
        public string Stock => Match.Stock.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
