/*
 * Builds the editing panels of the invoice designer window and carries out the window's actions on
 * its list of designs. The panels cover the item-table columns, the tax-invoice field check, the
 * page-element list and the design bar. Panel controls never edit a design in place: each edit
 * passes a `with`-copy transform to Change, and handlers return early while `_loading` is set. The
 * actions cover creating from a template, saving, assigning to printers, deleting, importing and
 * exporting. Saving is the only step that persists `_designs`. It runs after the permission and
 * content checks, and deletion and import change only the in-memory list until then.
 */
using System.IO;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

internal sealed partial class ReceiptDesignerWindow : Window
{
    /// <summary>جدول الأصناف للنماذج: اختيار الأعمدة والعرض بالمليمتر وحجم خط الأصناف.</summary>
    private void ItemsCard(StackPanel card, ReceiptDesign design)
    {
        // `free` is a snapshot used only to seed the controls. Every handler below rebuilds from
        // the `d` that Change supplies, not from this value.
        var free = design.Free;

        card.Children.Add(new TextBlock { Text = T("جدول الأصناف", "Items table"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        card.Children.Add(Hint(T("اختر الأعمدة، ولكل عمود: العرض بالمليمتر، وحجم خط الخلايا، وحجم خط العنوان (فارغ = خط الأصناف). الترتيب من بداية السطر.",
            "Choose the columns and, for each: width in mm, cell font size and heading font size (empty = items font). In order from the line start.")));
        // Purchase copies lock no columns. For other kinds, the keys returned by RequiredColumns
        // get disabled check boxes, so they cannot be unticked here.
        var required = ReceiptFreeDesign.Purchase(design) ? Array.Empty<string>() : ReceiptFreeDesign.RequiredColumns(null);
        foreach (var (key, ar, en) in ReceiptFreeDesign.ColumnKeys)
        {
            // `current` is null when the column is absent from the layout. That null leaves the
            // box unticked, disables the width box and leaves the size boxes empty.
            var current = free.Columns.FirstOrDefault(c => c.Key == key);
            // A star-sized column holds the check box, followed by three fixed 58-pixel columns
            // for width, cell size and heading size.
            var row = new Grid { Margin = new Thickness(0, 3, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            foreach (var _ in new[] { 1, 2, 3 })
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            // NAME is never toggleable, whether or not it is in the required set.
            var check = new CheckBox
            {
                Name = "FreeColumn_" + key,
                Content = T(ar, en),
                IsChecked = current != null,
                IsEnabled = key != "NAME" && !required.Contains(key),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // An absent column shows 15 mm, and typed values are accepted only within 3–280. The
            // edit rewrites WidthMm only on entries with this key and keeps the list order, so the
            // column's position is unchanged.
            var width = Dec(current?.WidthMm ?? 15, 3, 280, v => Change(d => d with
            {
                Free = d.Free with { Columns = d.Free.Columns.Select(c => c.Key == key ? c with { WidthMm = v } : c).ToList() },
            }));
            // This enabled state is taken from the layout when the row is built, not from later
            // clicks on the check box.
            width.IsEnabled = current != null;
            Grid.SetColumn(width, 1);
            width.ToolTip = T("العرض (مم)", "Width (mm)");
            var size = IntegerBox("FreeColumnSize_" + key, current?.FontSize, (c, v) => c with { FontSize = v }, key, T("حجم خط الخلايا (5–24 نقطة؛ فارغ = خط الأصناف)", "Cell font size (5–24 pt; empty = items font)"));
            var header = IntegerBox("FreeColumnHeaderSize_" + key, current?.HeaderFontSize, (c, v) => c with { HeaderFontSize = v }, key, T("حجم خط العنوان (5–24 نقطة؛ فارغ = خط الأصناف)", "Heading font size (5–24 pt; empty = items font)"));
            Grid.SetColumn(size, 2);
            Grid.SetColumn(header, 3);
            row.Children.Add(size);
            row.Children.Add(header);
            // Ticking appends a new column of 15 mm at the end of the list, so a newly added
            // column prints last from the line start. Unticking removes every entry with this key.
            check.Click += (_, _) =>
            {
                // Clicks raised while `_loading` is set are ignored, so filling the controls does
                // not record design changes.
                if (_loading) return;
                Change(d => d with
                {
                    Free = d.Free with
                    {
                        Columns = check.IsChecked == true
                            ? d.Free.Columns.Append(new ReceiptFreeColumn(key, 15)).ToList()
                            : d.Free.Columns.Where(c => c.Key != key).ToList(),
                    },
                });
            };
            row.Children.Add(check);
            row.Children.Add(width);
            card.Children.Add(row);
        }
        // The items font accepts 5–24 pt. Per-column sizes left empty fall back to this value, as
        // the hints state.
        var items = Dec(free.ItemsFontSize, 5, 24, v => Change(d => d with { Free = d.Free with { ItemsFontSize = v } }));
        items.Name = "FreeItemsFontBox";
        var shade = new CheckBox
        {
            Content = T("تظليل عنوان الجدول", "Shade the table heading"),
            IsChecked = free.ItemsHeaderShade,
            Margin = new Thickness(0, 22, 0, 0),
        };
        // Shading is stored as a plain bool, where an indeterminate or null check state counts as
        // off.
        shade.Click += (_, _) => { if (!_loading) Change(d => d with { Free = d.Free with { ItemsHeaderShade = shade.IsChecked == true } }); };
        card.Children.Add(Pair(Field(T("حجم خط الأصناف (نقطة)", "Items font (pt)"), items), shade));
    }
    /// <summary>فحص حقول الفاتورة الضريبية لتصميمك الحر: الإلزامي يُمنع الحفظ بدونه.</summary>
    private StackPanel FreeRequiredCard(ReceiptDesign design)
    {
        var card = Card(T("فحص الفاتورة الضريبية", "Tax invoice check"));
        card.Name = "FreeRequiredCard";
        // Purchase designs skip the field check entirely and return a card with only the hint.
        if (ReceiptFreeDesign.Purchase(design))
        {
            card.Children.Add(Hint(T("نسخة مشتريات داخلية: لا حقول ضريبية إلزامية ولا QR.", "Internal purchase copy: no mandatory tax fields or QR.")));
            return card;
        }
        // `Missing` drives both the colour and the text. An empty list shows the success line, and
        // otherwise the missing names are joined with the Arabic comma.
        var missing = ReceiptFreeDesign.Missing(design);
        card.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = missing.Count == 0 ? ThemeBrushes.Success : ThemeBrushes.Error,
            Text = missing.Count == 0
                ? T("✓ الحقول الإلزامية موجودة: البائع ورقمه الضريبي والعنوان والرقم والتاريخ والضريبة والإجمالي وQR.",
                    "✓ Mandatory fields present: seller, VAT number, title, number, date, VAT, total and QR.")
                : T("ناقص للفاتورة الضريبية (لا يُحفظ قبل إضافته): ", "Missing for a tax invoice (cannot be saved without it): ") + string.Join("، ", missing),
        });
        card.Children.Add(Hint(T("الفاتورة القياسية (B2B) تحتاج أيضًا عنوان البائع وبيانات العميل وأعمدة السعر والخاضع والنسبة والضريبة؛ إن نقصت طُبعت بالنموذج الأساسي. المستند الضريبي يبقى بالعربية.",
            "A standard (B2B) invoice also needs the seller address, the customer details and the price, taxable, rate and VAT columns; without them it prints on the base form. A tax document keeps Arabic.")));
        return card;
    }

    /// <summary>
    /// حقل نصي لعدد عشري: يقبل الفاصلة العربية والإنجليزية، ويتجاهل ما خرج عن المجال،
    /// ويقرّب القيمة إلى رقم عشري واحد.
    /// </summary>
    private TextBox Dec(double value, double min, double max, Action<double> changed)
    {
        // The invariant "0.#" format drops a zero fraction, so 15.0 shows as "15" and 12.5 as
        // "12.5", whatever the system culture is.
        var box = new TextBox { Text = value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), HorizontalContentAlignment = HorizontalAlignment.Center };
        NumericTouchInput.Mark(box, false);
        box.TextChanged += (_, _) =>
        {
            // The Arabic decimal separator and the comma are both turned into a dot, so "1,5" and
            // "1٫5" both parse as 1.5. Unparsable, infinite or NaN text is ignored without a
            // message, as is any value outside [min, max]. The box keeps that text, and the design
            // keeps its last valid value.
            if (_loading || !double.TryParse(box.Text.Replace('٫', '.').Replace(',', '.'),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)
                || !double.IsFinite(x) || x < min || x > max) return;
            // Rounding happens after the range check. So 2.96 with min 3 is rejected even though
            // it would round to 3.0, while 279.96 with max 280 passes and is stored as 280.0.
            changed(Math.Round(x, 1));
        };
        return box;
    }

    /// <summary>
    /// شريط النموذج: إرشاد التحرير ومعاينة العينة وزر «استخدم هذا النموذج لـ…».
    /// </summary>
    private FrameworkElement DesignBar(ReceiptDesign design)
    {
        var bar = new StackPanel { Name = "DesignBar", Margin = new Thickness(0, 0, 0, 10) };
        var use = new Button
        {
            Name = "AssignDesignButton",
            Content = T("استخدم هذا النموذج لـ…", "Use this design for…"),
            Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        UiStyle.SetIcon(use, "print");
        // The async lambda becomes an async void handler, so any exception from AssignMenuAsync is
        // not caught here.
        use.Click += async (_, _) => await AssignMenuAsync(use);
        use.Margin = new Thickness(0, 8, 0, 0);
        // Only Mode "FREE" gets the drag guide. Every other mode gets the sectioned-form guide.
        var guide = Hint(design.Mode == "FREE"
                ? T("تصميم حر: اسحب العناصر في الصفحة بالمليمتر، واضغط عنصرًا لتغيير خطه وتظليله وإظهاره.",
                    "Free design: drag the elements on the page in millimetres; click one to change its font, shading and visibility.")
                : T("هذا نموذج بأقسام مرتبة تلقائيًا. لتحريك كل حقل بالماوس اختر «تحرير حر» بالأعلى؛ يُنشأ ترتيب حر مستقل وتبقى نسختك الأصلية محفوظة. أدوات هذا النموذج تبقى متاحة أدناه.",
                    "This form arranges its sections automatically. Choose Free editing above to place each field with the mouse in a separate free layout; your original is kept. This form's tools remain below."));
        guide.Name = "DesignGuide";
        bar.Children.Add(guide);
        bar.Children.Add(SampleChoice(design));
        bar.Children.Add(use);
        return bar;
    }

    /// <summary>
    /// اعتماد النموذج الحالي: نموذج المبيعات لطابعة الفواتير، وغيره لمفتاح مستنده في الإعدادات.
    /// </summary>
    internal async Task<bool> SaveAndUseAsync()
    {
        var design = Current;
        // When no design is selected, nothing is assigned and false is returned.
        if (design == null) return false;
        if (design.DocumentKind == "SALE")
        {
            try
            {
                // A sales design goes to the first printer route whose Role is "cashier", passed
                // by its index with no settings key. Without such a route the call fails instead
                // of picking another printer.
                var index = (await PrinterRoutes.LoadAsync(_settings)).FindIndex(r => r.Role == "cashier");
                if (index < 0)
                {
                    Fail(T("لم تُحدد طابعة الفواتير.", "No invoice printer is configured."));
                    return false;
                }
                return await AssignAsync(index, null);
            }
            catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or InvalidOperationException)
            {
                Fail(ex.Message);
                return false;
            }
        }
        // Any kind other than SALE_RETURN or PURCHASE falls through to the purchase-return key.
        // The -1 index tells AssignAsync that a settings key is used instead of a route.
        var key = design.DocumentKind switch
        {
            "SALE_RETURN" => "Print.SalesReturnDesign",
            "PURCHASE" => "Print.PurchaseDesign",
            _ => "Print.PurchaseReturnDesign",
        };
        return await AssignAsync(-1, key);
    }

    /// <summary>
    /// بطاقة عناصر الصفحة: الرأس ثم التذييل بعد الأصناف ثم تذييل كل صفحة. تحديد عنصر
    /// في القائمة يحدده على الصفحة.
    /// </summary>
    private StackPanel LayersCard(ReceiptDesign design)
    {
        var card = Card(T("عناصر الصفحة", "Page elements"));
        card.Name = "FreeLayersCard";
        var list = new ListBox
        {
            Name = "FreeLayersList",
            MaxHeight = 320,
            // تحديد عدة عناصر معًا (تحريك المجموعة وخصائصها).
            SelectionMode = SelectionMode.Extended,
        };
        // بلا شريط تمرير أفقي: الأسماء الطويلة تُقلَّم في نهايتها.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // The band order fixes the list order as header, footer, then page footer. Elements whose
        // Band matches none of the three are never listed.
        foreach (var (band, heading) in new[]
        {
            ("HEADER", T("الرأس", "Header")),
            ("FOOTER", T("التذييل بعد الأصناف", "Footer after the items")),
            ("PAGE_FOOTER", T("تذييل كل صفحة", "Every page footer")),
        })
        {
            var inBand = design.Free.Elements.Where(x => x.Band == band).ToList();
            if (inBand.Count == 0) continue;   // قائمة لا تُعرض فارغة بعنوان وحيد
            // Band headings are disabled and carry no Tag, so only element rows hold an id.
            list.Items.Add(new ListBoxItem { Content = heading, IsEnabled = false, FontWeight = FontWeights.SemiBold });
            foreach (var element in inBand)
            {
                var name = ReceiptFreeCanvas.ElementName(element);
                var content = new TextBlock
                {
                    Text = name,
                    FontSize = 11,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    Opacity = element.Hidden ? 0.55 : 1,
                };
                // Tag holds the element id that the selection handler sends to the canvas. Rows
                // start selected when the canvas already has that id selected.
                list.Items.Add(new ListBoxItem
                {
                    Content = content, Tag = element.Id,
                    IsSelected = _freeCanvas.SelectedIds.Contains(element.Id),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    MinHeight = 24,
                    Padding = new Thickness(4, 2, 4, 2),
                    ToolTip = name + (element.Hidden ? T(" — مخفي", " — hidden") : "") + (element.Locked ? T(" — مقفل", " — locked") : ""),
                });
            }
        }
        // The handler is attached after the rows are built, so the preset IsSelected values do not
        // echo back to the canvas. Every change sends the whole current selection, not only the
        // difference.
        list.SelectionChanged += (_, _) => { if (!_loading) _freeCanvas.SelectMany(list.SelectedItems.OfType<ListBoxItem>().Select(x => (string)x.Tag), false); };
        card.Children.Add(list);
        card.Children.Add(Hint(T("علامة الصح: يُطبع. «قفل»: لا يتحرك بالسحب أو الأسهم. Ctrl+A يحدد الكل.",
            "Tick: prints. Lock: not moved by dragging or the arrow keys. Ctrl+A selects all.")));
        return card;
    }

    /// <summary>نسخة جديدة من قالب جاهز (أو A4/حراري الفارغين).</summary>
    internal ReceiptDesign FromTemplate(string code)
    {
        // An unknown code leaves `template` null, and the code itself then serves as the title.
        var template = ReceiptTemplates.All.FirstOrDefault(x => x.Code == code);
        var title = template?.Label ?? code;
        // The two blank codes are checked first and never use the template list.
        if (code == "FREE_A4")
            return ReceiptDesigns.NewFree(UniqueName(T("تصميم A4", "A4 design")), true, "SALE");
        if (code == "FREE_THERMAL")
            return ReceiptDesigns.NewFree(UniqueName(T("تصميم حراري", "Thermal design")), false, "SALE");
        // Only the text before the first em dash is kept, so "Classic — A4" becomes "Classic",
        // which UniqueName then adjusts if it is taken.
        var name = UniqueName(title.Split('—')[0].Trim());
        // Codes outside A4Bases produce a thermal design with no blocks, passed through Normalize.
        if (!ReceiptDesigns.A4Bases.Contains(code))
            return ReceiptDesigns.Normalize(new ReceiptDesign { Name = name, A4 = false, BaseTemplate = code, Blocks = [] });
        // نموذج A4 من القالب الجاهز يبدأ بالعربية.
        return ReceiptDesigns.NewA4(name) with { BaseTemplate = code, Language = "ar" };
    }

    /// <summary>
    /// يفتح معرض القوالب وينشئ من القالب المختار نموذجًا جديدًا باسم يكتبه المستخدم.
    /// </summary>
    private async Task GalleryAsync()
    {
        try
        {
            // Print options are loaded once and cached in `_options` for later gallery openings.
            _options ??= await ReceiptPrintOptions.LoadAsync(_settings, false);
            var gallery = new ReceiptTemplateGallery(_options) { Owner = this };
            // Closing the gallery or choosing nothing creates no design.
            if (gallery.ShowDialog() != true || gallery.Chosen == null) return;
            var design = FromTemplate(gallery.Chosen);
            await CreateNamedAsync(design, design.Name);
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    /// <summary>يضيف نموذجًا ويحفظه.</summary>
    internal async Task<bool> CreateNamedAsync(ReceiptDesign design, string suggested, string? name = null)
    {
        // The name prompt appears only when the caller passes no name. Its suggestion is made
        // unique first, and Taken checks each typed name against `_designs`.
        name ??= ReceiptDesignNaming.Ask(this, T("اكتب اسم النموذج الجديد. يُحفظ ويظهر في قائمة نماذج الطابعات هنا وفي الأجهزة المصاحبة.",
            "Type the new design's name. It is saved and listed for the printers here and on the linked cashiers."), UniqueName(suggested), n => ReceiptDesignNaming.Taken(_designs, n));
        if (name == null) return false;
        // The limit is checked after naming against the count before adding, so the list never
        // exceeds 40. Cancelling the prompt returns false before this check.
        if (_designs.Count >= ReceiptDesigns.MaxDesigns) { Fail(T("الحد 40 نموذجًا", "Maximum 40 designs")); return false; }
        AddDesign(design with { Name = name });
        await EnsureFreeAsync();
        // The whole list is saved, and the result reflects that save, so a failed check on any
        // design returns false.
        return await SaveAsync();
    }

    private async Task<bool> SaveAsync()
    {
        try
        {
            await EnsureFreeAsync();
            // Saving needs both a user id and the settings.manage permission. The id is recorded
            // as the author of the save.
            if (_user.UserId is not { } authorId || !_user.HasPermission("settings.manage"))
                throw new UnauthorizedAccessException(T("حفظ النماذج يحتاج صلاحية الإعدادات", "Saving designs needs the settings permission"));
            // One FREE design with missing tax fields blocks saving every design. The message
            // names the first such design.
            if (_designs.FirstOrDefault(x => x.Mode == "FREE" && ReceiptFreeDesign.Missing(x).Count > 0) is { } broken)
                throw new ArgumentException(T("«" + broken.Name + "» ينقصه: ", "«" + broken.Name + "» lacks: ") + string.Join("، ", ReceiptFreeDesign.Missing(broken)));
            // نموذج لغير فواتير المبيعات لا يُستخدم قالبًا لطابعة.
            var routes = await PrinterRoutes.LoadAsync(_settings);
            // The set gathers every template code currently bound to a printer route.
            var used = routes.Select(x => x.Template).ToHashSet();
            // A non-sales design whose code is bound to a route blocks the save, because routes
            // print only sales invoices.
            if (_designs.FirstOrDefault(x => x.DocumentKind != "SALE" && used.Contains(ReceiptDesigns.Code(x))) is { } secondaryUsed)
                throw new ArgumentException(T("«" + secondaryUsed.Name + "» مستخدم في طابعة فواتير المبيعات؛ أبقه «فاتورة مبيعات» أو غيّر قالب الطابعة أولًا.",
                    "«" + secondaryUsed.Name + "» is used by a sales printer; keep it a sales invoice or change the printer first."));
            await ReceiptDesigns.SaveAsync(_settings, _designs, authorId);
            // `Saved` is set only after persistence succeeds.
            Saved = true;
            _status.Foreground = ThemeBrushes.Success;
            _status.Text = T("✓ حُفظت النماذج. اخترها قالبًا للطابعة من صفحة الطباعة.", "✓ Designs saved. Choose one as a printer's template on the print page.");
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or InvalidOperationException)
        {
            Fail(ex.Message);
            return false;
        }
    }

    private async Task DeleteAsync()
    {
        var design = Current; if (design == null) return;
        try
        {
            // Printers are named by Name, or by Role when Name is blank, for the message.
            var inUse = (await PrinterRoutes.LoadAsync(_settings))
                .Where(x => x.Template == ReceiptDesigns.Code(design))
                .Select(x => string.IsNullOrWhiteSpace(x.Name) ? x.Role : x.Name).ToList();
            if (inUse.Count > 0)
            {
                Fail(T("النموذج مستخدم في طابعة: ", "The design is used by a printer: ") + string.Join("، ", inUse) + T(". غيّر قالبها أولًا.", ". Change its template first."));
                return;
            }
            // النماذج الثلاثة التي تخدم المستندات الثانوية: أحدها مختار يتعذر حذفه.
            foreach (var key in new[] { "Print.PurchaseDesign", "Print.PurchaseReturnDesign", "Print.SalesReturnDesign" })
                if (await _settings.GetAsync(key) == ReceiptDesigns.Code(design))
                {
                    Fail(T("النموذج مختار للمشتريات أو المرتجعات في صفحة الطباعة؛ غيّره هناك أولًا.", "The design is chosen for purchases or returns on the print page; change it there first."));
                    return;
                }
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
            return;
        }
        // The confirmation comes only after both usage checks pass.
        if (MessageBox.Show(this, T("حذف النموذج «" + design.Name + "»؟ لا يتم الحذف نهائيًا قبل «حفظ النماذج».", "Delete «" + design.Name + "»? Nothing is removed until you save."),
            Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        var index = _list.SelectedIndex;
        // The removal is in memory only. The entry above the removed one is then selected, and for
        // the first row that index is -1.
        _designs.RemoveAt(index);
        RefreshList(index - 1);
    }

    private void Export()
    {
        var design = Current; if (design == null) return;
        var dialog = new SaveFileDialog
        {
            Filter = T("نموذج طباعة SELVOBEX|*.selvobex-design.json", "SELVOBEX print design|*.selvobex-design.json"),
            FileName = string.Concat(design.Name.Split(Path.GetInvalidFileNameChars())) + ".selvobex-design.json",
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The file receives the string that Export returns for this one design.
            File.WriteAllText(dialog.FileName, ReceiptDesigns.Export(design));
            _status.Foreground = ThemeBrushes.Success;
            _status.Text = T("✓ صُدّر النموذج مع صوره.", "✓ Design exported with its images.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Fail(ex.Message); }
    }

    private void Import()
    {
        var dialog = new OpenFileDialog
        {
            Filter = T("نموذج طباعة SELVOBEX|*.selvobex-design.json;*.json", "SELVOBEX print design|*.selvobex-design.json;*.json"),
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The size is checked against a fixed byte limit before the file is read into memory.
            if (new FileInfo(dialog.FileName).Length > 41943040L)
                throw new InvalidDataException(T("الملف كبير جدًا", "The file is too large"));
            var import = ReceiptDesigns.Import(File.ReadAllText(dialog.FileName));
            // The imported name is made unique, and the design is not persisted until the next
            // save.
            AddDesign(import with { Name = UniqueName(import.Name) });
            _status.Foreground = ThemeBrushes.Success;
            _status.Text = T("✓ استُورد النموذج. احفظ لاعتماده.", "✓ Design imported. Save to keep it.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or FormatException or NotSupportedException or UnauthorizedAccessException)
        {
            Fail(T("تعذر الاستيراد: ", "Import failed: ") + ex.Message);
        }
    }

    private string? PickImage()
    {
        // Picking failures of the listed types show a message and yield null.
        try { return MediaStore.Pick(this); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or NotSupportedException)
        {
            Fail(ex.Message);
            return null;
        }
    }

    private static StackPanel Card(string title)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        var header = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        // Resource references rather than fixed values let the header follow theme resource
        // changes.
        header.SetResourceReference(TextBlock.FontSizeProperty, "Dashboard.TitleSize");
        header.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryDarkBrush");
        panel.Children.Add(header);
        return panel;
    }

    private static TextBlock Hint(string text)
    {
        var hint = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.7, Margin = new Thickness(0, 0, 0, 4) };
        // Hints share the caption size resource and a 0.7 opacity to set them apart from field
        // labels.
        hint.SetResourceReference(TextBlock.FontSizeProperty, "Dashboard.CaptionSize");
        return hint;
    }
}
