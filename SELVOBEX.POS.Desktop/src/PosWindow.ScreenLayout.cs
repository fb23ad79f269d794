/*
 * Manages the sales screen's layout (touch, barcode, or hybrid touch with a table cart), the
 * large-invoice warning, the instalment provider lookup and inline cart edits. PrepareLayout
 * shapes the window before it is shown, and ApplyScreenLayout then switches panels, headers and
 * cart views to match _barcodeLayout. A layout switch saves the opposite layout per user and
 * closes the window with _reopen set, so the open sale must be carried into a new window.
 * LoadInvoiceAmountWarningAsync fills _invoiceAmountWarning, which UpdateInvoiceAmountWarning and
 * ReviewInvoiceAmountBeforePayment then read, sharing the _invoiceAmountCalculationFailed flag.
 */
using Microsoft.Extensions.DependencyInjection;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow
{
    /// <summary>
    /// Only the touch layout offers the hybrid checkbox, and only to users with the layout
    /// permission; in barcode layout the option would have no effect.
    /// </summary>
    private void AddHybridOption(Panel panel)
    {
        if (_barcodeLayout || !_currentUser.HasPermission("sales.screenLayout")) return;
        var option = new CheckBox
        {
            Content = new TextBlock { Text = UiLanguage.T("دمج اللمس والباركود: سلة جدولية عند توسيعها (يحفظ مباشرة)", "Hybrid touch + barcode: table when widened (saved immediately)"), TextWrapping = TextWrapping.Wrap },
            IsChecked = _hybridLayout,
            Margin = new Thickness(4, 12, 4, 8)
        };
        panel.Children.Add(option);
        panel.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("اسحب الفاصل لتوسيع السلة؛ تبقى أزرار الأصناف والبحث متاحة.", "Drag the divider to widen the cart; product buttons and search stay available."),
            TextWrapping = TextWrapping.Wrap
        });
        option.Click += (_, _) =>
        {
            // Permission is checked again at click time because it may have changed since the
            // panel was built.
            if (!_currentUser.HasPermission("sales.screenLayout")) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(HybridLayoutFile)!);
                // The file is written before _hybridLayout is updated, so a failed write leaves
                // the field unchanged and the catch below can restore the checkbox from it.
                File.WriteAllText(HybridLayoutFile, option.IsChecked.GetValueOrDefault().ToString());
                _hybridLayout = option.IsChecked.GetValueOrDefault();
                // Turning hybrid on when the cart is narrower than 470 or no split has been saved
                // forces a 1.3:1.0 star split; for example, a 1150-wide area gives products about
                // 650 and the cart about 500.
                if (_hybridLayout && (InvoiceContainer.ActualWidth < 470 || !File.Exists(SalesSplitFile)))
                {
                    ProductsColumn.Width = new GridLength(1.3, GridUnitType.Star);
                    InvoiceColumn.Width = new GridLength(1.0, GridUnitType.Star);
                    File.WriteAllText(SalesSplitFile, "1.3|1.0");
                }
                ApplyHybridCart();
            }
            catch (Exception ex)
            {
                option.IsChecked = _hybridLayout;
                MessageBox.Show(ex.Message);
            }
        };
    }

    /// <summary>
    /// Returns an empty list without calling the service unless the feature is supported, there is
    /// no earlier sale, it is not an export invoice, the user may sell instalments and has a user
    /// id.
    /// </summary>
    private async Task<IReadOnlyList<SELVOBEX.POS.Application.Sales.InstallmentProviderChoice>> ReadInstallmentChoicesAsync()
        => CentralClientRuntime.Supports("installments-v1") && _earlierSale is null &&
           ExportInvoiceCheck.IsChecked != true && _currentUser.HasPermission("installments.sell") && _currentUser.UserId is { } sellerId
            ? await _services.GetRequiredService<SELVOBEX.POS.Application.Sales.IInstallmentSales>().AvailableProvidersAsync(sellerId)
            : [];

    private async Task LoadInvoiceAmountWarningAsync()
    {
        var enabled = await _settings.GetAsync("POS.InvoiceAmountWarning.Enabled");
        var threshold = await _settings.GetAsync("POS.InvoiceAmountWarning.Threshold");
        // Parsing and validation of both raw setting strings are left to
        // InvoiceAmountWarning.Read.
        _invoiceAmountWarning = SELVOBEX.POS.Domain.Sales.InvoiceAmountWarning.Read(enabled, threshold);
    }

    private void UpdateInvoiceAmountWarning(decimal total, bool calculationFailed = false)
    {
        // The failure flag is stored so ReviewInvoiceAmountBeforePayment can block payment after a
        // failed calculation.
        _invoiceAmountCalculationFailed = calculationFailed;
        // The banner appears only for a non-empty cart with the warning enabled, when the total
        // exceeds the threshold or could not be calculated.
        var shouldShow = _cart.Count > 0 && _invoiceAmountWarning.Enabled &&
                         (calculationFailed || _invoiceAmountWarning.Exceeded(total));
        var wasVisible = InvoiceAmountWarningBanner.Visibility == Visibility.Visible;
        InvoiceAmountWarningBanner.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
        if (!shouldShow)
        {
            InvoiceAmountWarningText.Text = "";
            return;
        }
        InvoiceAmountWarningText.Text = calculationFailed
            ? UiLanguage.T("تعذر حساب إجمالي الفاتورة. راجع السعر والكمية قبل الدفع.", "The invoice total could not be calculated. Review prices and quantities before payment.")
            : UiLanguage.T($"تنبيه: إجمالي الفاتورة {total:N2} ⃁ تجاوز الحد {_invoiceAmountWarning.Threshold:N2} ⃁. راجع الأسعار والكميات.",
                $"Warning: invoice total {total:N2} SAR exceeds {_invoiceAmountWarning.Threshold:N2} SAR. Review prices and quantities.");
        // Screen readers are notified only when the banner goes from hidden to visible after
        // loading, so repeated recalculations do not re-announce it.
        if (!wasVisible && IsLoaded)
            System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(InvoiceAmountWarningBanner)
                ?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
    }

    private bool ReviewInvoiceAmountBeforePayment(decimal total)
    {
        // With the warning enabled, a failed calculation blocks payment outright; otherwise a
        // total over the threshold needs the user to confirm in the review dialog.
        if (_invoiceAmountWarning.Enabled && _invoiceAmountCalculationFailed) return false;
        return !_invoiceAmountWarning.Exceeded(total) ||
               InvoiceAmountReviewWindow.Confirm(this, total, _invoiceAmountWarning.Threshold);
    }

    /// <summary>
    /// Lets a following window read this window's retained memo when the sale is carried across.
    /// </summary>
    private string RetainedPrivateMemo => _legacyInternalMemo;

    private void RestoreInvoiceNotes(string? notes, string? oldMemo)
    {
        // The old memo is kept only when it is non-blank and differs from the notes after
        // trimming; notes "Gift " with memo "Gift" clear it to null.
        _legacyInternalMemo = string.IsNullOrWhiteSpace(oldMemo) || string.Equals(oldMemo.Trim(), notes?.Trim(), StringComparison.Ordinal)
            ? null : oldMemo;
        NotesBox.Text = notes ?? string.Empty;
    }
    /// <summary>
    /// Any saved value other than exactly "Barcode", including a missing one, means touch layout.
    /// </summary>
    internal static async Task<bool> BarcodeLayoutAsync()
        => await AppServices.Get<SELVOBEX.POS.Application.Settings.IApplicationSettingsService>().GetAsync(LayoutSetting) == "Barcode";

    /// <summary>
    /// Must run before the window is shown, since WindowStartupLocation has no effect afterwards.
    /// </summary>
    internal void PrepareLayout(bool barcode)
    {
        _barcodeLayout = barcode;
        if (!barcode)
        {
            if (PosWindowMode.TouchWindowed) PosWindowMode.Apply(this);
            return;
        }
        WindowStyle = WindowStyle.SingleBorderWindow;
        WindowState = WindowState.Normal;
        ResizeMode = ResizeMode.CanResize;
        // The window is capped at 1180 by 780 and kept 40 smaller than the work area; a 1366 by
        // 728 work area gives 1180 by 688.
        Width = Math.Min(1180, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(780, SystemParameters.WorkArea.Height - 40);
        MinWidth = 820;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    private void ApplyScreenLayout()
    {
        var barcode = _barcodeLayout;
        ApplyTouchTargets();
        // The products panel is taken to be the first element in column 0 of the splitter's parent
        // grid.
        var touchProductsColumn = ColumnSplitter.Parent is Grid touchPanel
            ? touchPanel.Children.OfType<FrameworkElement>().FirstOrDefault(x => Grid.GetColumn(x) == 0)
            : null;
        if (touchProductsColumn is not null) touchProductsColumn.Visibility = barcode ? Visibility.Collapsed : Visibility.Visible;
        ColumnSplitter.Visibility = barcode ? Visibility.Collapsed : Visibility.Visible;
        // The products column's minimum is cleared first, otherwise the zero width would be held
        // back by it.
        if (barcode) { ProductsColumn.MinWidth = 0; ProductsColumn.Width = new GridLength(0); }
        CartGrid.Visibility = barcode ? Visibility.Collapsed : Visibility.Visible;
        CartTable.Visibility = barcode ? Visibility.Visible : Visibility.Collapsed;
        ConfigureBarcodeTableEntry();
        // The alignment key separates the barcode table from the table shown in hybrid touch mode.
        TableAlignment.Center(CartTable, _barcodeLayout ? "sales" : "sales-hybrid", true);
        ApplyCartTableMetrics();
        PlaceProductSearch();
        ApplyPosZoom(false);
        TableNameColumn.Header = UiLanguage.T("الصنف", "Item");
        TableQuantityColumn.Header = UiLanguage.T("الكمية", "Qty");
        TablePriceColumn.Header = UiLanguage.T("السعر", "Price");
        TableDiscountColumn.Header = UiLanguage.T("الخصم", "Discount");
        TableAmountColumn.Header = UiLanguage.T("المجموع قبل الخصم", "Amount before discount");
        TableTotalColumn.Header = UiLanguage.T("الإجمالي النهائي", "Final total");
        TableNoteColumn.Header = UiLanguage.T("ملاحظات", "Notes");
        TableCodeColumn.Header = UiLanguage.T("رقم الصنف", "Item no.");
        TableUnitColumn.Header = UiLanguage.T("الوحدة", "Unit");
        TableStockColumn.Header = UiLanguage.T("الرصيد", "Stock");
        TableLastPurchaseColumn.Header = UiLanguage.T("سعر آخر شراء", "Last purchase price");
        TableTaxColumn.Header = UiLanguage.T("الضريبة", "VAT");
        TableDeleteColumn.Header = UiLanguage.T("حذف", "Del.");
        TableNameColumn.MinWidth = 150;
        // Each string header is wrapped in a TextBlock bound to its column's width, so long
        // headers wrap instead of widening the column; headers are reset to strings above, so
        // every call wraps them again.
        foreach (var column in CartTable.Columns.Where(c => c.Header is string))
        {
            var label = new TextBlock
            {
                Text = (string)column.Header!,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
            };
            label.SetBinding(MaxWidthProperty, new System.Windows.Data.Binding(nameof(ActualWidth)) { Source = column });
            column.Header = label;
        }
        // The button is labelled with the layout it switches to, not the current one.
        LayoutButton.Content = barcode ? UiLanguage.T("شاشة اللمس", "Touch screen") : UiLanguage.T("شاشة الباركود", "Barcode screen");
        LayoutButton.ToolTip = UiLanguage.T("تبديل شكل شاشة البيع وحفظه لمستخدمك على هذا الجهاز", "Switch and save the sales view for your user on this device");
        UpdateClearCartHeader();
        RefreshCart();
        ApplyHybridCart();
        ApplySalesDesign();
    }

    private void UpdateBarcodeInfo()
    {
        if (!_barcodeLayout) return;
        var last = _cart.LastOrDefault();
        // In barcode layout the search box tooltip summarises the last cart line as quantity times
        // price equals total.
        BarcodeSearchHost.ToolTip = last is null ? null
            : $"{last.Quantity:0.###} × {last.UnitPrice:N2} = {last.Total:N2} ⃁";
    }
    private void RefreshCart()
    {
        // Line numbers are reassigned 1-based on every refresh so they stay contiguous after
        // removals.
        for (var i = 0; i < _cart.Count; i++) _cart[i].Number = i + 1;
        CartGrid.Items.Refresh();
        CartTable.Items.Refresh();
    }

    private async void SwitchLayout_Click(object sender, RoutedEventArgs e)
        => await SwitchSalesLayoutAsync();

    private async Task SwitchSalesLayoutAsync(bool? hybrid = null)
    {
        // Switching is refused during payment, holding, scanning or adding a missing item, and
        // when pending cell edits cannot be committed.
        if (!_currentUser.HasPermission("sales.screenLayout") || _paying || _holdingSale || _scanning || _addingMissingProduct) return;
        if (!CommitPresentationEditors()) return;
        try
        {
            // The opposite layout is saved for this user; a null user id throws here and is
            // reported by the catch.
            await _settings.SetAsync(LayoutSetting, _barcodeLayout ? "Touch" : "Barcode", _currentUser.UserId!.Value);
            if (hybrid.HasValue)
            {
                var value = hybrid.Value;
                SetHybridPreference(value);
            }
            _layoutSwitchConfirmed = true;
            // The window closes itself; Reopen tells whoever opened it that a new window should be
            // created.
            _reopen = true;
            Close();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message); }
    }
    internal bool Reopen => _reopen;
    private void CartDiscount_Loaded(object sender, RoutedEventArgs e)
    {
        // Without discount permission the box stays visible but cannot be edited or focused.
        if (sender is not TextBox box || _currentUser.HasPermission("sales.discount")) return;
        box.IsReadOnly = true;
        box.Focusable = false;
    }

    private void CartDiscount_Commit(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox box || box.Tag is not CartRow row || box.IsReadOnly) return;
        // A discount must parse and lie between 0 and quantity times unit price; with quantity 2
        // at 5.00, 12 is rejected and the box reverts to the current discount.
        if (!_currentUser.HasPermission("sales.discount") || !ReadDecimal(box.Text, out var value) ||
            value < 0 || value > row.Quantity * row.UnitPrice)
        {
            box.Text = row.Discount.ToString("0.00");
            return;
        }
        if (value == row.Discount) return;
        row.Discount = value;
        Recalculate();
        RefreshCart();
    }

    private void CartNote_Commit(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox box || box.Tag is not CartRow row) return;
        // Blank notes are stored as null and others trimmed; notes do not affect totals, so
        // nothing is recalculated.
        var value = string.IsNullOrWhiteSpace(box.Text) ? null : box.Text.Trim();
        if (value == row.LineNote) return;
        row.LineNote = value;
    }
}
