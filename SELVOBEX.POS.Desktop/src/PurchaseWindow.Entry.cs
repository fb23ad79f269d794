/*
 * The purchase window's posting step and the small helpers its other pieces share. SavePurchaseAsync
 * posts the invoice from the values Save_Click wrote into the hidden method, account and paid
 * controls, then clears the form and shows the completion panel. The completion actions, the code
 * and barcode columns, the request-button colours, the supplier-invoice hint of the barcode layout
 * and the suggestion rows of the search popups are built here.
 */
using System.Windows.Data;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Purchases;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

public partial class PurchaseWindow
{
    /// <summary>
    /// The supplier currently chosen in the supplier box, or null when none is chosen.
    /// </summary>
    Guid? _supplierId => SupplierBox.SelectedValue as Guid?;

    /// <summary>
    /// In the barcode layout the search box is the scan box the next item is read into.
    /// </summary>
    TextBox BarcodeBox => SearchBox;

    /// <summary>
    /// Posts the invoice with the chosen payment. The `_savingPurchase` guard blocks a second post,
    /// and the form is cleared only after the service accepted the invoice.
    /// </summary>
    private async Task SavePurchaseAsync()
    {
        if (_savingPurchase || _purchaseEntryBusy) return;
        _savingPurchase = true;
        SaveButton.IsEnabled = BarcodeSaveButton.IsEnabled = false;
        try
        {
            CommitLineEdit();
            if (_user.UserId is not { } userId || _supplierId is not { } partnerId)
                throw new InvalidOperationException(UiLanguage.T("اختر المورد.", "Select the supplier."));
            if (!decimal.TryParse(PaidBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var paidAmount)
                && !decimal.TryParse(PaidBox.Text, out paidAmount))
                throw new ArgumentException(UiLanguage.T("المدفوع غير صحيح.", "The paid amount is not valid."));
            if (_paymentMethod.SelectedValue is not PaymentMethod paymentMethod)
                throw new InvalidOperationException(UiLanguage.T("اختر طريقة الدفع قبل الاعتماد.", "Select a payment method before posting."));
            // Product and base quantity are kept for the label action of the completion panel.
            var postedLines = _lines.Select(x => (x.ProductId, x.BaseQuantity)).ToList();
            SaveButton.Content = BarcodeSaveButton.Content = UiLanguage.T("جارٍ حفظ الفاتورة…", "Saving invoice…");
            var completed = await _purchases.CompleteAsync(new PurchaseInput(partnerId, SupplierInvoiceBox.Text.Trim(),
                CurrentPurchaseLines(), paidAmount, PaymentAccountBox.SelectedValue as Guid?,
                NotesBox.Text.Trim(), _requestId, paymentMethod)
            {
                PricesIncludeTax = _purchaseEntryInclusive,
                VatRecoveryPercent = _purchaseRecoveryPercent,
                RequestLineIndexes = _requestId is null ? null : _lines.Select(x => x.RequestLineIndex).ToArray()
            }, userId);
            ClearPurchaseForm();
            ShowPurchaseCompletion(completed, postedLines);
        }
        catch (Exception ex) { ShowAddError(ex); }
        finally
        {
            _savingPurchase = false;
            SaveButton.Content = BarcodeSaveButton.Content = UiLanguage.T("دفع", "Pay");
            SaveButton.IsEnabled = BarcodeSaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Empties the lines, notes and supplier invoice, forgets any request and goes back to the cash
    /// supplier and cash payment.
    /// </summary>
    private void ClearPurchaseForm()
    {
        _lines.Clear();
        NotesBox.Clear(); SupplierInvoiceBox.Clear();
        ClearRequestState();
        _paymentMethod.SelectedValue = PaymentMethod.Cash;
        PaidBox.Text = "0";
        if ((SupplierBox.ItemsSource as IEnumerable<PartnerListItem>)?.FirstOrDefault(x => x.IsSystemCash) is { } cash)
            SupplierBox.SelectedValue = cash.Id;
        Refresh();
    }

    /// <summary>
    /// The completion panel's "New invoice" action: hides the panel and returns to entry.
    /// </summary>
    private Task BeginNewPurchase()
    {
        if (_purchaseCompletion != null) _purchaseCompletion.Visibility = Visibility.Collapsed;
        if (_lines.Count > 0) ClearPurchaseForm();
        if (_barcode) FocusPurchaseEntryRow(); else SearchBox.Focus();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens the label window filled with the purchased products and quantities.
    /// </summary>
    private async Task PrintPurchaseLabelsAsync(IReadOnlyList<(Guid ProductId, decimal Quantity)> labels)
    {
        var window = AppServices.Get<BarcodePrintWindow>();
        window.Owner = this;
        await window.LoadPurchaseProductsAsync(labels);
        window.ShowDialog();
    }

    /// <summary>
    /// Adds one completion action, only when it is allowed. The button is disabled while its action
    /// runs, and a failure is shown like any other purchase error.
    /// </summary>
    private void AddActionAsync(WrapPanel actions, string ar, string en, string icon, bool allowed, Func<Task> action)
    {
        if (!allowed) return;
        var button = new Button { Content = UiLanguage.T(ar, en), Margin = new Thickness(0, 6, 8, 0), Padding = new Thickness(10, 4, 10, 4) };
        UiStyle.SetIcon(button, icon);
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try { await action(); }
            catch (Exception ex) { ShowAddError(ex); }
            finally { button.IsEnabled = true; }
        };
        actions.Children.Add(button);
    }

    /// <summary>
    /// A read-only text column placed right after the line number.
    /// </summary>
    private DataGridTextColumn TextColumn(string path, string ar, string en, double width)
    {
        var column = new DataGridTextColumn
        {
            Header = UiLanguage.T(ar, en),
            Binding = new Binding(path) { Mode = BindingMode.OneWay },
            Width = width,
            IsReadOnly = true,
            SortMemberPath = path
        };
        LinesGrid.Columns.Insert(Math.Min(1, LinesGrid.Columns.Count), column);
        return column;
    }

    /// <summary>
    /// Sounds a short cue before a question; `key` names the prompt and `cue` the sound, and both
    /// prompts of this window use the attention tone.
    /// </summary>
    private static void Play(string key, string cue) => ScanFeedback.Missing();

    /// <summary>
    /// The barcode layout hides the supplier-invoice caption, so the box carries it as its tooltip
    /// and shows the typed number there once one is entered.
    /// </summary>
    private void BarcodeNoteChanged()
    {
        string caption = UiLanguage.T("رقم فاتورة المورد", "Supplier invoice number");
        SupplierInvoiceBox.ToolTip = string.IsNullOrWhiteSpace(SupplierInvoiceBox.Text)
            ? caption : caption + ": " + SupplierInvoiceBox.Text.Trim();
    }

    private static void ApplyPurchaseRequestButton(Button button, Color back, Color line, Color text)
    {
        ApplyButtonColors(button, back, line, text);
        button.FontWeight = FontWeights.SemiBold;
    }

    /// <summary>
    /// One row of the search popups: number, name, sale price and stock in the purchase unit.
    /// </summary>
    private sealed record Suggestion(ProductListItem Product)
    {
        private ProductUnitView? Selected => ProductUnitSelection.ForPurchase(Product, null);
        public string Number => Product.ProductNumber;
        public string Name => UiLanguage.Name(Product.NameAr, Product.NameEn)
            + (Product.UnitChoices.Count > 1 && Selected is { } unit ? " — " + UiLanguage.Name(unit.Name, unit.NameEn) : "");
        public FlowDirection NameFlow => PurchaseResultTable.NameDirection(Name);
        public string Price => (Selected?.SalePrice ?? Product.SalePrice).ToString("N2");
        public string Quantity => (Product.CurrentQuantity / (Selected?.BaseFactor ?? 1m)).ToString("0.###");
        public override string ToString() => Number + " " + Name;
    }
}
