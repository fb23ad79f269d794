/*
 * Backs the settings window's appearance, update, print, perpetual inventory and company sections.
 * PendingSettingsSnapshot turns every realized input and the theme, layout, backup and shortcut
 * drafts into one JSON string, which changes whenever any pending setting changes. The save
 * handlers write each draft value to its store only when it differs, and the cancel handler
 * reloads the stored values into the controls. An update check saves the chosen channel, then
 * keeps its result in _foundUpdate, which the install handler requires. The print page is
 * restructured once; its printers panel and design gallery then load and feed the template
 * preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

public partial class SettingsWindow
{
    // Snapshot of every pending (unsaved) settings state, including the shortcut rows
    // and the theme draft.
    private string PendingSettingsSnapshot()
    {
        // Entries take the form "Name=value" in walk order. An unnamed control still adds an entry
        // such as "=text", so editing it still changes the snapshot.
        var fields = new List<string>();
        // seen lets each logical parent be re-walked at most once through the hop below. Without
        // it, a child whose logical parent is the element being walked would walk that parent
        // again without end.
        var seen = new HashSet<DependencyObject>();
        void Walk(DependencyObject parent)
        {
            // VisualTreeHelper only reaches realized visual children. Content that has not been
            // loaded yet, such as an unopened tab, adds no field until it is.
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // Each checkbox also has the track behind its sliding dot; fields are logical controls, not animation shapes.
                if (child is FrameworkElement element && element.Parent is ToggleButton)
                    continue;
                // Only text boxes, checkboxes and combo boxes are recorded. Radio buttons, sliders
                // and other inputs do not change the snapshot.
                switch (child)
                {
                    case TextBox text:
                        fields.Add($"{text.Name}={text.Text}");
                        break;
                    case CheckBox check:
                        fields.Add($"{check.Name}={check.IsChecked}");
                        break;
                    case ComboBox combo:
                        // Both index and text are kept, so typing into an editable combo changes
                        // the snapshot even without a new selection. For example, index 2 with
                        // text Large gives "Box=2|Large".
                        fields.Add($"{combo.Name}={combo.SelectedIndex}|{combo.Text}");
                        break;
                }

                // Besides the visual children, the walk also visits the visual children of each
                // element's logical parent. This records elements reachable through a logical
                // parent but not along the current visual path, once per parent.
                if (child is FrameworkElement { Parent: { } popupOwner } && seen.Add(popupOwner))
                    Walk(popupOwner);
                Walk(child);
            }
        }
        // Starting from the window itself covers every realized control it hosts.
        Walk(this);
        // The draft palette is combined with the picker's current Official flag. A change of that
        // flag alone therefore makes theme differ from ThemeSettings.Current below.
        var theme = _draftTheme with { Official = ThemePicker.Official };
        // True when any of the three device options differs from its stored value. It uses the
        // same comparisons SaveAppearance makes before applying each option.
        var screenLayout = (_screenLayoutChoice.SelectedValue as string) != ScreenLayoutSettings.Mode ||
            (PosWindowedCheck.IsChecked == true) != PosWindowMode.TouchWindowed ||
            (_scannerRefocusChoice.IsChecked == true) != ScannerFocusSettings.Enabled;
        // An unchanged theme or mode serializes as null. Undoing an edit therefore gives back the
        // same text for those parts, rather than a copy of the stored values.
        var payload = new
        {
            fields,
            appearanceEdited = ThemePicker.TypographyChanged ||
                screenLayout ||
                _touchKeyboardChoice.SelectedValue as string != TouchKeyboardPolicy.Mode,
            theme = theme == ThemeSettings.Current ? null : theme,
            mode = ThemePicker.ModeChoice == AppThemeMode.Choice ? null : ThemePicker.ModeChoice,
            backup = CurrentBackupOptions(),
            shortcuts = _rows.Select(r => new { r.Id, r.Gesture })
        };
        // Shortcut rows serialize in the order of _rows, each with its Id and Gesture. Changing a
        // gesture or the row order changes the result.
        return System.Text.Json.JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// Appearance is saved first, so if SaveAppearance throws, the backup options are not written.
    /// The backup is saved only when it differs from BackupManager.Load by the options type's !=
    /// comparison.
    /// </summary>
    internal void SaveAppearanceAndBackup()
    {
        SaveAppearance();
        var backup = CurrentBackupOptions();
        if (backup != BackupManager.Load())
            BackupManager.Save(backup);
    }

    // ---------------------------------------------------------------- theme mode

    private void LoadThemeMode()
    {
        // Each call adds another handler. If LoadThemeMode ran twice, every picker edit would
        // refresh the preview twice.
        ThemePicker.Edited += RefreshThemePreview;
        foreach (var swatch in new[] { PrimarySwatch, DarkSwatch, BackgroundSwatch })
            AppThemeMode.SetKeepLight(swatch, true);
        ApplyAppearanceButton.Content = UiLanguage.T("حفظ المظهر", "Save appearance");
        CancelAppearanceButton.Content = UiLanguage.T("إلغاء تغييرات المظهر", "Discard appearance changes");
        // LoadPosWindowed also loads the checkbox from PosWindowMode.TouchWindowed, so this option
        // starts with no pending change.
        LoadPosWindowed();
    }

    /// <summary>
    /// The status text is set only after SaveAppearance returns. On an exception the message box
    /// shows the error and the earlier status stays, while any steps already applied before the
    /// throw remain saved.
    /// </summary>
    private void ApplyAppearance_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SaveAppearance();
            AppearanceStatus.Text = UiLanguage.T("تم الحفظ لهذا المستخدم والجهاز", "Saved for this user and device");
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, Title);
        }
    }

    /// <summary>
    /// The theme is always passed to ThemePicker.Save. Each device option is applied only when it
    /// differs from its stored value, so unchanged options cause no persist call. An empty
    /// selection in the layout or keyboard box leaves that setting untouched.
    /// </summary>
    private void SaveAppearance()
    {
        ThemePicker.Save(_draftTheme);
        var chosenLayout = _screenLayoutChoice.SelectedValue as string;
        if (chosenLayout is not null && chosenLayout != ScreenLayoutSettings.Mode)
            ScreenLayoutSettings.Apply(chosenLayout, save: true);
        var windowed = PosWindowedCheck.IsChecked == true;
        if (windowed != PosWindowMode.TouchWindowed)
            PosWindowMode.TouchWindowed = windowed;
        var keyboardChoice = _touchKeyboardChoice.SelectedValue as string;
        if (keyboardChoice is not null && keyboardChoice != TouchKeyboardPolicy.Mode)
            TouchKeyboardPolicy.Apply(keyboardChoice, save: true);
        var scannerFocus = _scannerRefocusChoice.IsChecked == true;
        if (scannerFocus != ScannerFocusSettings.Enabled)
            ScannerFocusSettings.Apply(scannerFocus, save: true);
    }

    /// <summary>
    /// Reloads every appearance control from the stored values: picker choices, the classic
    /// palette, font, interface size and the four device options. It also clears the status line.
    /// </summary>
    private void CancelAppearance_Click(object sender, RoutedEventArgs e)
    {
        ThemePicker.SetChoices(ThemeSettings.Current.Official, AppThemeMode.Choice);
        LoadClassicColors();
        UiFontBox.SelectedValue = MoneyTypography.Selection;
        // The stored size maps to an index: "Small" gives 0 and "Large" gives 2. Any other value,
        // including an unknown one, selects 1.
        InterfaceSizeBox.SelectedIndex = InterfaceSettings.Size switch
        {
            "Small" => 0,
            "Large" => 2,
            _ => 1
        };
        _screenLayoutChoice.SelectedValue = ScreenLayoutSettings.Mode;
        PosWindowedCheck.IsChecked = PosWindowMode.TouchWindowed;
        _touchKeyboardChoice.SelectedValue = TouchKeyboardPolicy.Mode;
        _scannerRefocusChoice.IsChecked = ScannerFocusSettings.Enabled;
        AppearanceStatus.Text = "";
    }

    /// <summary>
    /// With no argument, the draft is reset to the saved theme; a given palette becomes the draft
    /// instead. The combo lists the presets by localized name. A palette matching no preset is
    /// appended as a Custom entry so it can still be selected.
    /// </summary>
    private void LoadClassicColors(ThemePalette? custom = null)
    {
        var saved = custom ?? ThemeSettings.Current;
        _draftTheme = saved;
        ThemeBox.DisplayMemberPath = nameof(KeyValuePair<ThemePalette, string>.Value);
        ThemeBox.SelectedValuePath = nameof(KeyValuePair<ThemePalette, string>.Key);
        // Each preset name maps to its Arabic label. Any name outside the five listed falls to the
        // last label, while English shows p.Name as is.
        var entries = ThemeSettings.Presets.Select(p => new KeyValuePair<ThemePalette, string>(
            p, UiLanguage.T(p.Name switch
            {
                "Emerald" => "أخضر", "Blue" => "أزرق", "Purple" => "بنفسجي",
                "Orange" => "برتقالي", "Rose" => "وردي", _ => "رمادي"
            }, p.Name))).ToList();
        // Only Primary, Dark and Background are compared. A palette with a preset's three colors
        // therefore selects that preset even if its other members, such as the name, differ.
        var selectedIndex = entries.FindIndex(x => x.Key.Primary == _draftTheme.Primary &&
            x.Key.Dark == _draftTheme.Dark && x.Key.Background == _draftTheme.Background);
        if (selectedIndex < 0)
        {
            // The custom entry's index is the count before adding, which is its final position.
            // With six presets, it is index 6.
            selectedIndex = entries.Count;
            entries.Add(new(_draftTheme, UiLanguage.T("مخصص", "Custom")));
        }
        ThemeBox.ItemsSource = entries;
        ThemeBox.SelectedIndex = selectedIndex;
        // Changing the ComboBox fires its own theme refresh; discard that edit so
        // every branch leaves _draftTheme as the saved palette. Changes from the
        // color dialog are separate state and remain intact.
        _draftTheme = saved;
        // The preview is redrawn explicitly because the reset of _draftTheme above runs after the
        // refresh fired by the selection change.
        RefreshThemePreview();
    }

    private void LoadPosWindowed()
    {
        PosWindowedText.Text = UiLanguage.T(
            "عرض شاشة البيع باللمس في نافذة قابلة للتكبير والتصغير بدل ملء الشاشة (لهذا الجهاز)",
            "Show the touch sale screen in a resizable window instead of full screen (this device)");
        PosWindowedCheck.ToolTip = UiLanguage.T(
            "مفيد للشاشات الكبيرة. شاشة البيع بالباركود نافذة قابلة للتحجيم دائمًا. يُطبق عند فتح شاشة البيع التالية.",
            "Useful on large screens. The barcode sale screen is always a resizable window. Applies the next time the sale screen opens.");
        PosWindowedCheck.IsChecked = PosWindowMode.TouchWindowed;
    }

    /// <summary>
    /// Preferences are read once. Any channel other than "beta" shows as stable at index 0. The
    /// channel choice is not saved here; CheckUpdate_Click saves it.
    /// </summary>
    private void LoadUpdateOptions()
    {
        var preferences = AppUpdater.Load();
        UpdateVersionText.Text = Tr("الإصدار الحالي: ", "Current version: ") + SupportWindow.Version;
        UpdateChannelLabel.Text = Tr("قناة التحديث", "Update channel");
        UpdateChannelBox.ItemsSource = new[]
        {
            Tr("المستقر (موصى به)", "Stable (recommended)"), Tr("التجريبي (للأجهزة المصرح لها فقط)", "Beta (authorised devices only)")
        };
        UpdateChannelBox.SelectedIndex = preferences.Channel == "beta" ? 1 : 0;
        UpdateOnStartCheck.Content = Tr("التحقق من التحديثات عند تشغيل البرنامج", "Check for updates when the program starts");
        UpdateOnStartCheck.IsChecked = preferences.CheckOnStart;
        InstallUpdateButton.Content = Tr("تحديث الآن", "Update now");
        UpdateHint.Text = Tr(
            "التحديثات من موقع SELVOBEX وموقّعة بمفتاح المالك، ويُتحقق من سلامة الملف قبل التثبيت. تُحفظ نسخة احتياطية كاملة، ولا يُثبت التحديث أثناء بيع أو طباعة أو إقفال. الإصدار التجريبي لا يصل إلا للأجهزة التي يصرح بها الدعم.",
            "Updates come from the SELVOBEX site, signed with the owner key, and the file is verified before setup. A full backup is made, and updates never install during a sale, printing or closing. Beta releases reach only devices authorised by support.");
    }

    /// <summary>
    /// The try block covers the awaited check, so in this async void handler failures become status
    /// text rather than unhandled exceptions. The finally block re-enables the button even after
    /// the early return for an up-to-date result.
    /// </summary>
    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        // The install button stays hidden for the whole check. It reappears only when this check
        // reports an available update.
        InstallUpdateButton.Visibility = Visibility.Collapsed;
        UpdateStatusText.Text = UiLanguage.T("جارٍ التحقق…", "Checking…");
        try
        {
            // The selected channel is stored before CheckAsync, which takes no channel argument.
            // Index 1 stores "beta" and anything else "stable". Other preferences are carried over
            // from Load, so the start-up checkbox is not saved by this call.
            AppUpdater.Save(AppUpdater.Load() with
            {
                Channel = UpdateChannelBox.SelectedIndex == 1 ? "beta" : "stable"
            });
            // _foundUpdate is replaced after every successful check, including when no update
            // exists. When CheckAsync throws, it keeps its earlier value.
            _foundUpdate = await AppUpdater.CheckAsync();
            if (!_foundUpdate.IsAvailable)
            {
                UpdateStatusText.Text = UiLanguage.T("لديك أحدث إصدار (" + _foundUpdate.CurrentVersion + ").",
                    "You have the latest version (" + _foundUpdate.CurrentVersion + ").");
                return;
            }
            // Non-blank release notes follow the version message on a new line.
            UpdateStatusText.Text = UiLanguage.T("يتوفر الإصدار " + _foundUpdate.LatestVersion + ".",
                "Version " + _foundUpdate.LatestVersion + " is available.") +
                (string.IsNullOrWhiteSpace(_foundUpdate.ReleaseNotes) ? "" : "\n" + _foundUpdate.ReleaseNotes);
            InstallUpdateButton.Visibility = Visibility.Visible;
        }
        catch (Exception error)
        {
            UpdateStatusText.Text = error.Message;
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
        }
    }

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The handler uses the result of the last check. It returns silently if no check has run
        // or that result had no update.
        var info = _foundUpdate;
        if (info is null || !info.IsAvailable) return;
        InstallUpdateButton.IsEnabled = CheckUpdateButton.IsEnabled = false;
        UpdateProgress.Visibility = Visibility.Visible;
        UpdateStatusText.Text = UiLanguage.T("جارٍ التنزيل والتحقق…", "Downloading and verifying…");
        try
        {
            // Progress<double> created on the UI thread posts its reports back to that thread, so
            // the callback can set UpdateProgress.Value directly.
            await AppUpdater.InstallAsync(this, info, new Progress<double>(v => UpdateProgress.Value = v));
        }
        catch (Exception error)
        {
            UpdateStatusText.Text = error.Message;
            // The progress bar is hidden only on failure. After a successful install it stays
            // visible, and both buttons are re-enabled in finally either way.
            UpdateProgress.Visibility = Visibility.Collapsed;
        }
        finally
        {
            InstallUpdateButton.IsEnabled = CheckUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The getter-only property creates the checkbox once, with the window. InstallExpirySetting
    /// places that same instance in the layout.
    /// </summary>
    private CheckBox TrackExpiryCheck { get; } = new();

    /// <summary>
    /// The checkbox is inserted right after AutoBarcodeCheck in its panel. If AutoBarcodeCheck is
    /// not inside a Panel, nothing is inserted and the templates button is skipped too. Because an
    /// element can have only one parent panel, this runs once per window.
    /// </summary>
    private void InstallExpirySetting()
    {
        TrackExpiryCheck.Content = UiLanguage.T("تتبع تاريخ الصلاحية (تواريخ عند المشتريات وقائمة قرب الانتهاء)",
            "Track expiry dates (dates on purchases and a near-expiry list)");
        if (AutoBarcodeCheck.Parent is not Panel panel) return;
        panel.Children.Insert(panel.Children.IndexOf(AutoBarcodeCheck) + 1, TrackExpiryCheck);
        // The warranty templates button is added only for a current user that
        // WarrantyText.CanManageTemplates accepts. It goes right after the expiry checkbox.
        if (!WarrantyText.CanManageTemplates(AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>())) return;
        var templates = new Button
        {
            Name = "WarrantyTemplatesButton",
            Content = UiLanguage.T("قوالب الضمان…", "Warranty templates…"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(4, 4, 4, 8)
        };
        UiStyle.SetIcon(templates, "shield");
        // Each click opens a new modal templates window owned by this settings window.
        templates.Click += (_, _) => new WarrantyTemplatesWindow { Owner = this }.ShowDialog();
        panel.Children.Insert(panel.Children.IndexOf(TrackExpiryCheck) + 1, templates);
    }

    // Re-applies the adaptive layout whenever the window is loaded or resized.
    private void InstallSettingsLayout()
    {
        SizeChanged += (_, _) => ApplyWorkspaceLayout();
        Loaded += (_, _) => ApplyWorkspaceLayout();
        // The direct call lays out the window before it is first loaded. ApplyAdaptiveLayout must
        // therefore tolerate being called repeatedly.
        ApplyWorkspaceLayout();
    }
    /// <summary>
    /// Search stays null until InstallSettingsSearch finds the workspace's list column.
    /// </summary>
    internal SettingsSearch? Search { get; private set; }
    // Adds the settings filter once to the list column of the workspace.
    private void InstallSettingsSearch()
    {
        // Once Search is set, further calls do nothing. If the workspace has no StackPanel child,
        // Search stays null and a later call tries again. The cast throws if SettingsWorkspace is
        // not a Panel.
        if (Search != null) return;
        var list = SettingsWorkspace.Children.OfType<StackPanel>().FirstOrDefault();
        if (list == null) return;
        Search = new SettingsSearch(this);
        list.Children.Add(Search.Box);
    }
    /// <summary>
    /// Sets the section headers and regroups the receipt checkboxes. PrintPage is split into an
    /// auto row and a star row, with PrintSections in the star row so it takes the remaining
    /// height. Each call adds two more rows, so this runs once.
    /// </summary>
    private void InstallPrintPage()
    {
        PrintersSection.Header = UiLanguage.T("الطابعات", "Printers");
        PrintDesignsSection.Header = UiLanguage.T("النماذج", "Templates");
        PrintContentSection.Header = UiLanguage.T("خيارات الطباعة", "Print options");
        PrintBehaviorSection.Header = UiLanguage.T("طريقة الطباعة والخط", "Print flow and text");
        PrintFieldsTitle.Text = UiLanguage.T("ما يظهر في الفاتورة", "What the receipt shows");
        PrintTextTitle.Text = UiLanguage.T("الخط والوضوح", "Text and clarity");
        OrganizePrintFields();
        PrintPage.RowDefinitions.Add(new() { Height = GridLength.Auto });
        PrintPage.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(PrintSections, 1);
        PreviewTemplateButton.HorizontalAlignment = HorizontalAlignment.Left;
        PreviewTemplateButton.Margin = new Thickness(0, 0, 0, 8);
        // _printers is built before the gallery, which takes it as an argument. LoadPrintersAsync
        // later needs both fields.
        _printers = new PrinterRoutesPanel(_appSettings);
        var barcodePrinterButton = new Button
        {
            Name = "BarcodePrinterSetupButton",
            Content = UiLanguage.T("طابعة الباركود", "Barcode printer"),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        UiStyle.SetIcon(barcodePrinterButton, "print");
        // In this async handler the try/catch turns setup errors into a message box. The toast
        // appears only when ShowAsync returns true.
        barcodePrinterButton.Click += async (_, _) =>
        {
            try
            {
                if (await BarcodePrinterSetup.ShowAsync(this))
                    Toast.Show(UiLanguage.T("حُفظت إعدادات طابعة الباركود؛ طابعات الفواتير لم تتغير.",
                        "Barcode printer saved; invoice printers are unchanged."), false);
            }
            catch (Exception error) { MessageBox.Show(this, UiLanguage.Pick(error.Message)); }
        };
        _printers.AddHeaderAction(barcodePrinterButton);
        PrintersScroll.Content = _printers;
        // The gallery receives CurrentPrintOptionsAsync as a delegate, so it reads the checkboxes
        // whenever it needs them rather than once here.
        _designGallery = new PrintDesignsGallery(_appSettings, _printers, CurrentPrintOptionsAsync);
        PrintDesignsScroll.Content = _designGallery;
    }

    // The shipped receipt toggles stay one persisted-setting logic each, simply presented
    // in intent order. Optional order references hide with the line; mandatory references
    // remain visible because returns and tax invoices need them.
    private void OrganizePrintFields()
    {
        // Both casts assume ShowLogoCheck sits in a Panel inside another Panel.
        var panel = (Panel)ShowLogoCheck.Parent;
        var content = (Panel)panel.Parent;
        var position = content.Children.IndexOf(panel);
        var groups = new StackPanel();
        content.Children.Remove(panel);
        // groups takes the original panel's index, so the grouped headings appear where that
        // checkbox panel sat.
        content.Children.Insert(position, groups);
        _showItemDiscountCheck.Content = UiLanguage.T("إظهار الخصم بجوار الصنف", "Show discount beside the item");
        _showItemDiscountCheck.ToolTip = UiLanguage.T(
            "للأصناف المخصومة فقط، في جميع نماذج الفواتير. يمكن تخصيصه لكل نموذج من محرر النماذج. إجمالي الخصم والبيانات الضريبية لا تتغير.",
            "Discounted items only, on every invoice form. Override per form in the template editor. Total discount and tax information stay unchanged.");
        panel.Children.Add(_showItemDiscountCheck);
        // Adds a semi-bold heading, then each checkbox in the given array order, with right and
        // bottom spacing.
        void Group(string arabic, string english, CheckBox[] checks)
        {
            groups.Children.Add(new TextBlock
            {
                Text = UiLanguage.T(arabic, english),
                FontWeight = FontWeights.SemiBold,
                Opacity = 0.9,
                Margin = new Thickness(0, 8, 0, 4)
            });
            foreach (var check in checks)
            {
                check.Margin = new Thickness(0, 0, 16, 6);
                // A check box still sits in the old panel; WPF allows one logical parent.
                if (check.Parent is Panel previous) previous.Children.Remove(check);
                groups.Children.Add(check);
            }
        }
        Group("رأس الفاتورة", "Invoice header", new[]
        {
            ShowLogoCheck, ShowAddressCheck, ShowTaxNumberCheck, ShowCustomerCheck,
            ShowCashierCheck, ShowOrderNumberCheck
        });
        Group("بيانات الأصناف", "Item information", new[]
        {
            ShowProductCodeCheck, ShowUnitCheck, ShowSerialNumbersCheck, ShowItemNotesCheck, _showItemDiscountCheck, ItemSeparatorsCheck
        });
        Group("الإجماليات والدفع", "Totals and payment", new[] { ShowDiscountCheck, ShowTaxCheck, ShowPaymentsCheck });
        Group("تذييل الفاتورة", "Invoice footer", new[] { ShowNotesCheck, ShowFooterCheck });
        groups.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("تبقى الحقول الإلزامية في الفواتير الضريبية ورقم مرجع المرتجع ظاهرة.",
                "Required tax invoice fields and the return’s original invoice reference stay visible."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75,
            Margin = new Thickness(0, 0, 0, 8)
        });
        // The order label options follow ShowOrderNumberCheck. Visibility is set once from its
        // current state, then kept in step by the two handlers. An indeterminate state fires
        // neither handler, so it leaves the visibility as it was.
        OrderLabelOptions.Visibility = ShowOrderNumberCheck.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        ShowOrderNumberCheck.Checked += (_, _) => OrderLabelOptions.Visibility = Visibility.Visible;
        ShowOrderNumberCheck.Unchecked += (_, _) => OrderLabelOptions.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Printers load first, then the gallery. An error from either shows in the printers panel's
    /// status in the error brush, and a printers failure stops the gallery from loading. Requires
    /// InstallPrintPage to have run.
    /// </summary>
    private async System.Threading.Tasks.Task LoadPrintersAsync()
    {
        try
        {
            await _printers.LoadAsync();
            await _designGallery.LoadAsync();
        }
        catch (Exception error)
        {
            _printers.Status.Foreground = ThemeBrushes.Error;
            _printers.Status.Text = error.Message;
        }
    }
#if PRINT_TEMPLATE_MODEL // a second print-template model (PrintDocumentModel, PrintTemplates ...) that exists nowhere; SettingsWindow.Print.cs maps these two onto ReceiptOptionsFromControlsAsync and TestReceiptDocumentAsync
    /// <summary>
    /// Reads the current checkbox states. IsChecked == true turns unchecked and indeterminate alike
    /// into false. Only CurrentCompanyAsync is awaited; every other value comes straight from the
    /// controls or local helpers.
    /// </summary>
    private async System.Threading.Tasks.Task<ReceiptPrintOptions> CurrentPrintOptionsAsync() =>
        new(ShowAddressCheck.IsChecked == true, ShowTaxNumberCheck.IsChecked == true,
            ShowNotesCheck.IsChecked == true, ShowFooterCheck.IsChecked == true, BarcodeTextCheck.IsChecked == true,
            TargetWidthSelection, new(
                GenerateBarcodeCheck.IsChecked == true, true, ShowLogoCheck.IsChecked == true,
                ShowCustomerCheck.IsChecked == true, ShowCashierCheck.IsChecked == true, ShowOrderNumberCheck.IsChecked == true,
                ShowBranchCheck.IsChecked == true, ShowPaymentsCheck.IsChecked == true, ShowProductCodeCheck.IsChecked == true,
                ShowUnitCheck.IsChecked == true, ShowSerialNumbersCheck.IsChecked == true,
                ShowItemNotesCheck.IsChecked == true, _showItemDiscountCheck.IsChecked == true, ShowDiscountCheck.IsChecked == true,
                ShowTaxCheck.IsChecked == true,
                ItemSeparatorsCheck.IsChecked == true, TextScale.ProminentValue, new(
                    ShowBankAccountCheck.IsChecked == true, ShowPaymentGatewayCheck.IsChecked == true,
                    ShowCustomerBalanceCheck.IsChecked == true, ShowCreditPaymentsCheck.IsChecked == true,
                    ShowDueDateCheck.IsChecked == true, ShowReceivedChangeCheck.IsChecked == true)),
            true, LabelBarcodeField(), null, new(
                ShowBranchAddressCheck.IsChecked == true, ShowBranchPhoneCheck.IsChecked == true,
                ShowBranchRegistrationCheck.IsChecked == true,
                BottomMargin(),
                await CurrentCompanyAsync(),
                InterfaceBrushExtensions.CssColor((System.Windows.Media.Color)ColorConverter.ConvertFromString("#1A6B38")),
                InterfaceBrushExtensions.CssColor((System.Windows.Media.Color)ColorConverter.ConvertFromString("#0F1A12")),
                InterfaceBrushExtensions.CssColor((System.Windows.Media.Color)ColorConverter.ConvertFromString("#FFFFFF"))));
#endif

    private void ScaleBarcodeSettings_Click(object sender, RoutedEventArgs e) =>
        new ScaleBarcodeWindow { Owner = this }.ShowDialog();

    /// <summary>
    /// Any exception from building or showing the preview appears in a message box titled with the
    /// window title. The document is shown with no printer and with the route returned alongside
    /// it.
    /// </summary>
    private async void PreviewTemplate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var (document, route) = await CreateSettingsPreviewAsync();
            DocumentOutput.Show(document, UiLanguage.T("نموذج تجريبي — ليس فاتورة صادرة", "Sample — not an issued invoice"), this, previewRoute: route);
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, Title);
        }
    }

#if PRINT_TEMPLATE_MODEL // a second print-template model (PrintDocumentModel, PrintTemplates ...) that exists nowhere; SettingsWindow.Print.cs maps these two onto ReceiptOptionsFromControlsAsync and TestReceiptDocumentAsync
    /// <summary>
    /// Builds a sample model and applies the gallery's draft design. It then settles width and
    /// responsiveness, prepares raster pages for the draft's route, and renders. For example, with
    /// no target width and a non-responsive draft, choosing Actual 58 mm gives mode 1, width 58 and
    /// the BarcodeSafe basis. The width is then checked against the current printer.
    /// </summary>
    internal async System.Threading.Tasks.Task<(System.Windows.Documents.FlowDocument Document, PrinterRoute Route)> CreateSettingsPreviewAsync()
    {
        // New-model templates get a sample in the language chosen in ReceiptLanguageBox,
        // defaulting to "Arabic" when nothing is selected. Enum.Parse throws on a value that is
        // not a UiLanguage.Mode. Other templates use the fixed sample invoice.
        var isNewModel = _designGallery.SelectedModel is { } selectedModel && PrintTemplates.IsNewModelKey(selectedModel.Key);
        var model = isNewModel
            ? PrintDocumentModel.Sample(Enum.Parse<UiLanguage.Mode>(ReceiptLanguageBox.SelectedValue as string ?? "Arabic"))
            : PrintTemplates.SampleInvoice();
        var draft = _designGallery.CurrentDraftDesign();
        if (isNewModel)
        {
            // The draft's theme text applies only when it parses to a TemplateTheme. Otherwise the
            // sample keeps its own theme.
            if (Enum.TryParse<SELVOBEX.ReceiptTemplateModel.ReceiptTemplateModel.TemplateTheme>(draft.Theme, out var previewTheme))
                model = model with { Style = model.Style with { Design = model.Style.Design with { Theme = previewTheme } } };
            // Rebuilds the model with the draft in place of its design, carrying every other
            // member over in order.
            model = new PrintDocumentModel(model.Kind, model.IsTaxInvoice, model.Header, model.Customer, model.Items,
                model.Notes, model.Subtotal, model.ItemDiscountTotal, model.Discount, model.Tax, model.FentSurcharge,
                model.BeneficiaryFeeItems, model.Total, model.Payments, model.Returned, model.Remaining, model.Barcode,
                model.Footer, model.CreatedAt, model.BarcodePayload, model.Title, model.ReceiptNumber, model.Operator,
                model.Branch, model.CollectionReference, model.Qr, draft, model.ZatcaTransaction, model.Labels,
                model.QrSubtitle, model.Warranty);
        }
        // A target width from the settings makes the preview responsive, which skips the mode
        // question below.
        var preferredWidth = TargetWidthSelection.MillimetersOrNull;
        var widthBasis = TargetWidthSelection.Basis;
        var responsive = preferredWidth is not null || draft.PreviewResponsive;
        var mode = 0;
        if (!responsive)
        {
            // The question defaults to Responsive, and closing it without a choice also yields 2.
            mode = await ChoiceWindow.AskAsync(this,
                UiLanguage.T("معاينة النموذج", "Template preview"),
                UiLanguage.T("اختر طريقة المعاينة. المعاينة لا تطبع ولا تعدل النموذج المحفوظ.", "Choose a preview mode. Preview does not print or change the saved template."),
                [(UiLanguage.T("قياس فعلي 80 مم", "Actual 80 mm"), 0),
                 (UiLanguage.T("قياس فعلي 58 مم", "Actual 58 mm"), 1),
                 (UiLanguage.T("مستجبة", "Responsive"), 2)], 2) ?? 2;
            responsive = mode == 2;
        }
        if (preferredWidth is null)
        {
            // With no target width, the mode gives the width: 0 is 80, 1 is 58, and Responsive is
            // 0. The basis follows the draft's PreviewResponsive flag.
            preferredWidth = mode switch
            {
                0 => 80d,
                1 => 58d,
                _ => 0d
            };
            widthBasis = draft.PreviewResponsive
                ? PrintLayoutBasis.ContentSafe
                : PrintLayoutBasis.BarcodeSafe;
        }
        // A responsive preview with no positive width takes the draft's own preview width, so
        // choosing Responsive above ends up here. A fixed-width preview is checked against the
        // current Windows printer, and the user is asked only when that check reports an issue.
        if (responsive && preferredWidth <= 0)
            preferredWidth = draft.PreviewWidthMillimeters;
        else if (!responsive && await PrintTemplateEditor.CurrentPrinterThinnerThanAsync(preferredWidth.Value) is { } printerWidthIssue)
        {
            var width = printerWidthIssue.TargetWidth;
            var answer = await ChoiceWindow.AskAsync(this,
                UiLanguage.T("عرض الطباعة أضيق من طابعة الويندوز", "Print width is wider than the Windows printer"),
                UiLanguage.T(
                    $"عرض {width:0} مم أوسع من عرض الطباعة القابل للطباعة في طابعة الويندوز الحالية {printerWidthIssue.PrinterWidth:0.#} مم. عدّل واحدًا منهما قبل الطباعة.",
                    $"The {width:0} mm target is wider than the current Windows printer's printable width of {printerWidthIssue.PrinterWidth:0.#}mm. Change one of them before printing."),
                [(UiLanguage.T("عرض الطباعة", "Print width"), "Width"),
                 (UiLanguage.T("طابعة ويندوز", "Windows printer"), "Printer"),
                 (UiLanguage.T("إلغاء", "Cancel"), "Cancel")], "Width") ?? "Cancel";
            // Cancel, or closing the dialog, throws OperationCanceledException and abandons the
            // preview. Choosing Width uses the printer's printable width with the PrintableRaster
            // basis. Choosing Printer keeps the width and continues.
            if (answer == "Cancel")
                throw new OperationCanceledException();
            if (answer == "Width")
            {
                preferredWidth = printerWidthIssue.PrinterWidth;
                widthBasis = PrintLayoutBasis.PrintableRaster;
            }
        }
        // The route comes from the draft. Raster preparation uses default ReceiptPrintOptions, not
        // the window's current checkboxes.
        var route = PrintLayoutResolver.Resolve(draft.Route);
        var raster = PrintLabelRasterFactory.TryPrepare(
            model,
            PrintDesignLibrary.Resolve(draft, model.Kind),
            new ReceiptPrintOptions(),
            route.PreferredOutput,
            route.TargetWidth,
            route.MaximumVerticalMillimeters,
            _barcodeStencils.ResolvePaths(route.BarcodeStencilPath));
        // LabelBarcodeField is passed only when no raster pages were prepared. Visible zones come
        // from the resolved design with the warranty fallback applied. The route is returned with
        // the document so the caller shows it on that route.
        return (PrintDocumentRenderer.Render(model, draft.Resolve(), new(), route.PreferredOutput, preferredWidth, responsive,
            rasterPages: raster.Pages, widthBasis: widthBasis,
            visibleZones: PrintTemplateEditor.WithWarrantyFallback(model, PrintDesignLibrary.Resolve(draft, model.Kind).Zones), labelBarcodeField: raster.Pages is null ? LabelBarcodeField() : null, bottomMargin: BottomMargin()), route);
    }
#endif

    /// <summary>
    /// _perpetualEnabled is what SavePerpetualInventoryAsync compares against the checkbox. The
    /// start time is converted with BusinessPeriod.Local and formatted invariantly as yyyy/MM/dd
    /// HH:mm, or "—" when absent. The difference note appears only when Difference is nonzero.
    /// </summary>
    private void ShowPerpetualStatus(SELVOBEX.POS.Application.Finance.PerpetualInventoryStatus status)
    {
        _perpetualEnabled = status.Enabled;
        PerpetualInventoryCheck.IsChecked = status.Enabled;
        var date = status.SinceUtc is { } since
            ? SELVOBEX.POS.Application.Reports.BusinessPeriod.Local(since)
                .ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : "—";
        PerpetualInventoryStatusText.Text = status.Enabled
            ? UiLanguage.T(
                $"مفعّل منذ {date} — قيمة المخزون {FormatMoney(status.StockValue)}، رصيد حساب المخزون {FormatMoney(status.InventoryBalance)}"
                    + (status.Difference == 0 ? "" : $" (فرق {FormatMoney(status.Difference)}؛ راجع فحص سلامة البيانات)"),
                $"On since {date} — stock value {FormatMoney(status.StockValue)}, inventory account {FormatMoney(status.InventoryBalance)}"
                    + (status.Difference == 0 ? "" : $" (difference {FormatMoney(status.Difference)}; see the data integrity check)"))
            : UiLanguage.T(
                "غير مفعّل — قيمة المخزون الحالية " + FormatMoney(status.StockValue) + " تُسجل قيدًا افتتاحيًا عند التفعيل",
                "Off — the current stock value " + FormatMoney(status.StockValue) + " becomes the opening entry when switched on");
    }

    /// <summary>
    /// Nothing happens when the checkbox matches the last shown state. A fresh status is fetched so
    /// the question quotes current amounts, not the ones displayed earlier. Answering anything but
    /// Yes restores the checkbox. The returned status then refreshes both the checkbox and the
    /// text.
    /// </summary>
    private async System.Threading.Tasks.Task SavePerpetualInventoryAsync(Guid userId)
    {
        var wanted = PerpetualInventoryCheck.IsChecked == true;
        if (wanted == _perpetualEnabled) return;
        var current = await _perpetual.GetStatusAsync();
        var question = wanted
            ? UiLanguage.T(
                "سيبدأ ترحيل تكلفة البضاعة من الآن، مع قيد افتتاحي بقيمة المخزون الحالي "
                + FormatMoney(current.StockValue) + " في حساب «المخزون» مقابل «رصيد مخزون افتتاحي». "
                + "يُفضّل التفعيل بعد جرد فعلي. متابعة؟",
                "Cost of goods will be posted from now on, with an opening entry of the current stock value "
                + FormatMoney(current.StockValue) + " to Inventory against Opening stock. Best done after a physical count. Continue?")
            : UiLanguage.T(
                "سيتوقف ترحيل تكلفة البضاعة، ويُقفل رصيد «المخزون» " + FormatMoney(current.InventoryBalance)
                + " مقابل «رصيد مخزون افتتاحي». القيود السابقة تبقى كما هي. متابعة؟",
                "Cost of goods posting stops and the Inventory balance " + FormatMoney(current.InventoryBalance)
                + " is closed against Opening stock. Earlier entries stay. Continue?");
        if (MessageBox.Show(this, question, PerpetualInventoryTitle.Text,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            PerpetualInventoryCheck.IsChecked = _perpetualEnabled;
            return;
        }
        var status = wanted
            ? await _perpetual.EnableAsync(userId)
            : await _perpetual.DisableAsync(userId);
        ShowPerpetualStatus(status);
    }
    /// <summary>
    /// Each tuple ties a company setting key and a print setting key to the text box and checkbox
    /// that edit them. The keys are plain strings, matched only at run time.
    /// </summary>
    private IEnumerable<(string SettingKey, string PrintKey, TextBox Box, CheckBox Check)> BranchPrintFields() =>
    [
        ("Company.Branch", "Print.ShowBranch", BranchNameBox, ShowBranchCheck),
        ("Company.BranchAddress", "Print.ShowBranchAddress", BranchAddressBox, ShowBranchAddressCheck),
        ("Company.BranchPhone", "Print.ShowBranchPhone", BranchPhoneBox, ShowBranchPhoneCheck),
        ("Company.BranchCommercialRegistration", "Print.ShowBranchCommercialRegistration", BranchRegistrationBox, ShowBranchRegistrationCheck)
    ];

    /// <summary>
    /// Lists key suffixes, not full keys, each paired with the text box that holds that company
    /// value.
    /// </summary>
    private IEnumerable<(string Key, TextBox Box)> SharedCompanyFields() =>
    [
        ("Name", CompanyNameBox), ("Address", AddressBox), ("TaxNumber", TaxNumberBox),
        ("CommercialRegistration", CommercialRegistrationBox)
    ];
}
