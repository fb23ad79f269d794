/*
 * Builds a read-only showcase window for the companion apps: one card per entry of a static table,
 * each with artwork, a heading, a bulleted feature list, a compatibility note and a button that
 * opens a modal dialog with numbered setup steps. The constructor builds the whole visual tree
 * once. CreateCard turns each table row into a bordered card. ArrangeCards then resizes the cards
 * whenever the scroll area's width changes, so the wrap panel holds one or two columns. Elements
 * are registered by name in a scope set up on the window, so lookups by name can find them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Introduction to the SELVOBEX POS Android app and SELVOBEX Follow-up, both usable
/// alongside this cashier. Content cards adapt to the available width: two
/// cards side by side when there is room, one full-width card otherwise —
/// never a layout that needs horizontal scrolling.
/// </summary>
internal sealed class SelvobexAppsWindow : Window
{
    /// <summary>One application preview: devices, versions and instructions.</summary>
    private sealed record AppCard(
        string Id, string Title, string HeadingAr, string HeadingEn, string Artwork,
        string[] FeaturesAr, string[] FeaturesEn, string RelationAr, string RelationEn,
        string[] StepsAr, string[] StepsEn);

    /// <summary>
    /// The table drives every card and dialog, in the order listed. Ids must be unique: DetailsFor
    /// looks a row up with Single, and CreateCard registers a button name built from the Id, so a
    /// duplicate would throw in both places. Arabic and English arrays are chosen separately by
    /// language, so their lengths need not match.
    /// </summary>
    private static readonly AppCard[] Apps =
    [
        new("windows",
            "SELVOBEX POS · Windows",
            "إدارة متكاملة على جهازك المكتبي",
            "Complete management on your desktop",
            Artwork: "selvobex-app-icon.png",
            FeaturesAr:
            [
                "بيع باللمس والباركود، ومخزون ومشتريات وموردون.",
                "عملاء وآجل ومرتجعات ومناوبات وتقارير بصلاحيات المستخدم.",
                "فواتير ضريبية وربط إلكتروني بحسب الترخيص وتهيئة المنشأة.",
                "منشآت متعددة وكاشيرات مرتبطة بالشبكة، حسب الترخيص.",
                "رقابة مالية، ومتابعة المنشأة من الجوال عبر SELVOBEX متابعة بحسب الترخيص والصلاحيات.",
            ],
            FeaturesEn:
            [
                "Touch and barcode sales, inventory, purchasing and suppliers.",
                "Customers, credit, returns, shifts and reports with user permissions.",
                "Tax invoices and e-invoicing according to license and business setup.",
                "Multiple businesses and networked cashiers, subject to licensing.",
                "Financial control tools, and following the business from a phone with SELVOBEX Follow-up, according to licensing and permissions.",
            ],
            RelationAr: "نسخة Windows بترخيصها وإعداداتها الخاصة.",
            RelationEn: "The Windows edition has its own license and configuration.",
            StepsAr:
            [
                "للعمل المستقل، جهّز المنشأة وأكمل تفعيل الجهاز.",
                "لعدة كاشيرات، جهّز الرئيسي من إعدادات الكاشيرات المرتبطة، ثم أنشئ رمز ربط مؤقتًا.",
                "اربط الجهاز الآخر بالرئيسي على شبكة المحل نفسها. يتبع كل كاشير ترخيصه وصلاحياته والعدد المسموح، وتبقى بيانات المنشآت منفصلة.",
            ],
            StepsEn:
            [
                "For standalone use, configure your business and activate the device.",
                "For multiple cashiers, configure the main device in linked-cashier settings and create a temporary pairing code.",
                "Connect the other cashier to the main device on the same local network. Licenses, permissions and device limits apply; business databases remain separate.",
            ]),
        new("android",
            "SELVOBEX POS · Android",
            "الكاشير على أجهزة أندرويد",
            "Your cashier on Android",
            Artwork: "AppsShowcase/pos-hero-v1.jpg",
            FeaturesAr:
            [
                "إدارة الأصناف والمبيعات والعملاء من جهاز أندرويد.",
                "ربط تطبيق المنيو وشاشة الطلبات من إعدادات الكاشير.",
                "تحديد صلاحيات الأجهزة المرتبطة حسب الاشتراك.",
            ],
            FeaturesEn:
            [
                "Manage products, sales and customers from an Android device.",
                "Connect the menu and order display apps through cashier settings.",
                "Assign linked-device permissions according to your subscription.",
            ],
            RelationAr: "تطبيق مستقل؛ لا يتصل بقاعدة كاشير Windows تلقائيًا.",
            RelationEn: "A standalone app; it does not automatically connect to the Windows cashier database.",
            StepsAr:
            [
                "ثبّت SELVOBEX POS على جهاز أندرويد وأكمل إعداد المنشأة والتفعيل.",
                "تُدار الأصناف والطلبات والأجهزة المساعدة من الكاشير.",
                "نسختا أندرويد وWindows مستقلتان في الإعداد والبيانات؛ عرضهما هنا للتعريف بمنتجات SELVOBEX.",
            ],
            StepsEn:
            [
                "Install SELVOBEX POS on an Android device and complete business setup and activation.",
                "Manage products, orders and companion devices from that cashier.",
                "Android and Windows have separate setup and data. This page introduces the SELVOBEX products.",
            ]),
        new("followup",
            "SELVOBEX متابعة",
            "تابع منشأتك وتقاريرك من الجوال",
            "Follow your business and reports from your phone",
            Artwork: "AppsShowcase/followup-hero-v1.jpg",
            FeaturesAr:
            [
                "يرتبط بكاشير SELVOBEX على Windows أو أندرويد، وتتابع أكثر من منشأة من مكان واحد.",
                "ملخص النشاط لليوم أو للفترة: المبيعات والمرتجعات والمشتريات ومجمل الربح، مع رسم للمبيعات.",
                "التقارير والفواتير والمخزون والمناوبات، مع طباعة PDF وتصدير CSV.",
                "تنبيهات، وجرد بالكاميرا، ومتابعة الفوترة الإلكترونية، حسب صلاحيات حسابك.",
            ],
            FeaturesEn:
            [
                "Links to an SELVOBEX cashier on Windows or Android, and follows several businesses in one place.",
                "Activity summary for the day or a period: sales, returns, purchases and gross profit, with a sales chart.",
                "Reports, invoices, inventory and shifts, with PDF printing and CSV export.",
                "Alerts, camera stock counts and e-invoicing follow-up, according to your account permissions.",
            ],
            RelationAr: "يعمل من متصفح الجوال ويُضاف للشاشة الرئيسية كتطبيق؛ يتطلب أن يشمل اشتراك الكاشير SELVOBEX متابعة.",
            RelationEn: "Runs in the phone browser and can be added to the home screen; the cashier subscription must include SELVOBEX Follow-up.",
            StepsAr:
            [
                "في كاشير Windows: الإعدادات ← SELVOBEX متابعة ← «ربط جهاز إدارة».",
                "في كاشير أندرويد: الإدارة ← SELVOBEX متابعة ← «ربط جهاز إدارة» (للمدير).",
                "امسح الرمز بكاميرا الجوال وأدخل حسابك المصرح له في الكاشير. الرمز صالح لعشر دقائق ولمرة واحدة.",
                "من «المزيد» في المتابعة اختر «إضافة التطبيق للجهاز» ليظهر على الشاشة الرئيسية. تُعرض البيانات حسب آخر مزامنة وصلاحيات حسابك.",
            ],
            StepsEn:
            [
                "On the Windows cashier: Settings → SELVOBEX Follow-up → Link a manager device.",
                "On the Android cashier: Management → SELVOBEX Follow-up → Link a manager device (administrators).",
                "Scan the code with the phone camera and sign in with your authorized cashier account. The code is valid for ten minutes and one use.",
                "In Follow-up, open More → Add the app to this device to place it on the home screen. Data reflects the last sync and your account permissions.",
            ]),
        new("menu",
            "SELVOBEX Menu",
            "منيو يعرض أصنافك ويسهّل الطلب",
            "Show your products and make ordering easier",
            Artwork: "AppsShowcase/menu-hero-v1.jpg",
            FeaturesAr:
            [
                "صور الأصناف والأسعار بمظاهر متنوعة.",
                "عرض سلة الكاشير أو استقبال طلبات العميل حسب صلاحية الجهاز.",
                "أوضاع للموظف وإرسال طلبات الطاولات ومتابعة التسليم.",
            ],
            FeaturesEn:
            [
                "Product photos and prices in a choice of styles.",
                "Show the cashier cart or accept customer orders according to device permissions.",
                "Staff modes for table orders and order handoff.",
            ],
            RelationAr: "يعمل مع كاشير SELVOBEX POS أندرويد؛ لا يرتبط بكاشير Windows حاليًا.",
            RelationEn: "Works with the SELVOBEX POS Android cashier; it does not currently pair with the Windows cashier.",
            StepsAr:
            [
                "صل جهاز المنيو وكاشير أندرويد بشبكة المحل نفسها.",
                "من إعدادات المنيو والأجهزة في كاشير أندرويد، شغّل الاتصال وأنشئ رمز ربط مؤقتًا.",
                "امسح رمز الكاشير بكاميرا المنيو، أو أدخل العنوان والرمز من «خيارات أخرى».",
                "تتبع المميزات صلاحية الجهاز والاشتراك وعدد الأجهزة المسموح.",
            ],
            StepsEn:
            [
                "Connect the menu device and the Android cashier to the same local network.",
                "In the Android cashier's menu and device settings, start the connection and create a temporary pairing code.",
                "Scan the cashier QR code with the menu camera, or enter the address and code under More options.",
                "Device permissions, subscription features and device limits apply.",
            ]),
        new("display",
            "SELVOBEX Display",
            "كل طلب واضح وفي وقته",
            "Every order, clearly in view",
            Artwork: "AppsShowcase/display-hero-v1.jpg",
            FeaturesAr:
            [
                "أرقام الطلبات قيد التجهيز والجاهزة أمام العميل.",
                "تحديث حالة الطلب من الكاشير وفريق العمل.",
                "مناسب للتابلت وشاشات العرض والتلفاز، مع صور اختيارية.",
            ],
            FeaturesEn:
            [
                "Clearly display preparing and ready order numbers.",
                "Cashier and staff update the order status.",
                "Designed for tablets and TV displays, with optional product photos.",
            ],
            RelationAr: "يعمل مع كاشير SELVOBEX POS أندرويد؛ لا يرتبط بكاشير Windows حاليًا.",
            RelationEn: "Works with the SELVOBEX POS Android cashier; it does not currently pair with the Windows cashier.",
            StepsAr:
            [
                "صل شاشة الطلبات وكاشير أندرويد بشبكة المحل نفسها.",
                "من إعدادات المنيو والأجهزة في كاشير أندرويد، شغّل الاتصال وأنشئ رمز ربط مؤقتًا.",
                "أدخل عنوان الكاشير ورمز الربط في تطبيق الشاشة، ثم اختر «ربط آمن».",
                "يحتسب الجهاز ضمن العدد المسموح وتتبع المميزات الاشتراك والصلاحيات.",
            ],
            StepsEn:
            [
                "Connect the order display and the Android cashier to the same local network.",
                "In the Android cashier's menu and device settings, start the connection and create a temporary pairing code.",
                "Enter the cashier address and pairing code in the display app, then choose Secure pairing.",
                "The device counts towards the allowance; subscription features and permissions apply.",
            ]),
    ];

    /// <summary>
    /// The wrap panel lays out the cards; it never sizes them itself, because ArrangeCards assigns
    /// every card an explicit width.
    /// </summary>
    private readonly WrapPanel _cards = new() { HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// Disabling the horizontal scroll bar gives the content a finite width, so the wrap panel has
    /// to wrap instead of growing sideways. It also makes ViewportWidth the visible width that
    /// ArrangeCards measures. Panning is vertical only, so touch drags scroll the list without
    /// sliding it sideways.
    /// </summary>
    private readonly ScrollViewer _scroll = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        PanningMode = PanningMode.VerticalOnly,
    };

    /// <summary>
    /// Window size is set before content; the minimum of 420 keeps at least one card column usable.
    /// </summary>
    internal SelvobexAppsWindow()
    {
        Title = UiLanguage.T("تطبيقات SELVOBEX", "SELVOBEX apps");
        Width = 1000; Height = 760;
        MinWidth = 420; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // A resource reference, unlike FindResource, keeps following the brush if the
        // "BackgroundBrush" resource is replaced later.
        SetResourceReference(BackgroundProperty, "BackgroundBrush");

        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;

        // With IsCancel set, pressing Escape raises this button's Click, so Escape and clicking
        // both go through the Close handler below.
        var close = new Button
        {
            Name = "CloseAppsButton",
            Content = UiLanguage.T("إغلاق", "Close"),
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            MinHeight = 44,
            MinWidth = 100,
            Margin = new Thickness(0, 10, 0, 0),
        };
        close.Click += (_, _) => Close();
        // The button is docked to the bottom and added before the scroll viewer. The DockPanel's
        // last child fills whatever space remains, so the scroll area takes all the height above
        // the button.
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);

        // The title, intro, card panel and footnote stack vertically inside one scroll viewer, so
        // they scroll together.
        var stack = new StackPanel();
        _scroll.Content = stack;
        root.Children.Add(_scroll);

        stack.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("تطبيقات SELVOBEX لأعمالك", "SELVOBEX apps for your business"),
            FontSize = 24, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(6, 0, 6, 8),
        });
        stack.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("تعرّف على التطبيقات، والجهاز الذي يعمل معه كل تطبيق، وطريقة استخدامه.",
                "Explore the apps, their compatible cashiers and how to use them."),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 0, 6, 14),
        });
        stack.Children.Add(_cards);

        // A window built in code has no name scope of its own. This one must exist before any
        // RegisterName call, including those that CreateCard makes in the loop below, or
        // registration has nowhere to go.
        NameScope.SetNameScope(this, new NameScope());
        RegisterName("AppsCards", _cards);
        RegisterName("AppsScroll", _scroll);
        // The close button is registered under the same string as its Name property, so a FindName
        // lookup by that name returns it.
        RegisterName(close.Name, close);

        // Cards are created only after the name scope exists, because CreateCard registers each
        // card's help button by name.
        foreach (var app in Apps)
        {
            _cards.Children.Add(CreateCard(app));
        }

        // Added after the card panel, so the footnote always sits below the last card.
        stack.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("صور توضيحية؛ يتغير المظهر حسب الإعدادات. المميزات بحسب الإصدار والترخيص وصلاحيات المستخدم والجهاز.",
                "Illustrative previews; appearance varies with settings. Features depend on version, license and user and device permissions."),
            FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 14, 6, 0), Opacity = 0.75,
        });

        // Widths are recomputed on every resize of the scroll area. Loaded covers the first
        // layout, since before layout ViewportWidth is 0 and ArrangeCards would fall back to its
        // 300 floor.
        _scroll.SizeChanged += (_, _) => ArrangeCards();
        Loaded += (_, _) => ArrangeCards();
    }

    /// <summary>
    /// FindResource throws if "PrimaryBrush" or "LineBrush" is missing, and it reads each brush
    /// once, so cards keep the brush they were built with.
    /// </summary>
    private Border CreateCard(AppCard app)
    {
        var panel = new StackPanel();
        // The artwork is loaded from the assets built into the application by a pack URI. The
        // "windows" entry uses Uniform, so its whole image shows within the 190 height. Every
        // other entry uses UniformToFill, which fills the area and may crop the picture.
        var image = new Image
        {
            Source = new BitmapImage(new Uri($"pack://application:,,,/SELVOBEX;component/Assets/{app.Artwork}")),
            Height = 190,
            Stretch = app.Id == "windows" ? Stretch.Uniform : Stretch.UniformToFill,
            Margin = new Thickness(0, 0, 0, 12),
            ToolTip = app.Title,
            // Keep the preview visually identical in Arabic and English; cards
            // otherwise inherit the window's RTL/LTR text direction.
            FlowDirection = FlowDirection.LeftToRight,
        };
        // The image carries no text of its own, so the title is given as its automation name for
        // screen readers.
        System.Windows.Automation.AutomationProperties.SetName(image, app.Title);
        panel.Children.Add(image);

        var body = new StackPanel { Margin = new Thickness(16, 0, 16, 16) };
        panel.Children.Add(body);
        body.Children.Add(new TextBlock
        {
            Text = app.Title, FontSize = 20, FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("PrimaryBrush"),
        });
        body.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(app.HeadingAr, app.HeadingEn),
            FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 8),
        });
        // The English flag picks the whole array at once. Each entry becomes its own wrapped
        // TextBlock with a bullet prefix, and an empty array simply adds no lines.
        foreach (var feature in (UiLanguage.English ? app.FeaturesEn : app.FeaturesAr))
        {
            body.Children.Add(new TextBlock
            {
                Text = "• " + feature,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 3),
            });
        }
        // The compatibility note is smaller and semi-bold, setting it apart from the feature
        // bullets above it.
        body.Children.Add(new TextBlock
        {
            Text = UiLanguage.T(app.RelationAr, app.RelationEn),
            TextWrapping = TextWrapping.Wrap, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 10, 0, 8),
        });
        // One action per card: it opens the detail dialog with the app's
        // compatibility note and setup steps.
        var aboutButton = new Button
        {
            Content = UiLanguage.T(app.Id is "menu" or "display" or "followup" ? "طريقة الربط" : "عن التطبيق وطريقة استخدامه",
                app.Id is "menu" or "display" or "followup" ? "How to connect" : "About the app and how to use it"),
            Name = "AppsHelp_" + app.Id,
            MinHeight = 44, MinWidth = 0, Padding = new Thickness(8, 4, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // The "menu", "display" and "followup" entries get the connect wording on the button
        // above; the others get the about wording. Each click builds a fresh dialog through
        // DetailsFor and shows it modally, so this window is blocked until the dialog closes.
        aboutButton.Click += (_, _) => DetailsFor(app.Id).ShowDialog();
        body.Children.Add(aboutButton);
        // The name is "AppsHelp_" plus the Id, for example "AppsHelp_menu". RegisterName throws on
        // a duplicate, which is why Ids must be unique.
        RegisterName(aboutButton.Name, aboutButton);

        // The Tag keeps the Id on the card itself. The fixed 6-unit margin on every side is the 12
        // that ArrangeCards subtracts from each column.
        var card = new Border
        {
            Tag = app.Id,
            Child = panel,
            Background = Brushes.White,
            BorderBrush = (Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Margin = new Thickness(6), VerticalAlignment = VerticalAlignment.Top,
        };
        return card;
    }

    /// <summary>Keeps cards as side-by-side columns on wide windows, one per row otherwise.</summary>
    private void ArrangeCards()
    {
        // The available width is the viewport minus 16, never below 300. Example: a viewport of
        // 966 gives 950. That is at least 760, so there are 2 columns, and each card gets max(280,
        // 475 - 12) = 463. With its 6-unit margins, each card then fills exactly 475, so two fit
        // in 950. A viewport of 700 gives 684, below 760, so there is 1 column and the card is 672
        // wide.
        var columnsAvailable = Math.Max(300, _scroll.ViewportWidth - 16);
        var columns = columnsAvailable >= 760 ? 2 : 1;
        // Only Border children are resized, which covers every card CreateCard produces.
        foreach (var child in _cards.Children.OfType<Border>())
        {
            child.Width = Math.Max(280, (columnsAvailable / columns) - 12);
        }
    }

    /// <summary>
    /// Single throws InvalidOperationException if no entry, or more than one, has this Id. The
    /// caller must show the returned window itself: the card button calls ShowDialog on it.
    /// </summary>
    internal Window DetailsFor(string id)
    {
        var app = Apps.Single(x => x.Id == id);
        // Owner makes CenterOwner center the dialog on this window. SizeToContent fits the height
        // to the steps, but never beyond the 650 maximum.
        var dialog = new Window
        {
            Owner = this,
            Title = app.Title,
            Width = 580, MaxHeight = 650,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, MinWidth = 360,
        };
        var root = new DockPanel { Margin = new Thickness(18) };
        dialog.Content = root;
        // IsCancel lets Escape close the dialog through the same Click handler as the OK button.
        var close = new Button
        {
            Content = UiLanguage.T("حسنًا", "OK"), IsCancel = true,
            MinHeight = 44, MinWidth = 100,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 12, 0, 0),
        };
        close.Click += (_, _) => dialog.Close();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);

        var stack = new StackPanel();
        // The inner viewer is capped at 460 high, so long step lists scroll inside the dialog
        // while the OK button stays visible below.
        root.Children.Add(new ScrollViewer
        {
            Content = stack, MaxHeight = 460,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = PanningMode.VerticalOnly,
        });
        stack.Children.Add(new TextBlock { Text = app.Title, FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) });
        stack.Children.Add(new TextBlock { Text = UiLanguage.T(app.RelationAr, app.RelationEn), TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
        // Steps are numbered from 1 by their position in the chosen array, so the first step reads
        // "1. " followed by its text. An empty array leaves only the title and the compatibility
        // note.
        var steps = UiLanguage.English ? app.StepsEn : app.StepsAr;
        for (var i = 0; i < steps.Length; i++)
        {
            stack.Children.Add(new TextBlock { Text = (i + 1) + ". " + steps[i], TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) });
        }

        // The dialog is returned unshown. Its owner is already set, so the caller decides between
        // modal and modeless display.
        return dialog;
    }
}
