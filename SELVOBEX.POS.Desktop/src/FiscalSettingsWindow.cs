/*
 * A settings window that is built entirely in code and lets staff pick an e-invoicing stage, fill
 * in seller details, and save them through IFiscalSettingsService. The constructor builds the
 * cards and registers every input in _fields. LoadAsync then fills the inputs from
 * IApplicationSettingsService. Every edit, selection change or focus loss calls Refresh, which
 * runs FiscalSetupValidation and redraws the required markers, error texts, summary and jump
 * links. SaveAsync validates the same input again, checks the user's permission and saves. If the
 * saved mode is Phase2, the inputs become read-only and saving is hidden.
 */
namespace SELVOBEX.POS.Desktop;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;

internal sealed class FiscalSettingsWindow : Window
{
    /// <summary>
    /// DisplayMemberPath and SelectedValuePath point at the Choice record, so SelectedValue yields
    /// the Code string that the Mode and Scheme properties read.
    /// </summary>
    private readonly ComboBox _mode = new() { DisplayMemberPath = nameof(Choice.Name), SelectedValuePath = nameof(Choice.Code) };
    private readonly ComboBox _scheme = new() { DisplayMemberPath = nameof(Choice.Name), SelectedValuePath = nameof(Choice.Code) };
    private readonly DatePicker _due = new();
    private readonly TextBlock _summary = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _modeHelp = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _identityHelp = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _state = new() { TextWrapping = TextWrapping.Wrap };
    private readonly WrapPanel _links = new();
    private readonly StackPanel _structured = new();
    private readonly StackPanel _phaseTwo = new();
    private readonly Expander _identitySection = new();
    private readonly Expander _optional = new();
    private readonly Button _save = new() { IsDefault = true };
    /// <summary>
    /// Maps each key to its input and adornments. The key is also the suffix of the "Company."
    /// setting that LoadAsync reads, the field name that validation issues are matched on, and part
    /// of the registered element names.
    /// </summary>
    private readonly Dictionary<string, Field> _fields = [];
    /// <summary>
    /// Keys whose input has lost focus at least once. Refresh shows a field's error only when its
    /// key is here or a save was attempted, so untouched empty fields are not flagged in red at
    /// first.
    /// </summary>
    private readonly HashSet<string> _visited = [];
    /// <summary>
    /// Every two-column grid made by Columns, kept so SizeChanged can switch them all between one
    /// and two columns.
    /// </summary>
    private readonly List<UniformGrid> _responsive = [];
    /// <summary>
    /// Stays true from construction until LoadAsync finishes, in success or failure. While it is
    /// true, change handlers neither mark the form dirty nor refresh, so filling the inputs in code
    /// is not treated as a user edit.
    /// </summary>
    private bool _loading = true;
    private bool _saving;
    /// <summary>
    /// Set by SaveAsync so that Refresh shows every error, not just those of visited fields. A mode
    /// change resets it.
    /// </summary>
    private bool _attempted;
    private bool _dirty;
    /// <summary>
    /// True only when the saved mode is Phase2. It blocks SaveAsync and, once the summary is
    /// hidden, makes Refresh a no-op.
    /// </summary>
    private bool _locked;
    /// <summary>
    /// Set when the stored mode is Disabled but the Disabled choice was removed because issuance
    /// had been activated before. LoadAsync then selects Phase1 and marks the form dirty so the
    /// user saves it.
    /// </summary>
    private bool _restoreIssuanceMode;
    private readonly IReadOnlyDictionary<string, string>? _initialCompany;
    private readonly IApplicationSettingsService _settings;
    private readonly IFiscalSettingsService _fiscal;
    internal bool Saved { get; private set; }
    /// <summary>
    /// An empty string when nothing is selected, so no comparison against a stage name matches.
    /// Scheme instead falls back to "CRN".
    /// </summary>
    private string Mode => _mode.SelectedValue?.ToString() ?? "";
    private string Scheme => _scheme.SelectedValue?.ToString() ?? "CRN";

    internal FiscalSettingsWindow(IReadOnlyDictionary<string, string>? initialCompany = null)
    {
        _initialCompany = initialCompany;
        _settings = AppServices.Get<IApplicationSettingsService>();
        _fiscal = AppServices.Get<IFiscalSettingsService>();
        Title = T("إعداد الفوترة خطوة بخطوة", "Invoicing setup");
        Width = 1000; Height = 800; MinWidth = 520; MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // RegisterName needs a name scope on this window, because no XAML loader creates one for a
        // window built in code.
        NameScope.SetNameScope(this, new NameScope());

        var root = new DockPanel { Margin = new Thickness(20) };
        Content = root;
        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        footer.Children.Add(_state);
        var buttons = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        footer.Children.Add(buttons);
        _save.Content = T("حفظ بيانات هذه المرحلة", "Save stage settings");
        _save.SetResourceReference(Control.BackgroundProperty, "PrimaryBrush");
        _save.Foreground = Brushes.White;
        UiStyle.SetIcon(_save, "save");
        UiAccess.SetKeyboardApproval(_save, true);
        buttons.Children.Add(_save);
        RegisterName("FiscalSaveButton", _save);
        var close = new Button { Content = T("إغلاق", "Close"), IsCancel = true };
        UiStyle.SetIcon(close, "close");
        close.Click += (_, _) => Close();
        buttons.Children.Add(close);

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, PanningMode = PanningMode.VerticalOnly };
        root.Children.Add(scroll);
        var body = new StackPanel();
        scroll.Content = body;
        // The heading reuses the Title set above, so it shows the same localized text.
        body.Children.Add(new TextBlock { Text = Title, Style = (Style)FindResource("Ui.Heading"), FontWeight = FontWeights.Bold });
        body.Children.Add(Hint(T("اختر المرحلة، أكمل الحقول المشار إليها، ثم احفظ. تغيير الاختيار يعرض متطلباته فورًا دون حفظ.",
            "Choose a stage, complete the marked fields, then save. Stage options appear immediately without saving.")));

        var modeCard = Card(body, T("1 · وضع الفوترة", "1 · Invoicing mode"));
        _mode.ItemsSource = new[] {
            new Choice("Disabled", T("بدون ربط", "No integration")),
            new Choice("Phase1", T("المرحلة الأولى — إصدار وحفظ", "Phase 1 — generation and storage")),
            new Choice("Phase2", T("المرحلة الثانية — تجهيز الربط (المحاكاة أو الفعلي تُختار في نافذة الربط)", "Phase 2 — integration setup (simulation or production is chosen in the linking window)")),
        };
        // The mode combo box goes into _fields under "Mode", so validation issues for the mode get
        // a label and an error line like a text field. Input() leaves it out because it is not a
        // TextBox.
        AddControl(modeCard, "Mode", _mode, "وضع الفوترة", "Invoicing mode",
            "اختيار المرحلة يغير الخيارات فورًا؛ الحفظ يطبقها على المبيعات الجديدة.",
            "Selecting a stage updates the form immediately; Save applies it to new sales.");
        _modeHelp.Margin = new Thickness(4, 8, 4, 4); modeCard.Children.Add(_modeHelp);
        _summary.FontWeight = FontWeights.Bold; _summary.Margin = new Thickness(4, 10, 4, 4); modeCard.Children.Add(_summary);
        modeCard.Children.Add(_links);

        var seller = Card(body, T("2 · بيانات المنشأة والفاتورة", "2 · Seller and invoice details"));
        var basic = Columns(seller);
        AddField(basic, "Name", "اسم المنشأة العربي", "Arabic legal name",
            "كما هو مسجل لدى الهيئة؛ سيظهر على الفاتورة ورمزها.", "Use the VAT-registered legal name; it appears on invoices and QR.");
        AddField(basic, "TaxNumber", "الرقم الضريبي", "VAT registration number",
            "15 رقمًا. رقم الضريبة مختلف عن رقم السجل التجاري.", "15 digits. The VAT number is different from the commercial registration.", numeric: true);
        AddField(seller, "Address", "عنوان المنشأة في الفاتورة", "Seller address on invoices",
            "اكتب العنوان الفعلي للفرع الذي يصدر الفاتورة.", "Use the actual address of the issuing branch.");
        _optional.Header = T("بيانات إضافية للمنشأة — اختياري", "Additional seller details — optional");
        seller.Children.Add(_optional);
        var optional = new StackPanel(); _optional.Content = optional;
        RegisterName("FiscalOptionalDetails", _optional);
        AddField(optional, "NameEn", "اسم المنشأة الإنجليزي", "English legal name",
            "لا يترجم البرنامج الاسم القانوني تلقائيًا؛ أدخل الاسم المعتمد إن توفر.", "Enter the approved English legal name if available.");

        _identitySection.Header = T("بيانات المنشأة والعنوان الوطني — تجهيز المرحلة الثانية",
            "Seller identity and structured address — Phase 2 preparation");
        body.Children.Add(_identitySection);
        RegisterName("FiscalIdentitySection", _identitySection);
        var identityBody = new StackPanel(); _identitySection.Content = identityBody;
        var identity = Card(identityBody, T("3 · بيانات المنشأة والعنوان الوطني", "3 · Seller identity and structured address"));
        identity.Children.Add(_structured);
        // The scheme combo box is registered as a field before its ItemsSource is set. This is
        // harmless because no selection is made until the constructor sets SelectedValue to "CRN"
        // below.
        AddControl(_structured, "IdentifierScheme", _scheme, "نوع وثيقة المنشأة", "Seller identifier type",
            "اختر الوثيقة التي تخص منشأتك أو الفرع المصدر. السجل التجاري هو الاختيار المعتاد عند وجوده.",
            "Choose the issuing seller document. Use commercial registration when applicable.");
        _scheme.ItemsSource = new[] {
            new Choice("CRN", T("السجل التجاري", "Commercial registration (CRN)")),
            new Choice("MOM", T("رخصة البلدية", "Municipality licence (MOM)")),
            new Choice("MLS", T("رخصة الموارد البشرية", "Human resources licence (MLS)")),
            new Choice("700", T("الرقم الموحد 700", "Unified 700 number")),
            new Choice("SAG", T("رخصة وزارة الاستثمار", "Investment licence (SAG)")),
            new Choice("OTH", T("وثيقة أخرى", "Other identifier (OTH)")),
        };
        _identityHelp.Margin = new Thickness(4, 4, 4, 8); _identityHelp.TextWrapping = TextWrapping.Wrap;
        _structured.Children.Add(_identityHelp);
        var address = Columns(_structured);
        AddField(address, "CommercialRegistration", "رقم السجل التجاري", "Commercial registration number",
            "رقم سجل الفرع المصدر؛ لا تكتب الرقم الضريبي في هذه الخانة.", "Registration of the issuing branch; this is not the VAT number.", numeric: true);
        // Under the CRN scheme, an empty Identifier falls back to the commercial registration
        // above. Refresh mirrors this when it picks which of the two is required.
        AddField(address, "Identifier", "رقم السجل أو الرخصة", "Seller identifier value",
            "عند اختيار السجل التجاري، تركه فارغًا يستخدم رقم السجل أعلاه. للأنواع الأخرى أدخل رقم الرخصة الموافق.",
            "For CRN, an empty value uses the registration above. For other types, enter the matching licence number.");
        AddField(address, "Street", "الشارع", "Street", "اسم الشارع كما في العنوان الوطني.", "Street from the national address.");
        AddField(address, "Building", "رقم المبنى", "Building number", "أربع خانات، مثل 1234؛ لا تكتب رقم الوحدة هنا.", "Four digits, e.g. 1234; not the unit number.", numeric: true);
        AddField(address, "District", "الحي", "District", "اسم الحي كما في العنوان الوطني.", "District from the national address.");
        AddField(address, "City", "المدينة", "City", "مدينة الفرع المصدر.", "City of the issuing branch.");
        AddField(address, "PostalCode", "الرمز البريدي", "Postal code", "خمس خانات، مثل 12345؛ لا تكتب الرقم الإضافي هنا.", "Five digits, e.g. 12345; not the additional address number.", numeric: true);

        var due = Card(body, T("موعد إلزام المرحلة الثانية", "Phase 2 integration due date"));
        due.Children.Add(_due);
        RegisterName("FiscalDueDateBox", _due);
        due.Children.Add(Hint(T("اختياري قبل معرفة الموعد. أدخل التاريخ المذكور في إشعار الهيئة. إذا وصل موعد الإلزام، يتوقف إصدار المرحلة الأولى حتى اكتمال الربط.",
            "Optional until known. Use the date in the authority notice. Phase 1 issuance stops at that deadline until integration is complete.")));
        var labCard = Card(body, T("4 · جاهزية الربط", "4 · Integration readiness"));
        labCard.Children.Add(_phaseTwo);
        RegisterName("FiscalPhaseTwoSection", _phaseTwo);
        _phaseTwo.Children.Add(Hint(T("مسار الربط: بيانات المنشأة والجهاز ← إنشاء طلب التسجيل ← رمز المنصة وشهادة الامتثال ← فحص الفواتير والإشعارات ← شهادة الإنتاج ← تفعيل المرحلة الثانية. يتم كل ذلك من نافذة الربط، ولا تُفعَّل المرحلة الثانية من هذه الشاشة.",
            "Onboarding: seller/device → key and CSR → OTP/compliance certificate → invoice/note checks → production certificate → phase 2 activation. All of it happens in the linking window; phase 2 is not activated from this screen.")));
        _phaseTwo.Children.Add(Hint(T("بيئة الربط تُختار في أول قسم من نافذة الربط: «المحاكاة» للتجربة بفواتير غير رسمية، أو «الربط الفعلي» للفواتير الرسمية. ابدأ بالمحاكاة في بيانات تجربة منفصلة.",
            "The environment is the first section of the linking window: Simulation for unofficial test invoices, or Production for official ones. Start with simulation on separate test data.")));
        var onboarding = new Button { Content = T("ربط الفوترة الإلكترونية (المحاكاة أو الفعلي) وتفعيل المرحلة الثانية", "Link e-invoicing (simulation or production) and activate phase 2"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        UiStyle.SetIcon(onboarding, "settings");
        _phaseTwo.Children.Add(onboarding);
        // Each click opens a new modal ZatcaLinkWindow owned by this window, so this window waits
        // until it closes.
        onboarding.Click += (_, _) => new ZatcaLinkWindow { Owner = this }.ShowDialog();
        var phaseOneNote = Hint(T("في المرحلة الأولى تصدر الفواتير وتحفظ محليًا دون اتصال بالهيئة. لا يوجد رمز تسجيل أو شهادة ربط لهذه المرحلة.",
            "Phase 1 generates and stores invoices locally without authority connectivity. No OTP or production certificate is used."));
        labCard.Children.Add(phaseOneNote);
        var audit = new Button { Content = T("فحص الفواتير السابقة والبيانات الضريبية", "Audit existing invoices and tax data"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        UiStyle.SetIcon(audit, "search"); body.Children.Add(audit); audit.Click += (_, _) => new FiscalAuditWindow { Owner = this }.ShowDialog();

        // This handler also runs for the SelectedValue assignments made in the constructor and in
        // LoadAsync. While loading, only the section visibility below is updated. A user change
        // resets the attempt flag and the visited set, so the new stage starts with no red errors.
        _mode.SelectionChanged += (_, _) =>
        {
            if (!_loading) { _dirty = true; _attempted = false; _visited.Clear(); Refresh(); }
            // Assigning IsExpanded directly also collapses the identity section when leaving
            // Phase2, even if the user had opened it.
            _identitySection.IsExpanded = Mode == "Phase2";
            _phaseTwo.Visibility = Mode == "Phase2" ? Visibility.Visible : Visibility.Collapsed;
            phaseOneNote.Visibility = Mode == "Phase1" ? Visibility.Visible : Visibility.Collapsed;
            // For Disabled the whole readiness card is hidden. Phase1 shows only the local-storage
            // note and Phase2 only the linking section.
            labCard.Visibility = Mode is "Phase1" or "Phase2" ? Visibility.Visible : Visibility.Collapsed;
        };
        _scheme.SelectionChanged += (_, _) => { if (!_loading) { _dirty = true; Refresh(); } };
        _due.SelectedDateChanged += (_, _) => { if (!_loading) { _dirty = true; Refresh(); } };
        Loaded += LoadAsync;
        _save.Click += SaveAsync;
        // These assignments fire the selection handlers while _loading is still true, which sets
        // the starting visibility for the Disabled stage without marking anything dirty.
        _scheme.SelectedValue = "CRN"; _mode.SelectedValue = "Disabled";
        // The breakpoint is the window's ActualWidth. For example, at 700 pixels every registered
        // grid shows one column, and at 900 it shows two.
        SizeChanged += (_, _) =>
        {
            foreach (var grid in _responsive)
                grid.Columns = ActualWidth < 780 ? 1 : 2;
        };
        // Draws the labels and summary once for the empty Disabled form, so the window does not
        // show unmarked labels before LoadAsync runs.
        Refresh();
    }

    /// <summary>
    /// Every user-facing string is given as an Arabic and English pair, and UiLanguage.T returns
    /// the one to display.
    /// </summary>
    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// Always starts at two columns. The grid is recorded in _responsive, and only a later
    /// SizeChanged event can reduce it to one.
    /// </summary>
    private UniformGrid Columns(Panel parent)
    {
        var grid = new UniformGrid { Columns = 2 };
        parent.Children.Add(grid);
        _responsive.Add(grid);
        return grid;
    }

    private static TextBlock Hint(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(93, 112, 107)),
        Margin = new Thickness(4, 5, 4, 9),
    };
    /// <summary>
    /// Returns the inner StackPanel rather than the Border, so callers add their content below the
    /// title inside the rounded card.
    /// </summary>
    private static StackPanel Card(Panel parent, string title)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(2, 0, 2, 6) });
        parent.Children.Add(new Border { Child = panel, Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(218, 230, 224)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 5, 0, 5) });
        return panel;
    }
    /// <summary>
    /// Numeric boxes are forced left-to-right, so digits such as a 15-digit VAT number stay in
    /// order even when the window's flow direction is right-to-left.
    /// </summary>
    private void AddField(Panel parent, string key, string ar, string en, string helpAr, string helpEn, bool numeric = false)
    {
        var box = new TextBox();
        if (numeric)
        {
            NumericTouchInput.Mark(box, true);
            box.FlowDirection = FlowDirection.LeftToRight;
        }
        AddControl(parent, key, box, ar, en, helpAr, helpEn);
        box.TextChanged += (_, _) => { if (!_loading) { _dirty = true; Refresh(); } };
    }

    /// <summary>
    /// Builds the label, a framed input, a hint and a hidden error line. Refresh later rewrites the
    /// label and error and recolours the frame. The key must be unique, because RegisterName throws
    /// when a name is registered twice.
    /// </summary>
    private void AddControl(Panel parent, string key, Control input, string ar, string en, string helpAr, string helpEn)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 10) };
        var label = new TextBlock { Text = T(ar, en), TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(4, 2, 4, 3) };
        panel.Children.Add(label);
        var frame = new Border { Child = input, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Transparent };
        panel.Children.Add(frame);
        panel.Children.Add(Hint(T(helpAr, helpEn)));
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(175, 47, 47)),
            Visibility = Visibility.Collapsed, Margin = new Thickness(4, 0, 4, 5) };
        panel.Children.Add(error);
        // The untranslated label pair is kept so Refresh can rebuild the label with the required
        // or optional suffix each time.
        _fields[key] = new(input, label, error, frame, ar, en);
        parent.Children.Add(panel);
        RegisterName("Fiscal" + key + "Box", input);
        RegisterName("Fiscal" + key + "Error", error);
        input.ToolTip = T(helpAr, helpEn);
        // The key is recorded as visited even during loading, but the refresh waits until loading
        // has finished.
        input.LostKeyboardFocus += (_, _) => { _visited.Add(key); if (!_loading) Refresh(); };
    }

    /// <summary>
    /// The TextBox filter leaves out the Mode and IdentifierScheme combo boxes, so appending the
    /// scheme as its own entry cannot produce a duplicate key in the second ToDictionary. Text
    /// values are trimmed, and the due date is passed separately.
    /// </summary>
    private FiscalSetupInput Input() => new(Mode, _fields.Where(x => x.Value.Input is TextBox).ToDictionary(x => x.Key, x => ((TextBox)x.Value.Input).Text.Trim())
        .Append(new("IdentifierScheme", Scheme)).ToDictionary(x => x.Key, x => x.Value), _due.SelectedDate);

    /// <summary>
    /// Recomputes the whole form state from the current input on every call: required markers,
    /// per-field errors, stage help, summary count, jump links and the unsaved-changes notice.
    /// </summary>
    private void Refresh()
    {
        // After the locked setup in LoadAsync hides the summary, later focus and change events no
        // longer redraw the read-only form. The single Refresh made before hiding it still runs.
        if (_locked && _summary.Visibility == Visibility.Collapsed) return;
        var issues = FiscalSetupValidation.Validate(Input());
        var required = new HashSet<string> { "Mode" };
        if (Mode is "Phase1" or "Phase2")
            required.UnionWith(["Name", "TaxNumber", "Address"]);
        if (Mode == "Phase2")
        {
            required.UnionWith(["Street", "Building", "District", "City", "PostalCode", "IdentifierScheme"]);
            // Under CRN with an empty Identifier, the commercial registration is the required
            // field. If any Identifier is typed, or another scheme is chosen, Identifier is
            // required instead. Only the label suffix comes from this set, while the errors come
            // from validation.
            required.Add(Scheme == "CRN" && ((TextBox)_fields["Identifier"].Input).Text.Trim().Length == 0
                ? "CommercialRegistration" : "Identifier");
        }
        foreach (var pair in _fields)
        {
            var field = pair.Value;
            var error = issues.FirstOrDefault(x => x.Field == pair.Key);
            // An error still has its text set while it is hidden, so it appears right away once
            // the field is visited or a save is attempted.
            bool show = error is not null && (_attempted || _visited.Contains(pair.Key));
            field.Label.Text = T(field.Arabic, field.English) + (required.Contains(pair.Key) ? T(" · مطلوب", " · required") : T(" · اختياري", " · optional"));
            field.Error.Text = error is null ? "" : T(error.Arabic, error.English);
            field.Error.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            field.Frame.BorderBrush = show ? new SolidColorBrush(Color.FromRgb(185, 52, 52)) : Brushes.Transparent;
        }
        _modeHelp.Text = Mode switch
        {
            "Disabled" => T("للمنشأة غير الخاضعة فقط. هذا الخيار لا يعفي المنشأة المسجلة ضريبيًا من إصدار الفواتير النظامية.",
                "For non-subject businesses only. This option does not remove statutory obligations."),
            "Phase1" => T("المطلوب الآن: اسم المنشأة، الرقم الضريبي وعنوان الفاتورة. معلومات العنوان المنظم اختيارية لتجهيز المرحلة الثانية.",
                "Required now: seller name, VAT number and invoice address. Structured address fields are optional preparation for Phase 2."),
            _ => T("أكمل العنوان المنظم ومعرف البائع لتجهيز التسجيل. البيانات الصحيحة لا تعني أن الربط الإنتاجي مفعل.",
                "Complete the structured address and seller identifier for onboarding preparation. Valid data does not enable production integration."),
        };
        _identityHelp.Text = Scheme == "CRN"
            ? T("رقم المعرف المستخدم: السجل التجاري أدناه، ما لم تدخل قيمة مستقلة في خانة المعرف.", "Identifier source: commercial registration below unless a separate identifier is provided.")
            : T("رقم السجل التجاري اختياري هنا. رقم السجل أو الرخصة يجب أن يطابق الرخصة المختارة، وليس الرقم الضريبي.",
                "Commercial registration is optional here. The seller identifier must match the chosen licence, not the VAT number.");
        // The count is of distinct field names. For example, two issues on TaxNumber and one on
        // City report 2.
        _summary.Text = issues.Count == 0 ? T("✓ حقول هذه المرحلة مكتملة. يمكنك حفظ البيانات.", "✓ Stage fields are complete. You can save settings.")
            : T("المتبقي: ", "Remaining: ") + issues.Select(x => x.Field).Distinct().Count() + T(" حقول تحتاج المراجعة. اضغط اسم الحقل للوصول إليه.", " fields need review. Select a field to reach it.");
        // The links are rebuilt from scratch on each call. An issue whose field has no entry in
        // _fields gets no button, though it still counts in the summary.
        _links.Children.Clear();
        foreach (var error in issues)
        {
            if (!_fields.TryGetValue(error.Field, out var field)) continue;
            var button = new Button { Content = T(field.Arabic, field.English), MinHeight = 0,
                MinWidth = 0, FontSize = 12, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(2),
                Foreground = ThemeBrushes.Error, BorderBrush = new SolidColorBrush(Color.FromRgb(248, 180, 180)),
                Background = new SolidColorBrush(Color.FromRgb(254, 242, 242)),
                ToolTip = T("اضغط للانتقال إلى الحقل", "Go to the field") };
            button.Click += (_, _) => FocusField(error.Field);
            _links.Children.Add(button);
        }
        // The compound OR can only open the optional expander, never close it. It opens only after
        // a save attempt when the English name has an issue.
        _optional.IsExpanded |= _attempted && issues.Any(x => x.Field == "NameEn");
        // The unsaved-changes notice overwrites _state only when dirty and not saving. Messages
        // written by LoadAsync or SaveAsync stay until the next dirty refresh.
        if (!_saving && _dirty) _state.Text = T("لديك تغييرات غير محفوظة. اضغط حفظ لتطبيقها.",
            "You have unsaved changes. Choose Save to apply them.");
    }

    /// <summary>
    /// Opens whichever expander holds the field, marks it visited so its error shows, and then
    /// moves focus to it.
    /// </summary>
    private void FocusField(string key)
    {
        if (!_fields.TryGetValue(key, out var field)) return;
        if (key == "NameEn") _optional.IsExpanded = true;
        // Every key outside the first two cards (mode, name, English name, VAT number and address)
        // lives in the identity section, so that section is expanded first.
        if (key is not ("Mode" or "Name" or "NameEn" or "TaxNumber" or "Address")) _identitySection.IsExpanded = true;
        _visited.Add(key);
        Refresh();
        // Focus is deferred to Input priority, which is lower than layout and render. Content just
        // revealed by an expander is then laid out before BringIntoView and Focus run on it.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            field.Input.BringIntoView(); field.Input.Focus();
            if (field.Input is TextBox text) text.SelectAll();
        });
    }
    /// <summary>
    /// Reads each text field's stored "Company." value, then the scheme, mode and due date. Values
    /// handed in by the caller go on top of those. It then decides whether the window is locked or
    /// whether a stage must be restored.
    /// </summary>
    private async void LoadAsync(object s, RoutedEventArgs e)
    {
        try
        {
            foreach (var pair in _fields)
                if (pair.Value.Input is TextBox box) box.Text = await _settings.GetAsync("Company." + pair.Key) ?? "";
            var savedScheme = await _settings.GetAsync("Company.IdentifierScheme");
            var scheme = savedScheme is { Length: > 0 } value ? value : "CRN";
            // A stored scheme outside the supported list is added as an extra labelled choice, so
            // selecting it below shows the stored value instead of a blank combo box.
            if (!FiscalSetupValidation.IdentifierSchemes.Contains(scheme))
                _scheme.ItemsSource = ((Choice[])_scheme.ItemsSource).Append(new Choice(scheme, T("معرف قديم غير مدعوم — اختر من القائمة", "Unsupported saved identifier — choose from list"))).ToArray();
            _scheme.SelectedValue = scheme;
            // A missing mode means Disabled. An unknown stored mode is appended as a choice in the
            // same way as an unknown scheme.
            var savedMode = await _settings.GetAsync("Fiscal.Mode") ?? "Disabled";
            if (savedMode is not ("Disabled" or "Phase1" or "Phase2"))
                _mode.ItemsSource = ((Choice[])_mode.ItemsSource).Append(new Choice(savedMode, T("وضع قديم غير مدعوم — اختر المرحلة", "Unsupported saved mode — choose a stage"))).ToArray();
            _mode.SelectedValue = savedMode;
            // Only an exact yyyy-MM-dd value sets the date picker. A missing or differently
            // formatted value leaves it empty.
            if (DateTime.TryParseExact(await _settings.GetAsync("Fiscal.IntegrationDueDate"), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var due))
                _due.SelectedDate = due;
            // Values from the caller are applied after the stored ones, so they win. Keys that are
            // not text fields are ignored.
            if (_initialCompany is not null)
                foreach (var item in _initialCompany)
                    if (_fields.TryGetValue(item.Key, out var initialField) && initialField.Input is TextBox box)
                        box.Text = item.Value;
            _locked = savedMode == "Phase2";
            bool issuanceMode = savedMode is "Phase1" or "Phase2";
            // When a stage is already saved, or issuance was activated before, the Disabled choice
            // is removed. For example, a stored Disabled with EverActivated "true" selects Phase1
            // and sets _restoreIssuanceMode, while Phase1 or Phase2 keep their saved value.
            if (issuanceMode || await _settings.GetAsync("Fiscal.EverActivated") == "true")
            {
                _mode.ItemsSource = ((Choice[])_mode.ItemsSource).Where(x => x.Code != "Disabled").ToArray();
                _restoreIssuanceMode = savedMode == "Disabled";
                _mode.SelectedValue = _restoreIssuanceMode ? "Phase1" : savedMode;
                _modeHelp.ToolTip = T("بعد بدء الأرشفة تبقى مرحلة الإصدار مفعلة؛ لا يُحفظ وضع يعطل البيع.", "Once archiving starts, an issuance stage stays enabled; a setting that would block checkout cannot be saved.");
            }
        }
        catch (Exception ex)
        {
            _state.Text = T("تعذر تحميل الإعدادات: ", "Could not load settings: ") + ex.Message;
            _save.IsEnabled = false;
            return;
        }
        finally { _loading = false; }
        // The lock steps run after _loading is cleared. Refresh is called once before the summary
        // is hidden, so labels reflect the loaded data, and after that Refresh returns early.
        if (_locked)
        {
            foreach (var field in _fields.Values)
            {
                if (field.Input is TextBox box) box.IsReadOnly = true; else field.Input.IsEnabled = false;
            }
            _due.IsEnabled = false;
            _save.IsEnabled = false; _save.Visibility = Visibility.Collapsed; _dirty = false; Refresh();
            _summary.Visibility = Visibility.Collapsed; _links.Visibility = Visibility.Collapsed;
            foreach (var field in _fields.Values) field.Error.Visibility = Visibility.Collapsed;
            // Any stored environment other than "production", including none, is reported as
            // simulation.
            var environment = await _settings.GetAsync("Fiscal.Environment") == "production"
                ? T("الربط الفعلي", "production") : T("المحاكاة", "simulation");
            _state.Text = T("المرحلة الثانية مفعلة في بيئة " + environment + ". وضع الفوترة وبيانات البائع ثابتة لتطابق شهادة الوحدة، فلا يوجد ما يُحفظ هنا. حالة الوحدة وتجديد شهادتها من زر الربط أدناه.",
                "Phase 2 is active in " + environment + ". The invoicing mode and seller data are fixed to match the unit certificate, so there is nothing to save here. Unit status and certificate renewal are in the linking window below.");
            return;
        }
        // The form starts dirty when a stage has to be restored or when the caller passed at least
        // one company value, since neither has been saved yet.
        _dirty = _restoreIssuanceMode || (_initialCompany is { Count: > 0 });
        Refresh();
        _state.Text = _restoreIssuanceMode ? T("سبق بدء الأرشفة؛ راجع بيانات مرحلة الإصدار واحفظها لاستعادة البيع. لم يغير النظام الوضع المحفوظ تلقائيًا.",
            "Archiving was previously enabled. Review and save an issuance stage to restore checkout; the stored mode has not been changed automatically.")
            : _dirty ? T("تعديلات صفحة المنشأة ظاهرة هنا ولم تحفظ بعد؛ اضغط حفظ لتطبيقها.",
                "Seller page edits are shown here and not yet saved; choose Save to apply them.")
            : T("تم تحميل الإعدادات. اختر المرحلة لتعديل بياناتها.", "Settings loaded. Select a stage to edit its details.");
    }

    /// <summary>
    /// Runs only when no save is in progress, loading has finished and the form is not locked.
    /// Validation runs here before anything is sent, and the service can still reject the input
    /// with FiscalSetupException.
    /// </summary>
    private async void SaveAsync(object s, RoutedEventArgs e)
    {
        if (_saving || _loading || _locked) return;
        // Setting _attempted before Refresh reveals every current error, including those of fields
        // never visited.
        _attempted = true; Refresh();
        var input = Input();
        var issues = FiscalSetupValidation.Validate(input);
        if (issues.Count > 0)
        {
            _state.Text = T("لم تحفظ البيانات. صحح الحقول المحددة بالأحمر.", "Settings were not saved. Correct the marked fields.");
            // FocusField calls Refresh, which can overwrite _state with the unsaved-changes notice
            // while the form is dirty. That is why the failure message is written again
            // afterwards.
            FocusField(issues[0].Field);
            _state.Text = T("لم تحفظ البيانات. صحح الحقول المحددة بالأحمر.", "Settings were not saved. Correct the marked fields.");
            return;
        }
        _saving = true; _save.IsEnabled = false;
        try
        {
            var user = AppServices.Get<ICurrentUser>();
            // The permission check sits inside the try block, so a missing user or permission
            // reaches the general catch and its message is shown in the status line.
            if (user.UserId is not Guid userId || !user.HasPermission("settings.manage")) throw new UnauthorizedAccessException();
            await _fiscal.SaveSetupAsync(input, userId);
            _dirty = false;
            Saved = true;
            _state.Text = Mode == "Phase2"
                ? T("✓ حفظت بيانات الإعداد. الربط الإنتاجي غير مكتمل وإصدار البيع موقوف في هذه المرحلة.", "✓ Setup saved. Production integration is incomplete and sales issuance is blocked in this mode.")
                : T("✓ تم حفظ بيانات هذه المرحلة.", "✓ Stage settings saved.");
            // For Phase1 the readiness is fetched after the save succeeds, and a blocked-issuance
            // note is appended to the success message.
            if (Mode == "Phase1" &&
                !(await _fiscal.GetReadinessAsync()).PhaseOneReady)
                _state.Text += T(" إصدار الفواتير موقوف؛ راجع تفعيل حساب الضريبة وموعد الإلزام المحدد أعلاه.",
                    " Invoice issuance is blocked; check whether VAT calculation is enabled and the integration due date above.");
        }
        catch (FiscalSetupException ex)
        {
            // Each field named by the service is marked visited. The errors Refresh shows still
            // come from the local validation of the current input.
            foreach (var issue in ex.Issues) _visited.Add(issue.Field);
            Refresh();
            FocusField(ex.Issues[0].Field);
            _state.Text = T("لم تحفظ البيانات؛ راجع الحقول المحددة.", "Settings were not saved; review the marked fields.");
        }
        catch (Exception ex)
        {
            _state.Text = T("تعذر الحفظ؛ لم يكتمل تحديث الإعدادات: ", "Save failed; settings update did not complete: ") + ex.Message;
        }
        finally { _saving = false; _save.IsEnabled = true; }
    }
    /// <summary>
    /// Code is the stored setting value and Name is the localized text shown in the combo box.
    /// </summary>
    private sealed record Choice(string Code, string Name);
    private sealed record Field(Control Input, TextBlock Label, TextBlock Error, Border Frame, string Arabic, string English);
}
