/*
 * Builds sample invoices for previewing print layouts, and shows a gallery window of thumbnails
 * drawn from them. Create starts from three taxed lines, swaps or extends them for the long and
 * many-item kinds, and totals them. It then turns the receipt into a purchase invoice, credit note
 * or purchase return as asked, and adds fiscal data with a QR when VAT applies. The gallery builds
 * one button per layout code and queues each thumbnail, then draws one per background dispatcher
 * tick after the window loads. Clicking a thumbnail stores its code in Chosen and closes the
 * dialog.
 */
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.WebManager;
namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Invoices for showing a print as it will come out: a tax invoice with barcodes, an invoice with
/// no tax, very long names that must wrap, many items, a purchase invoice, a sales return and a
/// purchase return.
/// </summary>
internal static class ReceiptSamples
{
    /// <summary>
    /// A null design, a null kind or any unlisted kind all fall to "TAX". SALE_RETURN maps to the
    /// sample code RETURN, because Create knows that name and not the document kind.
    /// </summary>
    internal static string For(ReceiptDesign? design) => design?.DocumentKind switch
    {
        "PURCHASE" => "PURCHASE",
        "PURCHASE_RETURN" => "PURCHASE_RETURN",
        "SALE_RETURN" => "RETURN",
        _ => "TAX",
    };

    /// <summary>
    /// The same key always yields the same Guid, since the 16 MD5 bytes fill the Guid exactly.
    /// Sample products, units and fiscal records therefore keep their ids across renders.
    /// </summary>
    private static Guid Id(string key)
    {
        var digest = MD5.HashData(Encoding.UTF8.GetBytes(key));
        return new Guid(digest);
    }

    /// <summary>
    /// Builds one sample line whose total is its discounted amount plus VAT. Product and unit ids
    /// come from the item code, and the VAT code "S" is set only when the rate is above zero.
    /// </summary>
    private static ReceiptLine Line(
        string ar, string en, decimal quantity, decimal price, decimal discount,
        string unit, string unitCode, string code, decimal rate, string? note = null,
        IReadOnlyList<string>? serials = null)
    {
        var gross = quantity * price - discount;
        // VAT is taken after the discount, rounded to two places with halves away from zero. For
        // the brake pads at 15%, 2×45−5 = 85 and 85×15/100 = 12.75, so the line total is 97.75.
        var tax = Math.Round(gross * rate / 100, 2, MidpointRounding.AwayFromZero);
        return new ReceiptLine(ar, quantity, price, discount, tax, gross + tax, en,
            TaxRate: rate, LineNote: note, TaxCategory: rate > 0 ? "GST" : null)
        {
            UnitSnapshot = new ProductUnitSnapshot(Id("product:" + code), Id("unit:" + code), unit,
                unitCode, 1m) { ProductCode = code },
            SerialNumbers = serials,
        };
    }

    /// <summary>
    /// kind is one of the codes in Kinds. Only the two purchase kinds return purchase info, and
    /// every other kind returns null beside the receipt.
    /// </summary>
    internal static (SaleReceipt Receipt, ReceiptPurchaseInfo? Purchase) Create(
        ReceiptPrintOptions options, string kind)
    {
        // Every kind except PLAIN is taxed at 15%, so a PLAIN line's tax is 0 and its total equals
        // its discounted amount.
        var tax = kind == "PLAIN" ? 0m : 15m;
        var lines = new List<ReceiptLine>
        {
            Line("لابتوب لينوفو ثينك باد", "Lenovo ThinkPad laptop", 1m, 1200m, 0m, "حبة", "H87",
                "TP-E14-G5", tax, serials: ["PF4K2Z9A"]),
            Line("قهوة بن يمني محمص", "Roasted Yemeni coffee", 0.75m, 80m, 0m, "كيلو", "KGM",
                "CF-YM-01", tax, "تحميص متوسط"),
            Line("فحمات فرامل أمامية", "Front brake pads", 2m, 45m, 5m, "حبة", "H87", "BP-0986-424", tax),
        };
        if (kind == "LONG")
        {
            var longLine = Line(
                "شاحن لاسلكي سريع متعدد الأجهزة مع حامل مغناطيسي وكابل إضافي بطول مترين",
                "Fast multi-device wireless charger with magnetic stand and an extra two-metre cable",
                1m, 149m, 0m, "حبة", "H87", "WCH-MAG-3IN1-2M", tax, "لون أسود — ضمان سنتين");
            // The long line goes first so it is the first item printed, where the wrapping of both
            // names shows at once.
            lines = [longLine, .. lines];
        }
        if (kind == "MANY")
        {
            // Replaces the three base lines entirely. For i = 5 the quantity is 5%3+1 = 3, the
            // price is 10 and the discount is 1, giving gross 29, tax 4.35 and code SKU-005.
            lines = Enumerable.Range(1, 24).Select(i => Line(
                "صنف تجريبي رقم " + i, "Sample item " + i, i % 3 + 1, 5 + i, i % 5 == 0 ? 1 : 0,
                "حبة", "H87", "SKU-" + i.ToString("000"), tax)).ToList();
        }
        // Subtotal is before discounts, so subtotal − discount + taxTotal equals total. For the
        // base taxed lines that is 1350 − 5 + 201.75 = 1546.75.
        var subtotal = lines.Sum(l => l.Quantity * l.UnitPrice);
        var discount = lines.Sum(l => l.Discount);
        var taxTotal = lines.Sum(l => l.Tax);
        var total = lines.Sum(l => l.Total);
        // A fixed UTC time keeps the printed time and the QR content identical on every render.
        var stamp = new DateTime(2026, 11, 3, 9, 30, 0, DateTimeKind.Utc);
        var customer = kind == "LONG" ? "شركة العميل التجريبية للتجارة والمقاولات المحدودة" : "عميل نقدي";
        // Cash is a third of the total rounded to two places, and card takes the rest, so the two
        // always add up to the total exactly. For 1546.75 that is 515.58 cash and 1031.17 card.
        var receipt = new SaleReceipt("SAMPLE-0001", stamp, customer, "موظف تجريبي", lines,
            subtotal, discount, taxTotal, total,
            [
                new SalePaymentInput(PaymentMethod.Cash, Math.Round(total / 3, 2)),
                new SalePaymentInput(PaymentMethod.Card, total - Math.Round(total / 3, 2)),
            ],
            // A sample is clearly labelled, so nobody scanning one would look up a real invoice.
            "معاينة فقط — ليست فاتورة صادرة", 31);
        // Purchase kinds return here, so they never get the fiscal block even at 15%. The party
        // becomes a supplier and payments are cleared, and the purchase info records half the
        // total as paid. For 1546.75 that is 773.38 paid and 773.37 left.
        if (kind is "PURCHASE" or "PURCHASE_RETURN")
        {
            var paid = Math.Round(total / 2, 2);
            return (receipt with
            {
                DocumentKind = kind == "PURCHASE" ? "PurchaseInvoice" : "PurchaseReturn",
                CustomerName = "مورد تجريبي",
                Payments = Array.Empty<SalePaymentInput>(),
                OrderNumber = null,
            }, new ReceiptPurchaseInfo("مورد تجريبي", "300000000000003", "S-1001", paid, total - paid));
        }
        if (kind == "RETURN")
        {
            // The credit note keeps the taxed lines and falls through to the fiscal block below,
            // so a return sample also carries seller data and a QR.
            receipt = receipt with
            {
                DocumentKind = "CreditNote",
                OriginalInvoiceNumber = "INV-000123",
                Notes = "إرجاع صنف — عينة",
                OrderNumber = null,
            };
        }
        if (tax > 0)
        {
            // Blank company details fall back to fixed sample values, so a till with no settings
            // still previews a complete tax invoice.
            var sellerName = string.IsNullOrWhiteSpace(options.CompanyName) ? "منشأتي" : options.CompanyName;
            var taxNumber = string.IsNullOrWhiteSpace(options.TaxNumber) ? "300000000000003" : options.TaxNumber;
            var seller = new SellerSnapshot(
                sellerName, "", taxNumber, options.CommercialRegistration, options.Address,
                "", "", "", "", "", "SA", "CRN");
            // The QR is built from the same seller name, tax number, time and totals that print on
            // the receipt. The fiscal id is derived from the kind, so it stays the same between
            // renders.
            receipt = receipt with
            {
                Fiscal = new FiscalReceipt(
                    TaxInvoiceType.Simplified,
                    PhaseOneQr.Encode(sellerName, taxNumber, stamp, total, taxTotal),
                    seller, null, null, Id("sample:" + kind)),
            };
        }
        return (receipt, null);
    }

    /// <summary>
    /// These are the codes Create understands and For can return. Each pairs an Arabic name with an
    /// English one for a picker.
    /// </summary>
    internal static readonly (string Code, string Ar, string En)[] Kinds =
    [
        ("TAX", "فاتورة ضريبية", "Tax invoice"),
        ("PLAIN", "فاتورة بلا ضريبة", "Invoice without VAT"),
        ("LONG", "أسماء طويلة", "Long names"),
        ("MANY", "أصناف كثيرة", "Many items"),
        ("PURCHASE", "فاتورة مشتريات", "Purchase invoice"),
        ("RETURN", "مرتجع مبيعات", "Sales return"),
        ("PURCHASE_RETURN", "مرتجع مشتريات", "Purchase return"),
    ];
}

/// <summary>
/// Every ready print as it comes out, with a name under each.
/// </summary>
internal sealed class ReceiptTemplateGallery : Window
{
    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// Passed to every thumbnail render, so the company details in the settings appear on the
    /// previews.
    /// </summary>
    private readonly ReceiptPrintOptions _options;

    /// <summary>The chosen code, set when a thumbnail is clicked.</summary>
    internal string Chosen { get; private set; }

    /// <summary>Every un-personalised code, for the screen to place in its own groups.</summary>
    internal IReadOnlyList<string> Codes { get; }

    /// <summary>
    /// Thumbnails still to draw, taken from the front so they fill in the order the tiles appear on
    /// screen.
    /// </summary>
    private readonly List<(Image Image, string Code, string Size)> _pending = [];

    internal ReceiptTemplateGallery(ReceiptPrintOptions options)
    {
        _options = options;
        Title = T("معرض النماذج", "Template gallery");
        Width = 1120;
        Height = 760;
        MinWidth = 520;
        MinHeight = 420;
        // Capping the height at the work area keeps the window from growing past the screen.
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        var root = new DockPanel { Margin = new Thickness(14) };
        Content = root;

        var intro = new TextBlock
        {
            Text = T("اختر نموذجًا تبدأ منه، ثم اكتب اسم نسختك. الصور على فاتورة ضريبية تجريبية. "
              + "النموذج الجاهز يبقى كما هو، ونسختك تُعدّل في نفس صفحة المحرر: إظهار وإخفاء كل نص "
              + "وحجمه وتظليله.",
              "Choose a form to start from, then name your copy. The pictures show a sample tax invoice. "
              + "The ready form stays as it is; your copy is edited on the same editor page: show or hide "
              + "every text, its size and shading."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        };
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);

        var close = new Button
        {
            Content = T("إلغاء", "Cancel"), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(14, 4, 14, 4),
        };
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);

        var list = new StackPanel { Name = "TemplateGallery" };
        // Added last, so the DockPanel gives the scroll viewer all the space left between the
        // intro and the Cancel button.
        root.Children.Add(new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
        var codes = new List<string>();
        // Adds a heading and a wrap panel of tile buttons. It records each code in codes and
        // queues its image, leaving the image empty until DrawNext fills it.
        void Group(string title, IEnumerable<(string Code, string Label, string Size)> items)
        {
            list.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 6, 0, 6) });
            var wrap = new WrapPanel();
            list.Children.Add(wrap);
            foreach (var (code, label, size) in items)
            {
                codes.Add(code);
                var image = new Image { Width = 170, Height = 250, Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Top };
                var tile = new StackPanel { Width = 180 };
                tile.Children.Add(new Border
                {
                    Height = 252, Background = Brushes.White, BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(1), ClipToBounds = true, Child = image,
                });
                tile.Children.Add(new TextBlock
                {
                    Text = label, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
                    TextAlignment = TextAlignment.Center,
                });
                var button = new Button
                {
                    Name = "Gallery_" + code, Content = tile, Margin = new Thickness(0, 0, 10, 10), Padding = new Thickness(6),
                    Tag = code, HorizontalContentAlignment = HorizontalAlignment.Center,
                };
                AutomationProperties.SetName(button, label);
                // Setting DialogResult closes the window, and this is only allowed when it was
                // opened with ShowDialog. The lambda captures this iteration's code.
                button.Click += (_, _) => { Chosen = code; DialogResult = true; };
                wrap.Children.Add(button);
                _pending.Add((image, code, size));
            }
        }
        Group(T("نماذج حرارية 80 مم", "Thermal forms 80 mm"), AndroidReceipt.Templates.Select(x => (x, LabelOf(x), "80mm")));
        Group(T("نماذج A4", "A4 forms"), ReceiptDesigns.A4Bases.Select(x => (x, LabelOf(x), "A4")));
        // Two codes that are not ready layouts. DrawNext recognises them by their FREE_ prefix and
        // draws a new blank free design instead.
        Group(T("تصميم حر بالمليمتر", "Free design in millimetres"), new[]
        {
            ("FREE_A4", T("تصميم حر A4 — صفحة بعناصر تحركها كما تشاء", "Free A4 design — a page of elements you place"), "A4"),
            ("FREE_THERMAL", T("تصميم حر حراري — 80 مم", "Free thermal design — 80 mm"), "80mm"),
        });
        // Codes also includes the two FREE_ codes, in the same order as the tiles.
        Codes = codes;
        // Rendering waits for the first layout pass so every thumbnail has its real shape.
        Loaded += (_, _) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, DrawNext);
    }

    /// <summary>
    /// Draws the front queued thumbnail, then queues itself at background priority again while work
    /// remains. Every thumbnail uses the TAX sample, so the pictures match the intro text.
    /// </summary>
    private void DrawNext()
    {
        // Also covers a callback that was still queued after DrawAll had already emptied the list.
        if (_pending.Count == 0) return;
        var (image, code, size) = _pending[0];
        _pending.RemoveAt(0);
        try
        {
            // FREE_A4 asks for an A4 free design and FREE_THERMAL for a thermal one. The new
            // design's own code is used for rendering.
            var design = code.StartsWith("FREE_", StringComparison.Ordinal)
                ? ReceiptDesigns.NewFree("Gallery", code == "FREE_A4", "SALE")
                : null;
            image.Source = ReceiptThumbnails.Render(_options, design is null ? code : ReceiptDesigns.Code(design),
                size, 340, "TAX", 500, design);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // A form that fails to draw shows why in its tooltip.
            image.ToolTip = ex.Message;
        }
        // One thumbnail per background tick keeps the window responsive while they draw.
        if (_pending.Count > 0)
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, DrawNext);
    }

    /// <summary>
    /// Draws every remaining thumbnail at once on the calling thread. Any background callback still
    /// queued then finds the list empty and returns.
    /// </summary>
    internal void DrawAll()
    {
        while (_pending.Count > 0)
            DrawNext();
    }

    /// <summary>
    /// Matches the code exactly against the ready list and returns the code itself when there is no
    /// match.
    /// </summary>
    internal static string LabelOf(string code) =>
        ReceiptTemplates.All.FirstOrDefault(x => x.Code == code)?.Label ?? code;
}
