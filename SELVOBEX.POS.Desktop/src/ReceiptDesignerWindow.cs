/*
 * Builds the side panels of the invoice layout designer and keeps them in step with the design
 * held in Current. Render clears both panels and either shows an empty hint or, for a FREE-mode
 * design, calls FreeEditor to assemble the page settings, toolbox, layers and required-field
 * sections, then redraws the canvas with sample data. Edits never mutate a design: each control
 * passes a `d with { … }` transform to Update, and SetElement, AddElement and RemoveElement are
 * the element-level versions of that path. Sample data comes from ReceiptSamples through
 * FreeDataAsync, which caches the generated source lines under a key built from the design's
 * styling.
 */
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

internal sealed partial class ReceiptDesignerWindow : Window
{
    private void Render()
    {
        // _loading stays true while controls are rebuilt and given their starting values. The
        // finally block resets it on every exit, including the early return for an empty list and
        // any throw.
        _loading = true;
        try
        {
            // Both panels are emptied first because FreeEditor only appends to them; without this,
            // sections from the previous design would pile up under the new ones.
            _editor.Children.Clear();
            _sourceEditor.Children.Clear();
            _designLanguage.IsEnabled = Current is not null;
            _designLanguage.SelectedValue = Current?.Language;
            var design = Current;
            if (design is null)
            {
                _freeCanvas.Visibility = Visibility.Collapsed;
                _empty.Visibility = Visibility.Visible;
                _editor.Children.Add(new TextBlock
                {
                    Text = T("لا توجد نماذج بعد. أنشئ نموذج A4 أو حراريًا من القائمة.",
                        "No designs yet. Create an A4 or thermal design from the list."),
                    TextWrapping = TextWrapping.Wrap, Opacity = .75,
                });
                return;
            }
            _empty.Visibility = Visibility.Collapsed;
            // Only the exact mode "FREE" gets the editor and canvas; any other mode keeps the
            // canvas hidden and only shows the status text.
            var free = design.Mode == "FREE";
            _freeCanvas.Visibility = free ? Visibility.Visible : Visibility.Collapsed;
            if (free)
            {
                FreeEditor(design);
                // The task is discarded on purpose. ShowFreeAsync reports its own errors through
                // Fail, so nothing escapes unobserved.
                _ = ShowFreeAsync();
            }
            else _status.Text = T("جاري فتح النموذج في المحرر الحر…",
                "Opening the form in the free editor…");
        }
        finally
        {
            _loading = false;
        }
    }

    private ComboBox KindChoice(ReceiptDesign design)
    {
        // The keys are what gets written to DocumentKind; the labels are only shown. Note that
        // SampleChoice and SampleKind split samples by whether a kind is PURCHASE or
        // PURCHASE_RETURN.
        var box = Choice([
            ("SALE", T("فاتورة مبيعات (للطابعات)", "Sales invoice (printers)")),
            ("SALE_RETURN", T("مرتجع مبيعات", "Sales return")),
            ("PURCHASE", T("فاتورة مشتريات", "Purchase invoice")),
            ("PURCHASE_RETURN", T("مرتجع مشتريات", "Purchase return"))],
            design.DocumentKind, KindChange);
        box.Name = "DesignKindBox";
        return box;
    }

    /// <summary>
    /// HideUnit and HideCurrency are stored negated, so the boxes show the inverse and write back
    /// `IsChecked != true`; an unset check state counts as hidden. Each click calls Update with
    /// renderEditor false, so the panel holding the clicked box is not rebuilt under it.
    /// </summary>
    private StackPanel PrintChoices(ReceiptDesign design)
    {
        var panel = new StackPanel { Margin = new(0, 22, 0, 0) };
        var unit = new CheckBox
        {
            Name = "DesignShowUnitCheck", Content = T("إظهار الوحدة", "Show the unit"),
            IsChecked = !design.HideUnit, Margin = new(0, 0, 0, 4),
            ToolTip = T("سطر «الوحدة» تحت الصنف أو عمودها. الكمية لا تتغير، والفاتورة الضريبية القياسية تبقي الوحدة.",
                "The «Unit» line under the item or its column. The quantity stays; a standard tax invoice keeps the unit."),
        };
        unit.Click += (_, _) => Update(d => d with { HideUnit = unit.IsChecked != true }, false, renderEditor: false);
        var currency = new CheckBox
        {
            Name = "DesignShowCurrencyCheck", Content = T("إظهار رمز الريال ⃁", "Show the riyal sign ⃁"),
            IsChecked = !design.HideCurrency,
            ToolTip = T("بعد إجمالي الصنف والمجاميع والمدفوع والمتبقي.",
                "After item totals, totals, paid and remaining."),
        };
        currency.Click += (_, _) => Update(d => d with { HideCurrency = currency.IsChecked != true }, false, renderEditor: false);
        var itemDiscount = new CheckBox
        {
            Name = "DesignShowItemDiscountCheck", Content = T("إظهار الخصم بجوار الصنف", "Show discount beside the item"),
            IsChecked = design.ShowItemDiscount ?? _options?.ShowItemDiscount == true,
            ToolTip = T("قيمة الخصم للأصناف المخصومة فقط. يخص هذا النموذج، ولا يغير الحسابات أو إجمالي الخصم.",
                "Discount amount for discounted items only. Applies to this form without changing accounting or total discount."),
        };
        itemDiscount.Click += (_, _) => Update(d => d with { ShowItemDiscount = itemDiscount.IsChecked == true }, false, renderEditor: false);
        panel.Children.Add(unit);
        panel.Children.Add(currency);
        panel.Children.Add(itemDiscount);
        return panel;
    }

    /// <summary>
    /// The `is` pattern binds tighter than `==`, so a chosen sample is kept only if it is non-empty
    /// and on the same side as the design. For example, a purchase design with _sample "SALE"
    /// compares true with false, so it falls back to ReceiptSamples.For(design).
    /// </summary>
    private string SampleKind(ReceiptDesign design)
    {
        var pair = _sample.Length > 0 && ReceiptFreeDesign.Purchase(design)
            == _sample is "PURCHASE" or "PURCHASE_RETURN";
        return pair ? _sample : ReceiptSamples.For(design);
    }

    private async Task<ReceiptFreeDesign.Data> FreeDataAsync(ReceiptDesign design)
    {
        // Print options are loaded once and reused by every later preview and canvas refresh;
        // BuildPreviewAsync shares the same field.
        _options ??= await ReceiptPrintOptions.LoadAsync(_settings, false);
        var (sale, purchase) = ReceiptSamples.Create(_options, SampleKind(design));
        var data = new ReceiptFreeDesign.Data(sale, _options, design, purchase, true);
        // The key covers the serialized SourceDesign, the sample kind, the language, the roll and
        // the three print flags. It also includes a style signature of each SOURCE element whose
        // style was changed, whose label was overridden or whose label is hidden. Positions and
        // the content of other elements never enter it, so moving things keeps the cache.
        if (design.Free?.SourceDesign is not null)
        {
            // The preview lines and the generated page cache
            // depend only on the design's styling — typing into a text box
            // must not rebuild them per keystroke.
            var key = System.Text.Json.JsonSerializer.Serialize(design.Free.SourceDesign)
                + SampleKind(design) + design.Language + design.Roll + design.HideUnit
                + design.HideCurrency + design.ShowItemDiscount + string.Join(';',
                    design.Free.Elements.Where(e => e.Kind == "SOURCE"
                        && (e.SourceStyleChanged || e.LabelOverride is not null || !e.ShowLabel))
                        .Select(e => $"{e.SourceKey}|{e.FontSize}|{e.FontFamily}|{e.Bold}|{e.Italic}|{e.Underline}|{e.Align}|{e.LabelOverride}|{e.ShowLabel}"));
            // On a hit, the new data is pointed at the cached source. On a miss, this data's
            // Source becomes the cache under the new key, so the next identical styling reuses it.
            if (key == _sourceCacheKey && _sourceCache is not null) data.UseSource(_sourceCache);
            else (_sourceCache, _sourceCacheKey) = (data.Source, key);
        }
        return data;
    }

    private FrameworkElement SampleChoice(ReceiptDesign design)
    {
        // Only sample kinds on the design's own side are offered, using the same purchase test as
        // SampleKind, so a pick from this list is never discarded there.
        var purchase = ReceiptFreeDesign.Purchase(design);
        var values = ReceiptSamples.Kinds
            .Where(x => purchase == x.Code is "PURCHASE" or "PURCHASE_RETURN")
            .Select(x => (x.Code, T(x.Ar, x.En))).ToArray();
        // A pick is stored in _sample and only the canvas is redrawn; the side panels are left
        // alone.
        var box = Choice(values, SampleKind(design), value => { _sample = value; _ = ShowFreeAsync(); });
        box.Name = "DesignSampleBox";
        return Field(T("بيانات المعاينة", "Preview data"), box);
    }

    private async Task ShowFreeAsync()
    {
        // The await below lets the user switch designs or edit in the meantime. Current is
        // therefore checked again afterwards by Id: the same record instance reuses the data, an
        // edited copy with the same Id gets fresh data, and a different design shows nothing.
        if (Current is not { Mode: "FREE" } design) return;
        try
        {
            var data = await FreeDataAsync(design);
            if (Current is { Mode: "FREE" } live && live.Id == design.Id)
                _freeCanvas.Show(live, ReferenceEquals(live, design) ? data : await FreeDataAsync(live));
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    /// <summary>
    /// Builds the paged FlowDocument with ReceiptPrinter.CreateWithDesign from the same sample
    /// choice as the canvas. It throws InvalidOperationException with a localized message when no
    /// design is selected.
    /// </summary>
    internal async Task<System.Windows.Documents.FlowDocument> BuildPreviewAsync()
    {
        var design = Current ?? throw new InvalidOperationException(T("اختر نموذجًا", "Choose a design"));
        _options ??= await ReceiptPrintOptions.LoadAsync(_settings, false);
        var (sale, purchase) = ReceiptSamples.Create(_options, SampleKind(design));
        return ReceiptPrinter.CreateWithDesign(sale, _options, design, purchase);
    }

    private async Task FreePreviewAsync()
    {
        // Returning here when nothing is selected means the throw in BuildPreviewAsync is reached
        // only by other callers.
        if (Current is null) return;
        try
        {
            DocumentOutput.Show(await BuildPreviewAsync(), T("معاينة التصميم — ليست فاتورة صادرة", "Design preview — not an issued invoice"), this);
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    /// <summary>
    /// Swaps in the element with this Id through change, then grows the header or footer band if
    /// the element's bottom now passes it. For example, HeaderMm 40 with Y 36 and Height 7 becomes
    /// 43. Bands are never shrunk here. An unknown Id leaves the elements and heights unchanged,
    /// and a design without Free is returned as is.
    /// </summary>
    private void SetElement(string id, Func<ReceiptFreeElement, ReceiptFreeElement> change, bool rebuild = false)
        => Update(d =>
        {
            if (d.Free is not { } layout) return d;
            var elements = layout.Elements.Select(x => x.Id == id ? change(x) : x).ToList();
            var element = elements.FirstOrDefault(x => x.Id == id);
            return d with
            {
                Free = layout with
                {
                    Elements = elements,
                    HeaderMm = element?.Band == "HEADER" ? Math.Max(layout.HeaderMm, element.Y + element.Height) : layout.HeaderMm,
                    FooterMm = element?.Band == "FOOTER" ? Math.Max(layout.FooterMm, element.Y + element.Height) : layout.FooterMm,
                },
            };
        }, rebuild, renderEditor: false);

    /// <summary>
    /// A non-SOURCE element can go unless it is a FIELD bound to a required field and no other
    /// FIELD element carries that field; the count includes the element itself, hence `&gt; 1`. A
    /// SOURCE element can go if it is not required, or if every required field it binds is also
    /// bound by another element that is not hidden and has an empty Condition. With two FIELD
    /// copies of a required field, one can be deleted and the last is refused.
    /// </summary>
    private bool Removable(ReceiptDesign design, ReceiptFreeElement element)
        => element.Kind != "SOURCE"
            ? element.Kind != "FIELD" || !ReceiptFreeDesign.IsRequired(design, element.Field)
                || design.Free!.Elements.Count(x => x.Kind == "FIELD" && x.Field == element.Field) > 1
            : !ReceiptFreeDesign.SourceRequired(element)
                || ReceiptFreeDesign.BoundFields(element).Where(f => ReceiptFreeDesign.IsRequired(design, f))
                    .All(f => design.Free!.Elements.Any(e => e.Id != element.Id && !e.Hidden && e.Condition.Length == 0
                        && ReceiptFreeDesign.BoundFields(e).Contains(f)));

    private void RemoveElement(string id)
    {
        // An unknown Id, no design or no free layout ends quietly without a message.
        if (Current is not { } design || design.Free is not { } layout
            || layout.Elements.FirstOrDefault(x => x.Id == id) is not { } element) return;
        if (!Removable(design, element))
        {
            Fail(T("هذا الحقل إلزامي للفاتورة الضريبية؛ حرّكه أو صغّره بدل حذفه.",
                "This field is required on a tax invoice; move or resize it instead."));
            return;
        }
        // The canvas is reset before the element leaves the layout. The update asks for a rebuild,
        // unlike edits to an element.
        _freeCanvas.Reset();
        Update(d => d with { Free = d.Free! with { Elements = d.Free!.Elements.Where(x => x.Id != id).ToList() } }, rebuild: true, renderEditor: false);
    }

    private void AddElement(ReceiptFreeElement? element)
    {
        if (element is null || Current?.Free is not { } layout) return;
        // The cap is checked against the count before appending, so a layout stops at exactly 150
        // elements.
        if (layout.Elements.Count >= ReceiptFreeDesign.MaxElements)
        {
            Fail(T("الحد 150 عنصرًا", "Maximum 150 elements"));
            return;
        }
        Update(d => d with { Free = d.Free! with { Elements = d.Free!.Elements.Append(element).ToList() } }, false, renderEditor: false);
        // The new element is selected on the canvas by its Id only after Update has appended it.
        _freeCanvas.Select(element.Id);
    }

    /// <summary>
    /// Page options differ by format: A4 gets orientation, margin (3–30 mm) and a per-page footer
    /// (0–60 mm), while a roll gets the paper width. Header and footer heights allow 0–280 mm.
    /// Orientation and roll changes pass rebuild: true.
    /// </summary>
    private void FreeEditor(ReceiptDesign design)
    {
        var layout = design.Free!;
        var page = Card(T("التصميم الحر — الصفحة", "Free design — page"));
        var name = new TextBox { Name = "DesignNameBox", Text = design.Name, MaxLength = 60 };
        name.TextChanged += (_, _) => NameChange(name.Text);
        page.Children.Add(Pair(Field(T("الاسم", "Name"), name), Field(T("المستند", "Document"), KindChoice(design))));
        if (design.A4)
        {
            var orientation = Choice([("PORTRAIT", T("طولي 210×297 مم", "Portrait 210×297 mm")), ("LANDSCAPE", T("عرضي 297×210 مم", "Landscape 297×210 mm"))], design.Orientation, value => Update(d => d with { Orientation = value }, rebuild: true));
            orientation.Name = "DesignOrientationBox";
            page.Children.Add(Field(T("اتجاه الصفحة A4", "A4 orientation"), orientation));
        }
        else
        {
            var roll = Choice([("80mm", T("80 مم — يطبع 72 مم", "80 mm — prints 72 mm")), ("58mm", T("58 مم — يطبع 48 مم", "58 mm — prints 48 mm"))], design.Roll, value => Update(d => d with { Roll = value }, rebuild: true));
            roll.Name = "DesignRollBox";
            page.Children.Add(Field(T("عرض الورق", "Roll width"), roll));
        }
        page.Children.Add(PrintChoices(design));
        var header = Dec(layout.HeaderMm, 0, 280, value => Update(d => d with { Free = d.Free! with { HeaderMm = value } }));
        header.Name = "FreeHeaderBox";
        var footer = Dec(layout.FooterMm, 0, 280, value => Update(d => d with { Free = d.Free! with { FooterMm = value } }));
        footer.Name = "FreeFooterBox";
        page.Children.Add(Pair(Field(T("ارتفاع الرأس (مم)", "Header height (mm)"), header), Field(T("ارتفاع التذييل بعد الأصناف (مم)", "Footer after items (mm)"), footer)));
        if (design.A4)
        {
            var margin = Dec(layout.MarginMm, 3, 30, value => Update(d => d with { Free = d.Free! with { MarginMm = value } }));
            var pageFooter = Dec(layout.PageFooterMm, 0, 60, value => Update(d => d with { Free = d.Free! with { PageFooterMm = value } }));
            pageFooter.Name = "FreePageFooterBox";
            page.Children.Add(Pair(Field(T("هامش الصفحة (مم)", "Page margin (mm)"), margin), Field(T("تذييل كل صفحة (مم)", "Footer on every page (mm)"), pageFooter)));
        }
        var tools = new WrapPanel { Margin = new(0, 8, 0, 0) };
        var preview = new Button { Name = "FreePrintPreviewButton", Content = T("معاينة الطباعة بالصفحات", "Print preview by page"), Padding = new(8, 2, 8, 2), Margin = new(0, 0, 6, 6) };
        UiStyle.SetIcon(preview, "print");
        preview.Click += async (_, _) => await FreePreviewAsync();
        var reset = new Button { Name = "FreeResetButton", Content = T("الترتيب الافتراضي", "Default arrangement"), Padding = new(8, 2, 8, 2), Margin = new(0, 0, 6, 6) };
        // Default arrangement replaces the whole free layout with the A4 or roll defaults, but
        // carries over the existing SourceDesign so the source styling survives the reset.
        reset.Click += (_, _) =>
        {
            _freeCanvas.Reset();
            Update(d => d with { Free = (d.A4 ? ReceiptFreeDefaults.A4() : ReceiptFreeDefaults.Roll()).WithSourceDesign(d.Free?.SourceDesign) }, rebuild: true);
        };
        tools.Children.Add(preview);
        tools.Children.Add(reset);
        page.Children.Add(tools);
        // Design bar, selection and page settings go into _editor; the toolbox, layers and
        // required fields go into _sourceEditor. Both are cleared by Render.
        _editor.Children.Add(DesignBar(design));
        _editor.Children.Add(FreeSelectionCard(design));
        _editor.Children.Add(FreeSection("FreePageSection", T("إعدادات الصفحة", "Page settings"), page, false));
        _sourceEditor.Children.Add(FreeSection("FreeAddSection", T("مصادر البيانات والأدوات", "Data sources and tools"), FreeToolbox(design), true));
        _sourceEditor.Children.Add(FreeSection("FreeLayersSection", T("عناصر الصفحة", "Page elements"), LayersCard(design), true));
        _sourceEditor.Children.Add(FreeSection("FreeRulesSection", T("الحقول المطلوبة", "Required fields"), FreeRequiredCard(design), false));
    }

    private Expander FreeSection(string name, string title, StackPanel card, bool expanded)
    {
        // Every card passed here loses its first child; the section title is carried by the
        // Expander Header instead.
        card.Children.RemoveAt(0);
        var section = new Expander { Name = name, Header = title, Content = card,
            IsExpanded = _expanded.GetValueOrDefault(name, expanded), Margin = new(0, 0, 0, 10) };
        section.Expanded += (_, _) => _expanded[name] = true;
        section.Collapsed += (_, _) => _expanded[name] = false;
        return section;
    }

    private StackPanel FreeToolbox(ReceiptDesign design)
    {
        var panel = Card(T("أضف عنصرًا", "Add an element"));
        var bands = new List<(string, string)>
        {
            ("HEADER", T("الرأس", "Header")),
            ("FOOTER", T("التذييل بعد الأصناف", "Footer after the items")),
        };
        // A footer on every page exists only for A4.
        if (design.A4) bands.Add(("PAGE_FOOTER", T("تذييل كل صفحة", "Every page footer")));
        // The band box has a no-op change handler; its SelectedValue is read when an add button is
        // clicked.
        var band = Choice(bands.ToArray(), "HEADER", _ => { });
        band.Name = "FreeBandBox";
        panel.Children.Add(Field(T("في", "In"), band));
        var search = new TextBox { Name = "FreeFieldSearch", ToolTip = T("اكتب جزءًا من اسم الحقل", "Type part of the field name") };
        var picker = new ListBox { Name = "FreeFieldList", MaxHeight = 230 };
        // Filters the catalog by the trimmed search text against group, key and label, then lists
        // one header entry per matching group followed by all matching fields. Empty text lists
        // everything. The entries are anonymous objects with header and title.
        void Fill()
        {
            var text = search.Text.Trim().ToLowerInvariant();
            picker.ItemsSource = ReceiptFreeDesign.Catalog
                .Where(x => text.Length == 0 || x.Group.ToLowerInvariant().Contains(text)
                    || x.Key.ToLowerInvariant().Contains(text) || T(x.Ar, x.En).ToLowerInvariant().Contains(text))
                .GroupBy(x => x.Group).Select(g => new { header = true, title = g.Key })
                .Concat(ReceiptFreeDesign.Catalog.Where(x => text.Length == 0 || x.Group.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || x.Key.Contains(text, StringComparison.OrdinalIgnoreCase) || x.Ar.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || x.En.Contains(text, StringComparison.OrdinalIgnoreCase)).Select(x => new { header = false, title = T(x.Ar, x.En) }))
                .ToList();
        }
        search.TextChanged += (_, _) => Fill();
        Fill();
        panel.Children.Add(Field(T("حقل بيانات — ابحث أو اختر من مجموعته", "Data field — search, or pick from its group"), search));
        panel.Children.Add(picker);
        var tools = new WrapPanel { Margin = new(0, 8, 0, 0) };
        void Button(string name, string ar, string en, Action click)
        {
            var button = new System.Windows.Controls.Button { Name = name, Content = T(ar, en) };
            button.Click += (_, _) => click();
            tools.Children.Add(button);
        }
        Button("AddFreeFieldButton", "الحقل", "Field", () =>
        {
            // The selection's title is read by reflection and mapped back to a catalog Key through
            // its localized label, taking the first match. A selected group header has a group
            // name as title, so it adds nothing unless some label equals that name.
            if (picker.SelectedItem?.GetType().GetProperty("title")?.GetValue(picker.SelectedItem) is not string title
             || ReceiptFreeDesign.Catalog.Where(x => T(x.Ar, x.En) == title).Select(x => x.Key).FirstOrDefault() is not { } field) return;
            // A field added to the footer band always lands at Y 48. Any other band stacks it 0.8
            // mm below the lowest header element, but never below HeaderMm. With header bottoms at
            // 20 and 31.5 and HeaderMm 40 it lands at 32.3; with a bottom at 45 it is capped at
            // 40; with no header elements it lands at 1.6.
            AddElement(new ReceiptFreeElement
            {
                Kind = ReceiptFreeLayout.Field, Field = field, Band = (string)band.SelectedValue,
                X = (string)band.SelectedValue == ReceiptFreeLayout.Footer ? 6 : 18,
                Y = (string)band.SelectedValue == ReceiptFreeLayout.Footer ? 48 : Current?.Free switch
                {
                    { } current when (string)band.SelectedValue == ReceiptFreeLayout.Footer
                        => current.Elements.Where(x => x.Band == ReceiptFreeLayout.Footer).Select(x => x.Y + x.Height).DefaultIfEmpty(.8).Max() + .8,
                    { } current => Math.Min(current.HeaderMm,
                        current.Elements.Where(x => x.Band == ReceiptFreeLayout.Header).Select(x => x.Y + x.Height).DefaultIfEmpty(.8).Max() + .8),
                },
                Width = 70, Height = 7,
            });
        });
        // Fixed text in the footer band stacks 0.8 mm below the lowest footer element; other bands
        // use the same header stacking rule as fields.
        Button("AddFreeTextButton", "نص ثابت", "Fixed text", () => AddElement(new ReceiptFreeElement
        {
            Kind = ReceiptFreeLayout.Text, Band = (string)band.SelectedValue, Text = "نص جديد",
            X = (string)band.SelectedValue == ReceiptFreeLayout.Footer ? 6 : 18,
            Y = Current?.Free switch
            {
                { } current when (string)band.SelectedValue == ReceiptFreeLayout.Footer
                    => current.Elements.Where(x => x.Band == ReceiptFreeLayout.Footer).Select(x => x.Y + x.Height).DefaultIfEmpty(.8).Max() + .8,
                { } current => Math.Min(current.HeaderMm,
                    current.Elements.Where(x => x.Band == ReceiptFreeLayout.Header).Select(x => x.Y + x.Height).DefaultIfEmpty(.8).Max() + .8),
            },
            Width = 90, Height = 8 }));
        // The image element is created asynchronously by ReceiptFreeDesign.Image. Its Y is always
        // taken from the header stacking rule, whatever band is chosen. AddElement runs after the
        // await and checks Current again.
        Button("AddFreeImageButton", "صورة / ختم", "Image / stamp", async () =>
        {
            AddElement((await ReceiptFreeDesign.Image(_settings, (string)band.SelectedValue, 18,
                Current?.Free is { } current ? Math.Min(current.HeaderMm,
                    current.Elements.Where(x => x.Band == ReceiptFreeLayout.Header).Select(x => x.Y + x.Height).DefaultIfEmpty(.8).Max() + .8) : .8, T)).Element);
        });
        // Lines and boxes get fixed starting positions with smaller Y offsets in the footer band,
        // and are drawn at 0.45 opacity.
        Button("AddFreeLineButton", "خط", "Line", () => AddElement(new ReceiptFreeElement
        {
            Kind = ReceiptFreeLayout.Line, Band = (string)band.SelectedValue, Opacity = .45, X = 18, Y = (string)band.SelectedValue == ReceiptFreeLayout.Footer ? 4 : 24, Width = 160, Height = .2,
        }));
        Button("AddFreeBoxButton", "إطار", "Box", () => AddElement(new ReceiptFreeElement
        {
            Kind = ReceiptFreeLayout.Rect, Band = (string)band.SelectedValue, X = 16, Y = (string)band.SelectedValue == ReceiptFreeLayout.Footer ? 2 : 16, Width = 170, Height = 28, Opacity = .45,
        }));
        // A double-click adds the field at Y 0.8 with no stacking, unlike the Field button, and
        // does nothing when the title maps to no catalog entry.
        picker.MouseDoubleClick += (_, _) =>
        {
            if (picker.SelectedItem?.GetType().GetProperty("title")?.GetValue(picker.SelectedItem) is string title
             && ReceiptFreeDesign.Catalog.FirstOrDefault(x => T(x.Ar, x.En) == title) is { Key: { } field })
                AddElement(new ReceiptFreeElement
                {
                    Kind = ReceiptFreeLayout.Field, Field = field, Band = (string)band.SelectedValue,
                    X = (string)band.SelectedValue == ReceiptFreeLayout.Footer ? 6 : 18, Y = .8, Width = 70, Height = 7,
                });
        };
        panel.Children.Add(tools);
        panel.Children.Add(Hint(T("العنصر الجديد يظهر أعلى المنطقة؛ اسحبه لمكانه. جدول الأصناف بين الرأس والتذييل ويمتد مع عدد الأصناف.",
            "A new element appears at the top of its area; drag it into place. The items table sits between the header and the footer and grows with the lines.")));
        return panel;
    }
}
