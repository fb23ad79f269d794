/*
 * Loads a saved purchase request into the invoice grid, either to receive it or to edit it, and
 * posts the current invoice. LoadRequest rebuilds every line from a fresh product lookup in the
 * purchase warehouse. It rejects any line whose unit id or base factor no longer matches the
 * request's snapshot. For a receive it records the request id and line indexes, and for an edit it
 * records only the editing id. Save_Click reads that request state when it builds the
 * PurchaseInput, then clears the form and the state after a successful post.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Purchases;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Desktop;

namespace SELVOBEX.POS.Desktop;

public partial class PurchaseWindow
{
    private async Task LoadRequest(DraftSummary request, bool edit)
    {
        CommitLineEdit();
        // By default every request line is kept at its saved quantity, paired with its index;
        // lines with quantities 3 and 0 give (0, 3) and (1, 0).
        var review = request.Lines.Select((line, i) => (i, line.Quantity)).ToArray();
        // The question is asked only when the invoice already has lines; it defaults to No, and
        // any answer but Yes returns with nothing changed.
        if (_lines.Count > 0 &&
            System.Windows.MessageBox.Show(this, UiLanguage.T(
                "سيُستبدل ما في الفاتورة الحالية بأصناف الطلب. هل تريد المتابعة؟",
                "The current invoice items will be replaced by the request. Continue?"),
                UiLanguage.T("فتح طلب شراء", "Open purchase request"), MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // When receiving, the selection dialog is skipped only for a single line with zero
        // quantity, which keeps the default review.
        if (!edit && (request.Lines.Count > 1 || request.Lines.Any(x => x.Quantity > 0)))
        {
            var dialog = new PurchaseRequestReceiveDialog(request) { Owner = this };
            // PresentRequestReceiveForCheck, when set, stands in for the modal dialog; a cancelled
            // or empty selection returns without changing the invoice.
            var selected = PresentRequestReceiveForCheck is not null
                ? PresentRequestReceiveForCheck(dialog)
                : dialog.ShowModal() == true ? dialog.Received : null;
            if (selected is not { Count: > 0 }) return;
            review = selected.ToArray();
        }
        // Lines go into a local list first, so a missing product or changed unit throws before
        // _lines is touched.
        var lines = new List<Line>();
        foreach (var (index, quantity) in review)
        {
            var source = request.Lines[index];
            var product = (await _products.SearchAsync(null, 1, 1, default, null, source.ProductId,
                    "WAREHOUSE", null, _purchaseWarehouse.WarehouseId, null, false, false)).SingleOrDefault()
                ?? throw new InvalidOperationException(UiLanguage.T("صنف الطلب لم يعد متاحًا.", "A requested item is no longer available."));
            var unit = ProductUnitSelection.ForPurchase(product, source.UnitSnapshot is { } requested ? requested.UnitId : product.BaseUnitId);
            // A null resolved unit also fails this check, because its id and factor compare as
            // unequal to the snapshot's.
            if (source.UnitSnapshot is { } snapshot && (snapshot.UnitId != unit?.UnitId || snapshot.BaseFactor != unit?.BaseFactor))
                throw new InvalidOperationException(UiLanguage.T("تغيرت وحدة أحد الأصناف؛ أنشئ طلبًا جديدًا.", "An item's unit changed; create a new request."));
            var lastPrice = await _purchases.GetLastPurchaseBasePriceAsync(product.Id, _user.UserId ?? Guid.Empty);
            var line = new Line(product, 0, unit, lastPrice) { UnitLocked = true };
            // The tax rate is zero unless tax is enabled and the product is taxable; otherwise the
            // product's rate is used, falling back to _defaultTax.
            line.TaxRate = _taxEnabled && product.IsTaxable ? product.TaxRate ?? _defaultTax : 0;
            line.Quantity = quantity;
            // Serial numbers carry over only when the full requested quantity is received.
            line.SerialNumbers = quantity == source.Quantity ? source.SerialNumbers : null;
            // The request index is kept only when receiving; Save_Click sends these indexes so
            // each line maps back to its request line.
            line.RequestLineIndex = edit ? null : index;
            line.SetEntryBasis(_purchaseEntryInclusive);
            // With tax-inclusive entry, price and discount are scaled up; at 15% the factor is
            // 1.15, so a unit price of 100 becomes 115.
            var factor = _purchaseEntryInclusive ? 1 + line.TaxRate / 100 : 1;
            line.Price = source.UnitPrice * factor;
            // The discount is prorated by received quantity: a discount of 10 on 4 units,
            // receiving 3 at factor 1.15, gives 8.625, rounded to 8.63. A zero source quantity
            // gives zero and avoids division by zero.
            line.Discount = source.Quantity == 0 ? 0 : decimal.Round(source.Discount * quantity / source.Quantity * factor,
                2, MidpointRounding.AwayFromZero);
            lines.Add(line);
        }
        _lines.Clear();
        foreach (var line in lines) _lines.Add(line);
        if (request.PartnerId is { } supplierId) SupplierBox.SelectedValue = supplierId;
        _requestNumber = request.Number;
        // Edit mode clears the receive fields so Save_Click sends no request id or indexes;
        // receive mode fills Notes with the request number when the request has no notes.
        if (edit) { _requestId = null; _requestLines = null; _editingRequestId = request.Id; NotesBox.Text = request.Notes ?? ""; }
        else { _editingRequestId = null; _requestId = request.Id; _requestLines = request.Lines; NotesBox.Text = request.Notes ?? request.Number; }
        UpdateRequestButtons();
        Refresh();
        Toast.Show(edit
            ? UiLanguage.T($"طلب الشراء {request.Number} مفتوح للتعديل؛ عدّل ثم اضغط «حفظ تعديل الطلب».",
                $"Request {request.Number} is open for editing; change it, then press «Save request».")
            : UiLanguage.T($"أصناف طلب الشراء {request.Number} في الفاتورة؛ اضغط «دفع» لاستلامها.",
                $"Request {request.Number} items are in the invoice; press «Pay» to receive them."), false);
    }
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second post while one is running or while purchase entry is busy.
        if (_savingPurchase || _purchaseEntryBusy) return;
        if (!_user.HasPermission("purchases.manage"))
        {
            MessageBox.Show("ليست لديك صلاحية إنشاء المشتريات.");
            return;
        }

        _savingPurchase = true;
        SaveButton.IsEnabled = BarcodeSaveButton.IsEnabled = false;
        try
        {
            // The cell is committed before the row so that grid edits reach _lines before they are
            // read.
            LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var supplierId = SupplierBox.SelectedValue as Guid?;
            // With no supplier chosen, the system cash partner is preferred, then the first listed
            // partner.
            if (supplierId is null)
            {
                var cash = (SupplierBox.ItemsSource as IEnumerable<PartnerListItem>)?.FirstOrDefault(x => x.IsSystemCash)
                    ?? (SupplierBox.ItemsSource as IEnumerable<PartnerListItem>)?.FirstOrDefault();
                if (cash is not null)
                {
                    supplierId = cash.Id;
                    SupplierBox.SelectedValue = cash.Id;
                }
            }
            // A missing user id is reported with the same supplier message.
            if (_user.UserId is not { } userId || supplierId is not { } partnerId)
                throw new InvalidOperationException("اختر المورد.");
            if (!decimal.TryParse(PaidBox.Text, out var paidAmount))
                throw new ArgumentException("المدفوع غير صحيح.");
            if (_paymentMethod.SelectedValue is not PaymentMethod paymentMethod)
                throw new InvalidOperationException(UiLanguage.T("اختر طريقة الدفع قبل الاعتماد.", "Select a payment method before posting."));
            // Product and base quantity are captured before the form is cleared, for the
            // completion summary.
            var postedLines = _lines.Select(x => (x.ProductId, x.BaseQuantity)).ToList();
            SaveButton.Content = BarcodeSaveButton.Content = UiLanguage.T("جارٍ حفظ الفاتورة…", "Saving invoice…");
            var completed = await _purchases.CompleteAsync(new PurchaseInput(partnerId, SupplierInvoiceBox.Text,
                CurrentPurchaseLines(), paidAmount,
                PaymentAccountBox.SelectedValue as Guid?, NotesBox.Text.Trim(), _requestId, paymentMethod)
            {
                PricesIncludeTax = _purchaseEntryInclusive,
                VatRecoveryPercent = _purchaseRecoveryPercent,
                RequestLineIndexes = _requestId is null ? null : _lines.Select(x => x.RequestLineIndex).ToArray()
            }, userId);
            // The form is reset only after CompleteAsync succeeds; on an exception the entries
            // stay and the message is shown.
            _lines.Clear();
            NotesBox.Clear(); SupplierInvoiceBox.Clear();
            ClearRequestState();
            _paymentMethod.SelectedValue = PaymentMethod.Cash;
            PaidBox.Text = "0";
            var cashCustomer = (SupplierBox.ItemsSource as IEnumerable<PartnerListItem>)?.FirstOrDefault(x => x.IsSystemCash);
            if (cashCustomer is not null) SupplierBox.SelectedValue = cashCustomer.Id;
            Refresh();
            ShowPurchaseCompletion(completed, postedLines);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "تعذر الحفظ"); }
        finally
        {
            // Runs on both success and failure, so the buttons are always re-enabled and
            // relabelled.
            _savingPurchase = false;
            SaveButton.Content = BarcodeSaveButton.Content = UiLanguage.T("دفع", "Pay");
            SaveButton.IsEnabled = BarcodeSaveButton.IsEnabled = true;
        }
    }
}
