/*
 * Handles editing of cart rows on the sale screen: re-choosing a row's options in a dialog, and
 * committing typed quantities and unit prices back to the CartRow, with each accepted change
 * followed by Recalculate and RefreshCart. Typed numbers go through ReadDecimal, which turns
 * Arabic-Indic and Persian digits and several separator characters into invariant form. Rows with
 * a ScaleBarcode are locked: their boxes become read-only when loaded, and any commit puts the
 * row's own value back. Zoom is held in _requestedZoom within 0.75 to 1.25, applied as a layout
 * scale on PosWorkspace, and saved to PosZoomFile when the buttons or Ctrl shortcuts change it. A
 * warehouse selector is placed beside the sales employee button and can change only while the cart
 * is empty.
 */
using Microsoft.Data.Sqlite;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Sales;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow
{
    private async void EditModifiers_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: CartRow row })
        { return; }
        try
        {
            var groups = await AppServices.Get<IModifierService>().GetAsync(row.ProductId, true);
            // The dialog gets the row price without its current options, so options are priced on
            // top of the base; a UnitPrice of 12 with an OptionPrice of 2 gives it 10.
            var choices = new ModifierChoiceWindow(groups, row.ProductName, row.UnitPrice - row.OptionPrice,
                row.OptionIds, true) { Owner = this };
            // ShowDialog returns a nullable bool, and both null and false count as cancel, which
            // leaves the row untouched.
            if (!choices.ShowDialog().GetValueOrDefault()) { return; }
            row.SetOptions(choices.Selected);
            RefreshCart();
            Recalculate();
        }
        catch (Exception error)
        { MessageBox.Show(error.Message); }
    }

    internal static bool ReadDecimal(string? text, out decimal value)
    {
        // Each Arabic-Indic or Persian digit maps to the ASCII digit at the same offset, and the
        // Arabic decimal mark, the Arabic comma, the ASCII comma and the Arabic thousands mark all
        // become a decimal point, so "1,5" reads as 1.5.
        var normalized = new string((text ?? "").Trim().Select(c => c switch
        {
            >= '٠' and <= '٩' => (char)('0' + c - '٠'),
            >= '۰' and <= '۹' => (char)('0' + c - '۰'),
            '٫' or '،' or ',' or '٬' => '.',
            _ => c
        }).ToArray());
        // Grouping and exponents are refused, but a leading sign is allowed, so negative numbers
        // parse and each caller must reject them itself.
        return decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out value);
    }

    private void CartField_Focus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // SelectAll is queued on the dispatcher rather than called now, so it runs after the
        // current focus event has finished.
        if (sender is TextBox box)
        { box.Dispatcher.BeginInvoke(box.SelectAll); }
    }

    private async void CartField_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box) { return; }
        // Barcode tab navigation gets the first chance at the key, and when it handles the key
        // nothing else runs.
        if (await NavigateBarcodeTabAsync(box, e))
        {
            return;
        }
        if (NavigateCartField(box, e))
        {
            e.Handled = true;
            return;
        }
        // Enter moves focus to product search, so the field loses focus, which is the event the
        // commit handlers take.
        if (e.Key != Key.Enter) { return; }
        e.Handled = true;
        FocusProductSearch();
    }

    private void CartQuantity_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box)
        { return; }
        NumericTouchInput.Mark(box, false);
        ApplyCartQuantityFormat(box);
        // Removing the handler before adding it keeps one subscription when Loaded fires again for
        // the same box.
        box.DataContextChanged -= CartQuantityContextChanged;
        box.DataContextChanged += CartQuantityContextChanged;
        if (box.Tag is CartRow { ScaleBarcode: not null })
        {
            box.IsReadOnly = true;
            box.Focusable = false;
            box.BorderThickness = new Thickness(0);
            box.Background = Brushes.Transparent;
        }
    }

    private void CartPrice_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box)
        { return; }
        NumericTouchInput.Mark(box, false);
        // The same handler also serves a box bound to GrossAmount, which gets an explanatory
        // tooltip.
        if (box.GetBindingExpression(TextBox.TextProperty)?.ParentBinding.Path?.Path == "GrossAmount")
        {
            box.ToolTip = UiLanguage.T("المجموع قبل الخصم والضريبة؛ لا يغير سعر الصنف المحفوظ.",
                "Pre-discount, pre-tax amount; stored product price is unchanged.");
        }
        // A price box is editable only with the sales.changePrice permission and only on a row
        // without a ScaleBarcode; every other case falls through to the read-only styling.
        var priceEditable = _currentUser.HasPermission("sales.changePrice")
            && box.Tag is not CartRow { ScaleBarcode: not null };
        if (priceEditable) { return; }
        box.IsReadOnly = true;
        box.Focusable = false;
        box.BorderThickness = new Thickness(0);
        box.Background = Brushes.Transparent;
    }

    private async void CartQuantity_Commit(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox box)
        { await CommitCartQuantityAsync(box); }
    }

    private async Task<bool> CommitCartQuantityAsync(TextBox box)
    {
        // Returns true when the typed value is accepted or equals the current one, and false when
        // the row's text is restored.
        if (box.Tag is not CartRow row) { return false; }
        if (row.ScaleBarcode is not null)
        {
            box.SetCurrentValue(TextBox.TextProperty, row.QuantityText);
            return false;
        }
        if (box.Text == row.QuantityText) { return true; }
        // Rejects unparsable text, zero or negative amounts, and any quantity whose gross would
        // fall below the row discount; with a discount of 5 and a price of 2, quantity 2 gives 4
        // and is refused.
        if (!ReadDecimal(box.Text, out var quantity) || quantity <= 0 || row.Discount > quantity * row.UnitPrice)
        {
            box.SetCurrentValue(TextBox.TextProperty, row.QuantityText);
            return false;
        }
        // Text such as "2.0" against a quantity of 2 only gets its display normalised.
        if (quantity == row.Quantity) { box.SetCurrentValue(TextBox.TextProperty, row.QuantityText); return true; }
        // For serial-tracked rows the old text goes back first, and the new quantity takes effect
        // only if PickSerialsForRowAsync returns true; a false result or an exception leaves the
        // old text.
        if (row.TracksSerialNumbers)
        {
            box.SetCurrentValue(TextBox.TextProperty, row.QuantityText);
            try
            {
                if (await PickSerialsForRowAsync(row, quantity)) { Recalculate(); RefreshCart(); return true; }
            }
            catch (Exception error) { MessageBox.Show(this, UiLanguage.Pick(error.Message)); }
            box.SetCurrentValue(TextBox.TextProperty, row.QuantityText);
            return false;
        }
        row.Quantity = quantity;
        Recalculate();
        RefreshCart();
        return true;
    }

    private void CartPrice_Commit(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox box || box.Tag is not CartRow row || box.IsReadOnly) { return; }
        if (row.ScaleBarcode is not null)
        {
            // Scale rows go back to the stored price with up to four decimals, while rejected
            // edits below show two.
            box.Text = row.UnitPrice.ToString("0.####");
            return;
        }
        // Permission is checked again at commit time, and the price may not go below OptionPrice
        // or below the per-unit share of the row discount.
        if (!_currentUser.HasPermission("sales.changePrice") || !ReadDecimal(box.Text, out var price)
            || price < row.OptionPrice || row.Discount > row.Quantity * price)
        {
            box.Text = row.UnitPrice.ToString("0.00");
            return;
        }
        if (price == row.UnitPrice) { return; }
        row.UnitPrice = price;
        Recalculate();
        RefreshCart();
    }
    private string PosZoomFile => PresentationProfile.PersonalFile("pos-zoom.txt",
        Path.Combine(BackupManager.Root, "pos-zoom.txt"));

    private void LoadPosZoom()
    {
        // A missing or unparsable file leaves _requestedZoom as it was, and a saved value is
        // clamped into range.
        if (File.Exists(PosZoomFile) && double.TryParse(File.ReadAllText(PosZoomFile), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var saved)) { _requestedZoom = Math.Clamp(saved, .75, 1.25); }
        ApplyPosZoom(false);
    }

    private void ApplyPosZoom(bool save)
    {
        // Clamping here as well keeps the applied scale in range whatever path set _requestedZoom.
        _posZoom = Math.Clamp(_requestedZoom, .75, 1.25);
        PosWorkspace.LayoutTransform = new ScaleTransform(_posZoom, _posZoom);
        // The button shows the rounded percentage, so a zoom of 1.05 displays as "105%".
        ZoomResetButton.Content = Math.Round(_posZoom * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
        if (save)
        {
            Directory.CreateDirectory(BackupManager.Root);
            File.WriteAllText(PosZoomFile, _requestedZoom.ToString(CultureInfo.InvariantCulture));
        }
    }

    private void SetPosZoom(double value)
    { _requestedZoom = Math.Clamp(value, .75, 1.25); ApplyPosZoom(true); }

    /// <summary>
    /// Steps are 0.05 and clamp at the ends, so zooming in at 1.25 stays at 1.25.
    /// </summary>
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => SetPosZoom(_requestedZoom + .05);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => SetPosZoom(_requestedZoom - .05);
    private void ZoomReset_Click(object sender, RoutedEventArgs e) => SetPosZoom(1);

    private void PosWorkspace_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Returns early while ZoomResetButton is still null.
        if (ZoomResetButton is null) { return; }
        // The brand text is hidden by the window's width, not the workspace's, once it is under
        // 1100.
        PosBrandText.Visibility = ActualWidth < 1100 ? Visibility.Collapsed : Visibility.Visible;
        ApplyTouchTargets();
    }

    private void ZoomShortcut(object sender, KeyEventArgs e)
    {
        // Shortcuts work only with Control held and not while a payment is in progress.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 || _paying) { return; }
        if (e.Key is Key.OemPlus or Key.Add) { SetPosZoom(_requestedZoom + .05); e.Handled = true; }
        else if (e.Key is Key.OemMinus or Key.Subtract) { SetPosZoom(_requestedZoom - .05); e.Handled = true; }
        else if (e.Key is Key.D0 or Key.NumPad0) { SetPosZoom(1); e.Handled = true; }
    }
    private void InstallSaleWarehouse()
    {
        // The cast throws if the button's parent isn't a Panel; inserting at the button's index
        // places the selector just before it.
        var parent = (Panel)SalesEmployeeButton.Parent;
        var index = parent.Children.IndexOf(SalesEmployeeButton);
        parent.Children.Insert(index, _saleWarehouse);
        _saleWarehouse.SetResourceReference(HeightProperty, "Pos.T34");
        _saleWarehouse.SetResourceReference(MinHeightProperty, "Pos.T34");
        DockPanel.SetDock(_saleWarehouse, Dock.Right);
        // The warehouse may change only while _cart is empty.
        _saleWarehouse.CanChange = () => _cart.Count == 0;
        // After a change, the product list goes back to page 1 and reloads.
        _saleWarehouse.Changed = async () => { _page = 1; await LoadProductsAsync(); };
    }

    private async Task LoadSaleWarehouseAsync()
    {
        await _saleWarehouse.LoadDefaultAsync(_settings);
        // The selector is hidden only when the setting parses as false; a missing or unparsable
        // value shows it.
        _saleWarehouse.Visibility = !bool.TryParse(await _settings.GetAsync("POS.ShowWarehouseSelector"), out var show) || show
            ? Visibility.Visible : Visibility.Collapsed;
    }
}
