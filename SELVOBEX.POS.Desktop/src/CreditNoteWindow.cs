/*
 * Builds, entirely in code, a modal WPF window that turns a saved sales invoice into a separate
 * return document. On load it reads the invoice receipt and its returnable lines, wraps each line
 * in a ReturnRow whose selection, typed quantity and serials drive live totals, and shows either a
 * refund-account list or installment-provider fields depending on how the invoice was paid.
 * Confirming validates the rows and sends the chosen lines to the credit-note or
 * installment-refund service, then passes the result to a shared handler that kicks fiscal
 * sending, may print, and closes the window with DialogResult true. Two flags, _saving and
 * _committed, gate every action and the window close. If an installment refund fails while a
 * central request for this invoice is still pending, the window waits for that request's
 * completion event and finishes through the same handler.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Licensing.Services;
using System.Runtime.CompilerServices;
using System.Text.Json;
using SELVOBEX.POS.Infrastructure.Central;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;
using System.Windows.Media;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// شاشة إضافة مرتجع لفاتورة محفوظة. يحمّل الفاتورة من النظام.
/// المرتجع يستقل عن الفاتورة الأصلية ويُحدّث المخزون والرصيد
/// حسب طريقة رد المبلغ (الآجل أولًا).
/// </summary>
sealed class CreditNoteWindow : Window
{
    static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// Item for the refund-account combo box. Guid.Empty marks the entry meaning the original
    /// invoice payment methods, which makes the submit handler call CreateAsync instead of
    /// CreateWithRefundAccountAsync.
    /// </summary>
    sealed record RefundOption(Guid Id, string Name);

    /// <summary>
    /// Bindable view of one returnable invoice line. It keeps the numeric quantity and the text the
    /// user typed side by side, so an unparsable entry stays visible in the cell while the last
    /// good number is kept. IsValidQuantity records whether the text is usable, and Selected
    /// follows whether the quantity is above zero.
    /// </summary>
    internal sealed class ReturnRow : INotifyPropertyChanged
    {
        readonly ReturnableLine _line;
        bool _selected;
        decimal _quantity;
        string _quantityText;
        public bool IsValidQuantity { get; private set; } = true;

        public ReturnRow(ReturnableLine line)
        {
            _line = line;
            // Starts unselected at zero. The text uses the invariant culture with up to four
            // decimals, matching the format that QuantityText parses back.
            _quantity = 0;
            _quantityText = _quantity.ToString("0.####",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        public SELVOBEX.POS.Domain.Catalog.ProductUnitSnapshot? Unit => _line.UnitSnapshot;

        public IReadOnlyList<string> LookupBarcodes => _line.LookupBarcodes;

        public Guid Id => _line.Id;
        /// <summary>
        /// The unit name is appended in brackets, so lines of the same product in different units
        /// stay distinguishable in the grid, the search and the serial dialog title.
        /// </summary>
        public string Name =>
            _line.Name + (_line.UnitSnapshot != null
                ? " [" + _line.UnitSnapshot.Name + "]"
                : "");
        public decimal Original => _line.OriginalQuantity;
        public decimal Returned => _line.ReturnedQuantity;
        /// <summary>
        /// Clamped at zero, so a line already returned in full shows 0 rather than a negative
        /// number. Every range check in the window compares against this value.
        /// </summary>
        public decimal Remaining => Math.Max(0, Original - Returned);

        /// <summary>
        /// كود المنتج من اللقطة المجمّدة. يبقى ثابتًا حتى لو غيّر
        /// الفهرس اسم الوحدة.
        /// </summary>
        public string Code => _line.UnitSnapshot?.ProductCode ?? "—";
        public decimal Discount => _line.OriginalDiscount;

        /// <summary>
        /// Per-unit amount shown in the Price column and used for ReturnValue. It is set once, when
        /// the row is created from the matched printed receipt line.
        /// </summary>
        public decimal PaidUnit { get; init; }
        /// <summary>
        /// Negative quantities count as zero here. Example: PaidUnit 12.345 and quantity 2 give
        /// 24.69 after rounding to two decimals. This is the figure summed into the return total
        /// chip.
        /// </summary>
        public decimal ReturnValue => Math.Round(PaidUnit * Math.Max(0, _quantity), 2);
        public bool TracksSerialNumbers => _line.TracksSerialNumbers;
        /// <summary>
        /// Number of base units in one unit of this line, or 1 when the line has no unit snapshot.
        /// The serial dialog multiplies by it because devices are counted per base unit.
        /// </summary>
        public decimal BaseFactor => _line.UnitSnapshot?.BaseFactor ?? 1;
        public IReadOnlyList<string> AvailableSerials =>
            _line.AvailableSerialNumbers ?? [];
        public IReadOnlyList<string>? SerialNumbers { get; private set; }
        public string SerialSummary =>
            T("أرقام ", "Serials ") + (SerialNumbers?.Count ?? 0);

        /// <summary>
        /// Replaces the chosen serial list and refreshes the button caption. The list is not
        /// checked against Quantity here.
        /// </summary>
        public void SetSerialNumbers(IReadOnlyList<string> numbers)
        {
            SerialNumbers = numbers;
            Changed(nameof(SerialSummary));
        }

        /// <summary>
        /// يُعيّن الصنف جاهزًا للإرجاع الكامل بضغطة واحدة. إن لم يبقَ
        /// منه شيء (مرتجع كامل سابق) يبقى غير محدد دون أي تعديل.
        /// </summary>
        public void SelectFull()
        {
            if (Remaining <= 0) { Selected = false; return; }
            // Quantity is assigned before Selected. The Quantity setter already marks the row
            // selected, so the Selected assignment that follows returns early, and the serials are
            // then reset to every available one.
            Quantity = Remaining;
            Selected = true;
            SetSerialNumbers(AvailableSerials);
        }

        public bool Selected
        {
            get => _selected;
            set
            {
                // Returning early on an unchanged value keeps the setter from raising
                // notifications and resetting the quantity again.
                if (_selected == value) return;
                _selected = value;
                if (!value)
                {
                    // Deselecting clears the quantity to 0, clears the serials and forces the row
                    // valid again, so an earlier bad entry in an unselected row no longer counts
                    // as invalid.
                    _quantity = 0; _quantityText = "0"; IsValidQuantity = true;
                    SetSerialNumbers([]);
                    Changed(nameof(Quantity));
                    Changed(nameof(QuantityText));
                }
                // Selecting a row that has no quantity yet fills it with the full remaining amount
                // and all available serials. A row that already has a positive quantity keeps it.
                if (value && _quantity <= 0)
                {
                    _quantity = Remaining;
                    _quantityText = _quantity.ToString("0.####",
                        System.Globalization.CultureInfo.InvariantCulture);
                    IsValidQuantity = true;
                    SetSerialNumbers(AvailableSerials);
                    Changed(nameof(Quantity));
                    Changed(nameof(QuantityText));
                }
                Changed();
            }
        }

        public decimal Quantity
        {
            get => _quantity;
            set
            {
                // Assignments from code take the value as given. IsValidQuantity is forced true
                // without comparing to Remaining, and the selection is written straight to
                // _selected from the sign, which bypasses the Selected setter and its auto-fill.
                _quantity = value;
                _quantityText = value.ToString("0.####",
                    System.Globalization.CultureInfo.InvariantCulture);
                IsValidQuantity = true;
                _selected = value > 0;
                Changed();
                Changed(nameof(QuantityText));
                Changed(nameof(Selected));
            }
        }

        public string QuantityText
        {
            get => _quantityText;
            set
            {
                // Identical text is ignored, which also stops the two-way binding's own echo from
                // re-running the parse.
                if (_quantityText == value) return;
                _quantityText = value;
                // Before parsing, Arabic-Indic and Extended Arabic-Indic digits are mapped to
                // ASCII digits, and the comma, Arabic comma, Arabic decimal separator and Arabic
                // thousands separator all become a dot. Only a leading sign and a decimal point
                // are then accepted. Example: "١٫٥" becomes "1.5" and parses to 1.5. Inner spaces
                // or a second dot make the parse fail.
                if (decimal.TryParse(new string((value ?? "").Trim().Select(c => c switch
                    {
                        >= '٠' and <= '٩' => (char)('0' + c - '٠'),
                        >= '۰' and <= '۹' => (char)('0' + c - '۰'),
                        ',' or '،' or '٫' or '٬' => '.',
                        _ => c
                    }).ToArray()), System.Globalization.NumberStyles.AllowLeadingSign |
                        System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture, out var quantity))
                {
                    _quantity = quantity;
                    // A parsed value outside 0..Remaining is still stored and still drives
                    // Selected, but it is flagged invalid. With Remaining 3, typing 5 leaves the
                    // row selected with quantity 5 and IsValidQuantity false, so the row is left
                    // out of the totals and blocks submit.
                    IsValidQuantity = quantity >= 0 && quantity <= Remaining;
                    _selected = quantity > 0;
                    Changed(nameof(Quantity));
                    Changed(nameof(Selected));
                }
                else
                {
                    // Unparsable text keeps the previous numeric quantity and selection and only
                    // marks the row invalid.
                    IsValidQuantity = false;
                }
                Changed();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Every notification for Quantity, QuantityText or Selected is followed by one for
        /// ReturnValue. This keeps the value column and the window totals, which listen to any
        /// property change, in step.
        /// </summary>
        void Changed([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            if (name is nameof(Quantity) or nameof(QuantityText) or nameof(Selected))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReturnValue)));
        }
    }

    /// <summary>
    /// True while a save or a recovered central result is being processed. It blocks submit, row
    /// search edits and closing the window.
    /// </summary>
    bool _saving;
    /// <summary>
    /// Set once a credit note exists and never reset, so the same window cannot submit twice.
    /// </summary>
    bool _committed;
    readonly ObservableCollection<ReturnRow> _rows = [];

    internal CreditNoteWindow(Guid invoiceId)
    {
        // Column header template that wraps and centers long titles. The template binds to the
        // header content itself.
        FrameworkElementFactory WrappedHeader()
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding());
            text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            text.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            return text;
        }

        var workArea = SystemParameters.WorkArea;
        Title = T("إرجاع أصناف الفاتورة", "Return invoice items");
        // The preferred size is capped at the screen work area minus 40 pixels. The minimums are
        // capped at the work area too, so they never exceed a small screen.
        Width = Math.Min(1240, workArea.Width - 40);
        Height = Math.Min(860, workArea.Height - 40);
        MinWidth = Math.Min(760, workArea.Width);
        MinHeight = Math.Min(560, workArea.Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;

        // The top area holds the heading, the full-return button and the original invoice amounts.
        // The invoice line search installed further down is given this same panel.
        var status = new StackPanel();
        DockPanel.SetDock(status, Dock.Top);
        root.Children.Add(status);
        var main = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        status.Children.Add(main);
        var returnAll = new Button
        {
            Name = "ReturnAllButton",
            Content = T("إرجاع الفاتورة كاملة", "Return full invoice"),
            MinWidth = 0,
            Padding = new Thickness(12, 4, 12, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        UiStyle.SetIcon(returnAll, "refresh");
        DockPanel.SetDock(returnAll, Dock.Right);
        main.Children.Add(returnAll);
        var headings = new StackPanel();
        main.Children.Add(headings);
        var heading = new TextBlock { Name = "ReturnHeading", FontWeight = FontWeights.Bold,
            Text = T("إرجاع أصناف الفاتورة", "Return invoice items") };
        heading.SetResourceReference(FontSizeProperty, "Ui.TitleSize");
        heading.SetResourceReference(ForegroundProperty, "PrimaryDarkBrush");
        headings.Children.Add(heading);
        var hint = new TextBlock
        {
            Text = T("أدخل كمية المرتجع بجانب الصنف؛ لا تتجاوز الكمية المتبقية.", "Enter the return quantity beside the item, within the remaining quantity."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 0)
        };
        hint.SetResourceReference(ForegroundProperty, "MutedBrush");
        headings.Children.Add(hint);
        var invoiceAmounts = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        status.Children.Add(invoiceAmounts);
        // Adds a labelled chip to the given panel and returns only its value TextBlock, which the
        // caller keeps and updates later.
        TextBlock AmountChip(Panel host, string label, string name)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            var caption = new TextBlock
            {
                Text = label + "  ",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            caption.SetResourceReference(ForegroundProperty, "MutedBrush");
            line.Children.Add(caption);
            var value = new TextBlock
            {
                Name = name,
                FontWeight = FontWeights.SemiBold,
                FlowDirection = FlowDirection.LeftToRight
            };
            value.SetResourceReference(FontSizeProperty, "Ui.TableSize");
            line.Children.Add(value);
            var chipClass = new Border
            {
                Child = line,
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(0, 0, 6, 4),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5)
            };
            chipClass.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            chipClass.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            host.Children.Add(chipClass);
            return value;
        }
        var originalTotal = AmountChip(invoiceAmounts, T("الإجمالي", "Total"), "ReturnOriginalTotal");
        var originalPaid = AmountChip(invoiceAmounts, T("المدفوع", "Paid"), "ReturnOriginalPaid");
        var originalDue = AmountChip(invoiceAmounts, T("المتبقي", "Due"), "ReturnOriginalDue");

        // The footer is docked before the grid is added, so the grid can be the DockPanel's last
        // child.
        var footer = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var summary = new WrapPanel();
        var summaryCard = new Border
        {
            Name = "ReturnSummaryCard",
            Child = summary,
            Margin = new Thickness(0, 0, 0, 4)
        };
        footer.Children.Add(summaryCard);
        var itemsValue = AmountChip(summary, T("الأصناف المختارة", "Items selected"), "ReturnItemsCount");
        var quantityValue = AmountChip(summary, T("الكمية المرتجعة", "Quantity returned"), "ReturnQuantity");
        var discountValue = AmountChip(summary, T("خصم الفاتورة الأصلية", "Original invoice discount"), "ReturnInvoiceDiscount");
        var returnTotal = AmountChip(summary, T("قيمة المرتجع (شامل الضريبة)", "Return value (VAT included)"), "ReturnTotal");
        var discountNote = new TextBlock
        {
            Text = T("خصم الفاتورة يُطبق بنسبة الكمية المرتجعة ولا يُخصم مرتين.",
                "The invoice discount applies in proportion to the returned quantity, never twice."),
            FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4)
        };
        discountNote.SetResourceReference(ForegroundProperty, "MutedBrush");
        footer.Children.Add(discountNote);
        // Counts only rows that are both selected and valid, so an invalid row drops out of all
        // three figures until it is corrected. The original-discount chip is not touched here; it
        // is filled once on load.
        void RefreshTotals()
        {
            var selectedRows = _rows.Where(x => x.Selected && x.IsValidQuantity).ToList();
            itemsValue.Text = selectedRows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            quantityValue.Text = selectedRows.Sum(x => x.Quantity).ToString("0.####",
                System.Globalization.CultureInfo.InvariantCulture);
            returnTotal.Text = selectedRows.Sum(x => x.ReturnValue).ToString("N2",
                System.Globalization.CultureInfo.InvariantCulture) + " ⃁";
        }
        // Each row added to the collection gets a handler that recomputes totals on any change to
        // that row. Rows are only added during load, so this is where every row is wired.
        _rows.CollectionChanged += (_, e) =>
        {
            foreach (var row in e.NewItems?.OfType<ReturnRow>() ?? [])
                row.PropertyChanged += (_, _) => RefreshTotals();
            RefreshTotals();
        };

        var refund = new StackPanel();
        footer.Children.Add(refund);
        refund.Children.Add(new TextBlock { Text = T("رد المبلغ عبر (الآجل يُخفض أولًا تلقائيًا)",
            "Refund via (outstanding credit is reduced first)"), Margin = new Thickness(0, 0, 0, 2) });
        var refundAccount = new ComboBox
        {
            Name = "ReturnRefundAccount", DisplayMemberPath = "Name",
            SelectedValuePath = "Id", Margin = new Thickness(0, 0, 0, 6)
        };
        refund.Children.Add(refundAccount);
        refund.Children.Add(new TextBlock { Text = T("سبب الإرجاع (مطلوب)",
            "Return reason (required)"), Margin = new Thickness(0, 2, 0, 2) });
        var reason = new TextBox { Name = "ReturnReason", MaxLength = 500, Margin = new Thickness(0, 0, 0, 4) };
        refund.Children.Add(reason);
        // The two labels are taken back out by position, 0 and 2, in the order of the Add calls
        // above. They are then re-laid into a three-column grid with a 12-pixel gutter, with the
        // reason in the first column and the refund account in the third. Reordering those Add
        // calls would break these casts.
        var refundLabel = (TextBlock)refund.Children[0];
        var reasonLabel = (TextBlock)refund.Children[2];
        refund.Children.Clear();
        var fields = new Grid();
        fields.ColumnDefinitions.Add(new ColumnDefinition());
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        fields.ColumnDefinitions.Add(new ColumnDefinition());
        var reasonField = new StackPanel();
        reasonField.Children.Add(reasonLabel);
        reasonField.Children.Add(reason);
        fields.Children.Add(reasonField);
        var refundField = new StackPanel();
        refundField.Children.Add(refundLabel);
        refundField.Children.Add(refundAccount);
        Grid.SetColumn(refundField, 2);
        fields.Children.Add(refundField);
        refund.Children.Add(fields);

        // Hidden by default. Load shows it in place of the refund-account field only when the
        // invoice has an installment payment and a user is signed in.
        var installmentFields = new StackPanel { Visibility = Visibility.Collapsed };
        var installmentProvider = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var installmentReference = new TextBox { MaxLength = 100 };
        var installmentAmount = new TextBox();
        NumericTouchInput.SetMode(installmentAmount, "Decimal");
        installmentFields.Children.Add(installmentProvider);
        var installmentInputs = new WrapPanel();
        installmentInputs.Children.Add(InstallmentGrid.Field("مرجع المرتجع", "Provider refund reference", installmentReference, 245));
        installmentInputs.Children.Add(InstallmentGrid.Field("المبلغ المعتمد", "Approved amount", installmentAmount, 155));
        installmentFields.Children.Add(installmentInputs);
        refund.Children.Add(installmentFields);
        // Stays null unless the installment refund source loads. A non-null value is what sends
        // submit down the installment path.
        IInstallmentRefunds? installmentRefunds = null;
        var user = AppServices.Get<ICurrentUser>();

        // Both the default tick and whether it can be changed depend on the sales.print
        // permission.
        var print = new CheckBox
        {
            Content = T("معاينة وطباعة المرتجع بعد الحفظ", "Preview and print return after saving"),
            IsChecked = user.HasPermission("sales.print"),
            IsEnabled = user.HasPermission("sales.print"),
            Margin = new Thickness(0, 4, 0, 2)
        };
        refund.Children.Add(print);
        var documentNote = new TextBlock
        {
            Text = T("يُحفظ الإرجاع مستندًا مستقلًا مرتبطًا بالفاتورة؛ وللفاتورة الضريبية يُصدر إشعار دائن دون تعديل الأصل.",
                "Saved as a separate document linked to the invoice; a tax invoice gets a credit note without changing the original."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5,
            Foreground = ThemeBrushes.Warning,
            Margin = new Thickness(0, 2, 0, 6)
        };
        refund.Children.Add(documentNote);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        refund.Children.Add(actions);
        // Starts disabled. Load enables it only when some line still has a remaining quantity and
        // the user holds sales.return.
        var submit = new Button
        {
            Name = "ReturnSubmit",
            Content = T("اعتماد الإرجاع", "Confirm return"),
            IsEnabled = false,
            MinWidth = 140,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 8, 0)
        };
        submit.SetResourceReference(BackgroundProperty, "PrimaryBrush");
        UiStyle.SetIcon(submit, "check");
        actions.Children.Add(submit);
        var cancel = new Button
        {
            Content = T("إغلاق", "Close"),
            MinWidth = 100
        };
        UiStyle.SetIcon(cancel, "close");
        cancel.Click += (_, _) => Close();
        actions.Children.Add(cancel);
        var error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrushes.Error,
            Margin = new Thickness(0, 4, 0, 0)
        };
        refund.Children.Add(error);

        // A NaN RowHeight lets rows grow with wrapped names, while MinRowHeight sets the lower
        // bound.
        var grid = new DataGrid
        {
            Name = "ReturnLinesGrid", AutoGenerateColumns = false, IsReadOnly = false,
            CanUserAddRows = false, CanUserDeleteRows = false, ItemsSource = _rows,
            RowHeight = double.NaN,
            MinRowHeight = 36,
            VerticalContentAlignment = VerticalAlignment.Center,
            MinHeight = 100
        };
        // Added last, so the DockPanel's last-child fill gives the grid all the space between the
        // top panel and the footer.
        root.Children.Add(grid);
        grid.SetResourceReference(FontSizeProperty, "Ui.TableSize");
        // The header style is based on the theme's own header style, so only the font size,
        // padding and wrapping template change.
        var headerStyle = new Style(typeof(DataGridColumnHeader), (Style)FindResource(typeof(DataGridColumnHeader)));
        headerStyle.Setters.Add(new Setter(FontSizeProperty, new DynamicResourceExtension("Ui.TableSize")));
        headerStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(6, 4, 6, 4)));
        headerStyle.Setters.Add(new Setter(ContentTemplateProperty, new DataTemplate { VisualTree = WrappedHeader() }));
        grid.Resources[typeof(DataGridColumnHeader)] = headerStyle;
        grid.Columns.Add(ReturnTablePresentation.CodeColumn("Code", "Selected"));
        var returnColumns = new[]
        {
            new { Header = T("الصنف", "Item"), Path = "Name" },
            new { Header = T("السعر", "Price"), Path = "PaidUnit" },
            new { Header = T("المتبقي", "Remaining"), Path = "Remaining" }
        };
        // Final display order of the columns, applied after all of them are added. The serial
        // column is not listed, so it stays after these five.
        string[] order = ["Code", "Name", "QuantityText", "Remaining", "PaidUnit"];
        foreach (var item in returnColumns)
        {
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = item.Header,
                Binding = new Binding(item.Path)
                {
                    StringFormat = item.Path is "Name" or "Code" ? null :
                        item.Path == "PaidUnit" ? "N2" : "0.####"
                },
                IsReadOnly = true,
                Width = new DataGridLength(item.Path == "Name" ? 2.2 : .8, DataGridLengthUnitType.Star),
                MinWidth = item.Path == "Name" ? 110 : item.Path == "Code" ? 90 : 58
            });
        }
        var quantityCell = new FrameworkElementFactory(typeof(TextBox));
        // Two-way on every keystroke, so parsing, the validity flag and the totals update while
        // the user types.
        quantityCell.SetBinding(TextBox.TextProperty, new Binding(nameof(ReturnRow.QuantityText))
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        quantityCell.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        quantityCell.SetValue(HeightProperty, 26.0);
        quantityCell.SetValue(MinHeightProperty, 22.0);
        quantityCell.SetValue(MarginProperty, new Thickness(2));
        quantityCell.SetValue(PaddingProperty, new Thickness(4, 1, 4, 1));
        quantityCell.SetValue(HorizontalContentAlignmentProperty, HorizontalAlignment.Center);
        quantityCell.SetValue(VerticalContentAlignmentProperty, VerticalAlignment.Center);
        quantityCell.SetValue(NumericTouchInput.ModeProperty, "Decimal");
        var quantityColumn = new DataGridTemplateColumn
        {
            Header = T("عدد المرتجع", "Return quantity"),
            SortMemberPath = nameof(ReturnRow.QuantityText),
            Width = new DataGridLength(1.1, DataGridLengthUnitType.Star),
            MinWidth = 110,
            CellTemplate = new DataTemplate { VisualTree = quantityCell }
        };
        grid.Columns.Add(quantityColumn);

        // Each key is resolved to exactly one column: the quantity template column directly, the
        // code column by its sort path, and the others by binding path. Single throws when a key
        // matches no column or several, so these keys must keep matching the paths used above.
        for (var i = 0; i < order.Length; i++)
        {
            (order[i] == nameof(ReturnRow.QuantityText) ? quantityColumn :
                order[i] == "Code" ? grid.Columns.Single(c => c.SortMemberPath == "Code") :
                    grid.Columns.OfType<DataGridTextColumn>().Single(
                        c => (c.Binding as Binding)?.Path.Path == order[i])).DisplayIndex = i;
        }
        // The quantity box takes its font size from the enclosing DataGrid, so it follows the
        // Ui.TableSize resource.
        quantityCell.SetBinding(FontSizeProperty, new Binding(nameof(FontSize))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor,
                typeof(DataGrid), 1)
        });
        // عدد الأجهزة الظاهر في العمود يظل ملخصًا والنقر عليه يفتح
        // إدخال الأرقام.
        var serialCell = new FrameworkElementFactory(typeof(Button));
        serialCell.SetBinding(ContentProperty, new Binding(nameof(ReturnRow.SerialSummary)));
        // Tag is bound to the row itself, so the click handler can reach it from the sender.
        serialCell.SetBinding(TagProperty, new Binding());
        serialCell.SetValue(MinWidthProperty, 0.0);
        serialCell.SetValue(PaddingProperty, new Thickness(4, 1, 4, 1));
        // Serial buttons are disabled for users without sales.serial.use.
        serialCell.SetValue(IsEnabledProperty, user.HasPermission("sales.serial.use"));
        serialCell.AddHandler(Button.ClickEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is not Button { Tag: ReturnRow row } || !row.TracksSerialNumbers) return;

            try
            {
                // A row with no quantity is first filled with the full remaining amount, which
                // also selects it.
                if (row.Quantity <= 0) row.Quantity = row.Remaining;
                // The device count covers the whole remaining amount in base units, not the
                // current quantity. Example: Remaining 2 with BaseFactor 6 gives 12 devices; if
                // only 10 serials are available, up to 2 may be left unassigned.
                var count = (int)decimal.Round(row.Remaining * row.BaseFactor);
                var window = new SerialNumbersWindow(
                    row.Name, count, row.AvailableSerials, row.SerialNumbers,
                    Math.Max(0, count - row.AvailableSerials.Count))
                { Owner = this };
                if (window.ShowDialog() == true)
                {
                    // The dialog's answer is turned back into a quantity. When every device is
                    // accounted for, the row takes Remaining exactly, so division rounding cannot
                    // creep in. Otherwise the base units are divided by BaseFactor, so 6 devices
                    // at factor 6 give 1.
                    var assigned = window.Numbers.Count + window.Unassigned;
                    row.Quantity = assigned == count ? row.Remaining :
                        assigned / row.BaseFactor;
                    row.SetSerialNumbers(window.Numbers);
                }
            }
            catch (Exception ex) { error.Text = UiLanguage.Pick(ex.Message); }
        }));
        var serialColumn = new DataGridTemplateColumn
        {
            Header = T("الأجهزة المرتجعة", "Returned devices"),
            CellTemplate = new DataTemplate { VisualTree = serialCell },
            Width = 110,
            Visibility = Visibility.Collapsed
        };
        grid.Columns.Add(serialColumn);
        ReturnTablePresentation.Apply(grid);
        // Runs SelectFull on every row, which leaves fully returned rows unselected. A default
        // reason is filled in only when none has been typed.
        returnAll.Click += (_, _) =>
        {
            foreach (var row in _rows) row.SelectFull();
            if (string.IsNullOrWhiteSpace(reason.Text))
                reason.Text = T("إرجاع الفاتورة كاملة", "Full invoice return");
        };

        // Hooks the shared invoice-line search into the top panel and the grid. It gets a fresh
        // list of row snapshots each time it asks, may act only while nothing is saving or
        // committed, and can ask whether every row currently holds a valid quantity.
        InvoiceLineSearch.Install(this, status, grid,
            () => _rows.Select(x => new InvoiceLineSearch.Line(
                x, x.Name, x.Unit, x.AvailableSerials, x.LookupBarcodes)).ToList(),
            () => !_saving && !_committed,
            () => _rows.All(x => x.IsValidQuantity));

        var service = AppServices.Get<ICreditNoteService>();
        Loaded += async (_, _) =>
        {
            try
            {
                var receipt = await AppServices.Get<ISalesService>().GetReceiptAsync(invoiceId);
                heading.Text = T("فاتورة ", "Invoice ") + receipt.InvoiceNumber +
                               "  —  " + receipt.CustomerName + "  —  " +
                               SELVOBEX.POS.Application.Reports.BusinessPeriod.Local(receipt.InvoiceDateUtc).ToString("yyyy-MM-dd");
                originalTotal.Text = receipt.GrandTotal.ToString("N2");
                // Paid sums every payment except Credit, and Due is the rest floored at zero.
                // Example: a total of 500 paid with 200 cash and 300 on credit shows paid 200 and
                // due 300.
                var alreadyPaid = receipt.Payments.Where(p => p.Method != PaymentMethod.Credit)
                    .Sum(p => p.Amount);
                originalPaid.Text = alreadyPaid.ToString("N2");
                originalDue.Text = Math.Max(0, receipt.GrandTotal - alreadyPaid).ToString("N2");
                discountValue.Text = receipt.DiscountTotal.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) + " ⃁";
                // The installment path needs a signed-in user. Without one, the window falls
                // through to the normal refund-account list.
                if (receipt.Payments.Any(x => x.Method == PaymentMethod.Installment) &&
                    user.UserId is { } installmentUser)
                {
                    var refunds = AppServices.Get<IInstallmentRefunds>();
                    // A missing refund source throws into the catch below before any rows are
                    // loaded, so the message is shown and submit stays disabled.
                    var source = await refunds.RefundSourceAsync(invoiceId, installmentUser)
                        ?? throw new InvalidOperationException(T("بيانات مزود التقسيط غير متاحة.", "Installment provider details are unavailable."));
                    installmentRefunds = refunds;
                    installmentProvider.Text = T(
                        $"أكمل المرتجع في تطبيق {source.Provider}، ثم أدخل رقم المرتجع ومبلغه.",
                        $"Complete the refund in the {source.Provider} app, then enter the refund number and amount.")
                        + (string.IsNullOrWhiteSpace(source.SaleReference)
                            ? "" : T($" رقم عملية البيع {source.SaleReference}.", $" Sale transaction {source.SaleReference}."));
                    refundField.Visibility = Visibility.Collapsed;
                    installmentFields.Visibility = Visibility.Visible;
                }
                else
                {
                    var financeAccounts = (await AppServices.Get<IFinanceService>().GetAccountsAsync())
                        .Where(x => x.Type is AccountType.Cash or AccountType.Card or AccountType.Wallet)
                        .ToList();
                    // The first entry, with Guid.Empty, is preselected and means refunding through
                    // the original payment methods. Only cash, bank POS and physical wallet
                    // accounts are offered after it.
                    refundAccount.ItemsSource = new[] { new RefundOption(Guid.Empty, T("نفس طرق دفع الفاتورة الأصلية", "Original invoice payment methods")) }
                        .Concat(financeAccounts.Select(x => new RefundOption(x.Id, x.Name + " — " + T(x.TypeName, x.Type.ToString()))))
                        .ToList();
                    refundAccount.SelectedIndex = 0;
                }
                // Working copy of the printed receipt lines, used to find each returnable line's
                // counterpart by name, original quantity and unit price.
                var printedLines = receipt.Lines.ToList();
                foreach (var line in await service.GetLinesAsync(invoiceId))
                {
                    var hit = printedLines.FirstOrDefault(x => x.ProductName == line.Name
                        && x.Quantity == line.OriginalQuantity && x.UnitPrice == line.UnitPrice);
                    // Removing the match means two identical lines pair up one-to-one, in order.
                    // With a match, PaidUnit is its total over its quantity to four decimals, so
                    // 95 over 2 gives 47.5. An unmatched line falls back to the line's unit price.
                    if (hit != null) printedLines.Remove(hit);
                    // سعر الطباعة هو المبلغ المحفوظ لكل وحدة. لا يحسب
                    // الخصم ولا تعاد ضريبته؛ عند تعذر المطابقة يبقى سعر الوحدة.
                    _rows.Add(new ReturnRow(line){PaidUnit = hit?.Quantity > 0
                        ? Math.Round(hit.Total / hit.Quantity, 4) : line.UnitPrice});
                }
                serialColumn.Visibility = _rows.Any(row => row.TracksSerialNumbers)
                    ? Visibility.Visible : Visibility.Collapsed;
                // Returnable when any row still has something left. This one value decides both
                // buttons and the all-returned message.
                var returnable = _rows.Any(row => row.Remaining > 0);
                returnAll.IsEnabled = returnable;
                submit.IsEnabled = user.HasPermission("sales.return") && returnable;
                if (!returnable) error.Text = T("أُرجعت كل أصناف هذه الفاتورة بالفعل.", "All items on this invoice have already been returned.");
            }
            catch (Exception ex) { error.Text = UiLanguage.Pick(ex.Message); }
        };
        // Closing is refused while _saving is true. This is why the result handler clears _saving
        // before it sets DialogResult.
        Closing += (_, e) => { if (_saving) e.Cancel = true; };

        // The central client may be null, in which case no completion events are subscribed and no
        // recovery is possible.
        var central = CentralClientRuntime.Client;
        // Request id of a central installment-refund call whose outcome is still unknown. Only a
        // completion event carrying this id is accepted.
        Guid? pendingRefundId = null;

        // Shared finish for both a direct save and a recovered central result. _committed is set
        // first, so a failure while printing or showing messages cannot lead to a second submit.
        async Task HandleResultAsync(CreditNoteResult result)
        {
            _committed = true;
            FiscalBackgroundSender.Kick(AppServices.Get<ILicenseService>());
            // The print permission is checked again here, not only through the checkbox state.
            if (print.IsChecked == true && user.HasPermission("sales.print"))
            {
                try
                {
                    var receipt = await service.GetReceiptAsync(result.Id);
                    // While the fiscal data still awaits clearance, a send is forced and the
                    // receipt is read again, so the print uses the reloaded receipt.
                    if ((receipt.Fiscal?.AwaitingClearance ?? false))
                    {
                        await FiscalBackgroundSender.SendNowAsync(
                            AppServices.Get<ILicenseService>());
                        receipt = await service.GetReceiptAsync(result.Id);
                    }
                    var options = await ReceiptPrintOptions.LoadAsync(
                        AppServices.Get<SELVOBEX.POS.Application.Settings.IApplicationSettingsService>());
                    ReceiptPrinter.Print(receipt, options);
                }
                catch (Exception ex)
                {
                    // A print failure is reported, but the saved return stands and the window
                    // still closes.
                    MessageBox.Show(this,
                        T("حُفظ المرتجع، وتعذرت الطباعة. يمكن إعادة طباعته من سجل الفواتير.\n",
                            "Return saved. Printing failed; reprint it from invoice history.\n") + UiLanguage.Pick(ex.Message));
                }
            }
            MessageBox.Show(this, $"{T("حُفظ المرتجع ", "Return saved: ")}{result.Number}\n{T("المبلغ المسترد", "Refund")}: {result.Refund:N2}\n{T("تخفيض الرصيد الآجل", "Credit balance reduction")}: {result.DueReduction:N2}");
            // _saving must be false before DialogResult closes the window, or the Closing handler
            // would cancel the close.
            _saving = false;
            DialogResult = true;
        }

        void ShowCentralPending()
        {
            if (IsVisible) CentralPendingUi.Show(this);
        }

        // Handling is posted to this window's dispatcher at ContextIdle, so it runs on the UI
        // thread that owns the controls.
        void OnCentralCompleted(CentralCompletedOperation operation) =>
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(async () =>
            {
                // Events are ignored once the window is hidden or committed, while nothing is
                // pending, or when they belong to a different request.
                if (!IsVisible || _committed || pendingRefundId is null ||
                    operation.Operation.Request.RequestId != pendingRefundId)
                    return;

                // The pending id is cleared before deserializing, so a result that does not
                // deserialize is dropped and later events for that id are ignored.
                pendingRefundId = null;
                if (JsonSerializer.Deserialize<CreditNoteResult>(
                        operation.Result, CentralRpc.Json) is not { } result)
                    return;
                // Uses the same busy flags as submit, so the close and submit buttons stay locked
                // while the result is handled.
                _saving = true; submit.IsEnabled = false; cancel.IsEnabled = false;
                try { await HandleResultAsync(result); }
                catch (Exception ex) { error.Text = UiLanguage.Pick(ex.Message); }
                finally { _saving = false; submit.IsEnabled = !_committed; cancel.IsEnabled = true; }
            }));
        if (central is not null)
        {
            central.OperationCompleted += OnCentralCompleted;
            // Unsubscribing on Closed keeps the client's event from holding the closed window.
            Closed += (_, _) => central.OperationCompleted -= OnCentralCompleted;
        }
        submit.Click += async (_, _) =>
        {
            if (_saving || _committed) return;
            // Pending cell and row edits are committed first, so the latest typed text has reached
            // QuantityText. A failed commit, a binding validation error or any selected row with
            // invalid text stops here.
            if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) ||
                !grid.CommitEdit(DataGridEditingUnit.Row, true) ||
                Validation.GetHasError(grid) || _rows.Where(x => x.Selected)
                    .Any(x => !x.IsValidQuantity))
            { error.Text = T("صحح قيم الكميات أولًا.", "Correct the quantities first."); return; }
            var selected = _rows.Where(x => x.Selected).ToList();
            // A second check on the numbers themselves, because a quantity set from code is marked
            // valid without being compared to Remaining.
            if (selected.Count == 0 || selected.Any(x => x.Quantity <= 0 || x.Quantity > x.Remaining))
            {
                error.Text = T("حدد أصنافًا بكمية أكبر من صفر ولا تتجاوز المتبقي.", "Select positive return quantities within the remaining amount.");
                return;
            }
            if (string.IsNullOrWhiteSpace(reason.Text))
            { error.Text = T("اكتب سبب الإرجاع.", "Enter the return reason."); return; }
            if (MessageBox.Show(this, T("سيُحفظ المرتجع ويُحدّث المخزون والمبلغ المسترد أو رصيد العميل، دون تعديل الفاتورة الأصلية. هل تريد الاعتماد؟",
                    "The return updates stock and the refund or customer balance, without changing the original invoice. Confirm?"),
                T("تأكيد الإرجاع", "Confirm return"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // The flags are set before any await, so a second click or a close attempt during the
            // save is refused.
            _saving = true; submit.IsEnabled = false; cancel.IsEnabled = false;
            error.Text = "";
            try
            {
                var userId = user.UserId ?? throw new UnauthorizedAccessException(T("سجل الدخول أولًا.", "Sign in first."));
                // Rows whose serials were never touched send null SerialNumbers. Deselected rows
                // are not sent at all.
                var lines = selected.Select(x => new ReturnLineInput(x.Id, x.Quantity)
                { SerialNumbers = x.SerialNumbers }).ToList();
                CreditNoteResult result;
                // Installment refunds go to the provider service with its reference and approved
                // amount. A chosen account uses the refund-account call, and the Guid.Empty entry
                // or no selection uses the original payment methods.
                if (installmentRefunds is not null)
                {
                    result = await installmentRefunds.CreateInstallmentRefundAsync(invoiceId,
                        lines, reason.Text, new InstallmentRefundConfirmation(
                            installmentReference.Text, InstallmentGrid.Money(installmentAmount.Text)), userId);
                }
                else if (refundAccount.SelectedValue is Guid refundAccountId && refundAccountId != Guid.Empty)
                    result = await service.CreateWithRefundAccountAsync(invoiceId,
                        lines, reason.Text, userId, refundAccountId);
                else
                    result = await service.CreateAsync(invoiceId,
                        lines, reason.Text, userId);
                await HandleResultAsync(result);
            }
            catch (Exception ex)
            {
                error.Text = UiLanguage.Pick(ex.Message);
                // Recovery applies only on the installment path, when the central client's pending
                // request targets the installmentRefunds service and its first argument is this
                // invoice id.
                if (installmentRefunds is not null &&
                    central?.Pending?.Request is { Service: "installmentRefunds" } pending &&
                    pending.Arguments.Count > 0 &&
                    pending.Arguments[0].TryGetGuid(out var pendingInvoiceId) &&
                    pendingInvoiceId == invoiceId)
                {
                    // Remembers the request id so OnCentralCompleted can finish the save when the
                    // primary reports the outcome. The pending dialog is queued to show after this
                    // handler returns.
                    pendingRefundId = pending.RequestId;
                    error.Text = T("تحقق من نتيجة المرتجع لدى الرئيسي قبل المحاولة مجددًا.",
                        "Recover the refund result from the primary before retrying.");
                    Dispatcher.BeginInvoke(new Action(ShowCentralPending));
                }
            }
            finally { _saving = false; submit.IsEnabled = !_committed; cancel.IsEnabled = true; }
        };
    }
}
