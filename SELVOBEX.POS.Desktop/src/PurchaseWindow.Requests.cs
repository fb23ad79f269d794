/*
 * Purchase-request and reorder handling for the purchase invoice window. Saving sends the grid
 * rows either to a new request or to the request being edited. Opening a request either loads it
 * for editing (`_editingRequestId`) or loads it for receiving (`_requestId`), and `_requestLines`
 * keeps the ordered lines in both cases. While receiving, `PartialRequestNote` compares those
 * ordered lines with the grid rows through each row's `RequestLineIndex` and describes what is
 * still open and how prices changed. `ClearRequestState` and `UpdateRequestButtons` keep the
 * request fields and the save-button labels in step.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Purchases;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
namespace SELVOBEX.POS.Desktop
{
    public partial class PurchaseWindow
    {
        /// <summary>
        /// Returns null unless a request is open for receiving; otherwise builds one newline-joined
        /// note from the grid rows linked to ordered lines by `RequestLineIndex`, or null if
        /// nothing differs.
        /// </summary>
        private string? PartialRequestNote()
        {
            if (_requestId is null || _requestLines is null) return null;
            // Sums the grid quantity per ordered line; rows not taken from the request have no
            // index and are ignored.
            var received = _lines.Where(l => l.RequestLineIndex is >= 0).GroupBy(l => l.RequestLineIndex!.Value)
                .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
            // A line counts as open when its remaining quantity is not zero, so over-receipt also
            // counts; for example, ordered 5 and received 3 leaves 2 open.
            var open = _requestLines.Select((l, i) => l.Quantity - received.GetValueOrDefault(i))
                .Count(remaining => remaining != 0m);
            var notes = new List<string>();
            if (open > 0) notes.Add(UiLanguage.T(
                $"يبقى في طلب الشراء {_requestNumber}: {open} صنف لم يصل بعد.",
                $"{open} item(s) not yet received stay in purchase request {_requestNumber}."));
            decimal priceImpact = 0m, diffAfterDiscount = 0m, diffTax = 0m, diffTotal = 0m;
            for (int i = 0; i < _requestLines.Count; i++)
            {
                var ordered = _requestLines[i];
                decimal receivedQty = received.GetValueOrDefault(i);
                var rows = _lines.Where(l => l.RequestLineIndex == i).ToList();
                decimal linePriceImpact = 0m;
                foreach (var row in rows)
                {
                    // Compares prices before tax: a tax-inclusive entry of 115 at 15% becomes 115
                    // / 1.15 = 100 before it is checked against the ordered unit price.
                    decimal supplierBase = row.EntryIncludesTax
                        ? row.Price / (1m + row.TaxRate / 100m) : row.Price;
                    decimal priceDelta = supplierBase - ordered.UnitPrice;
                    if (priceDelta != 0)
                        notes.Add(UiLanguage.T(
                            $"{ordered.Name}: سعر الطلب {ordered.UnitPrice:N2}، سعر المورد {supplierBase:N2} قبل الضريبة.",
                            $"{ordered.Name}: ordered price {ordered.UnitPrice:N2}, supplier price {supplierBase:N2} before VAT."));
                    // The price change is weighted by the quantity actually received, so a 2-unit
                    // rise on 3 received units adds 6.
                    linePriceImpact += priceDelta * row.Quantity;
                    // Gives the ordered line's discount to this row in proportion to quantity: a
                    // discount of 10 on 4 ordered units becomes 7.50 for 3 received units.
                    var lineDiscount = decimal.Round(ordered.Discount * row.Quantity / ordered.Quantity, 2,
                        MidpointRounding.AwayFromZero);
                    // The baseline is what the received quantity would have cost at the ordered
                    // price, prorated discount and ordered tax rate.
                    var before = InvoiceCalculator.CalculateLine(row.Quantity, ordered.UnitPrice,
                        lineDiscount, ordered.TaxRate);
                    // The actual side uses the row's own entered price, discount, tax rate and tax
                    // basis, together with the window's purchase recovery percent.
                    var actual = PurchasePricing.Calculate(row.Quantity, row.Price, row.Discount,
                        row.TaxRate, row.EntryIncludesTax, _purchaseRecoveryPercent).Calculation;
                    diffAfterDiscount += actual.TaxableAmount - before.TaxableAmount;
                    diffTax += actual.Tax - before.Tax;
                    diffTotal += actual.Total - before.Total;
                }
                // Quantity notes cover both short and over-receipt; over-receipt shows a negative
                // remaining value.
                if (receivedQty != ordered.Quantity)
                    notes.Add(UiLanguage.T(
                        $"{ordered.Name}: طُلب {ordered.Quantity:0.###}، وصل {receivedQty:0.###}، المتبقي {ordered.Quantity - receivedQty:0.###}.",
                        $"{ordered.Name}: ordered {ordered.Quantity:0.###}, received {receivedQty:0.###}, remaining {ordered.Quantity - receivedQty:0.###}."));
                priceImpact += linePriceImpact;
            }
            // The custom format always writes a sign for non-zero values, for example +6.00 or
            // -2.50, and plain 0.00 for zero.
            if (priceImpact != 0)
                notes.Add(UiLanguage.T(
                    $"أثر اختلاف الأسعار على الكمية المستلمة قبل الخصم والضريبة: {priceImpact:+0.00;-0.00;0.00}",
                    $"Price change on received quantities before discounts and VAT: {priceImpact:+0.00;-0.00;0.00}"));
            if (diffAfterDiscount != 0 || diffTax != 0 || diffTotal != 0)
                notes.Add(UiLanguage.T(
                    $"الفرق على الكمية المستلمة بعد الخصم: الصافي {diffAfterDiscount:+0.00;-0.00;0.00} · الضريبة {diffTax:+0.00;-0.00;0.00} · الإجمالي {diffTotal:+0.00;-0.00;0.00}",
                    $"Change on received quantities after discount: net {diffAfterDiscount:+0.00;-0.00;0.00} · VAT {diffTax:+0.00;-0.00;0.00} · total {diffTotal:+0.00;-0.00;0.00}"));
            return notes.Count > 0 ? string.Join("\n", notes) : null;
        }
        /// <summary>
        /// Connects the grid's per-row product commands: the product id comes from the row's
        /// `Line`, and while a purchase is being saved the actions are off.
        /// </summary>
        private void InstallPurchaseProductActions()
        {
            ProductLineActions.Install(LinesGrid, _user,
                value => (value as Line)?.ProductId,
                () => _savingPurchase,
                async id =>
                {
            // Editing a product card needs both permissions, and it also returns early if a save
            // has started since the action was offered.
            if (_savingPurchase || !_user.HasPermission("products.documentCard") || !_user.HasPermission("products.manage")) return;
                    try
                    {
                        // Commits the cell being edited so the grid is not mid-edit when the modal
                        // dialog opens.
                        CommitLineEdit();
                        var dialog = new ProductDialog(_products, AppServices.Get<ILookupService>(), _user) { Owner = this };
                        dialog.ConfigureForEdit(id);
                        // If the test hook is set, it stands in for `ShowDialog`; the product
                        // search is rerun only when the dialog reports a save.
                        bool saved = (PresentLineProductForCheck?.Invoke(dialog) ?? dialog.ShowDialog()) == true;
                        if (saved) await Search();
            }
            catch (Exception ex) { ShowAddError(ex); }
                },
                id =>
                {
                    // Product movements are shown for the warehouse the purchase is posted to.
                    new ProductMovementWindow(id, _purchaseWarehouse.WarehouseId) { Owner = this }.ShowDialog();
                });
        }
        /// <summary>
        /// Test hook: when set, its result replaces showing the receive dialog and reading
        /// `dialog.Result`.
        /// </summary>
        internal Func<PurchaseRequestReceiveDialog, IReadOnlyList<(int Index, decimal Quantity)>> PresentRequestReceiveForCheck { get; set; }
        /// <summary>
        /// Test hook: when set, its result replaces showing the requests list; returning null means
        /// nothing was chosen.
        /// </summary>
        internal Func<DraftsWindow, (DraftSummary Request, bool Edit)?> PresentRequestsForCheck { get; set; }

        /// <summary>
        /// Styles the request buttons in both the classic and the barcode layouts, and makes sure
        /// each layout has a matching purchase-suggestions button.
        /// </summary>
        private void InstallPurchaseRequestButtons()
        {
            ApplyPurchaseRequestButton(SaveRequestButton,
                Color.FromRgb(254, 243, 199), Color.FromRgb(217, 119, 6), Color.FromRgb(146, 64, 14));
            ApplyPurchaseRequestButton(RequestsButton,
                Color.FromRgb(219, 234, 254), Color.FromRgb(37, 99, 235), Color.FromRgb(30, 58, 138));
            ApplyPurchaseRequestButton(BarcodeRequestButton,
                Color.FromRgb(22, 96, 86), Color.FromRgb(22, 96, 86), Colors.White);
            ApplyPurchaseRequestButton(BarcodeRequestsButton,
                Color.FromRgb(53, 78, 109), Color.FromRgb(53, 78, 109), Colors.White);
            RequestsButton.Content = BarcodeRequestsButton.Content =
                UiLanguage.T("طلبات الشراء السابقة", "Previous purchase requests");
            BarcodeRequestsButton.ToolTip = RequestsButton.ToolTip =
                UiLanguage.T("فتح طلب محفوظ لاستلامه في فاتورة أو تعديله", "Open a saved request to receive it in an invoice or edit it");
            // An existing classic suggestion button means the pair was already created, so only
            // their labels are refreshed. `Single` requires the barcode button to exist alongside
            // it.
            var classicSuggestion = ClassicActions.Children.OfType<Button>()
                .FirstOrDefault(x => x.Name == "PurchaseSuggestionAction");
            if (classicSuggestion is not null)
            {
                classicSuggestion.Content = UiLanguage.T("اقتراحات الشراء", "Purchase suggestions");
                BarcodeTools.Children.OfType<Button>().Single(x => x.Name == "BarcodePurchaseSuggestionAction")
                    .Content = classicSuggestion.Content;
            }
            else if (!CentralClientRuntime.IsRemote && _user.HasPermission("purchases.manage"))
            {
                string suggestionsText = UiLanguage.T("اقتراحات الشراء", "Purchase suggestions");
                var suggestion = new Button
                {
                    Name = "PurchaseSuggestionAction",
                    Content = suggestionsText,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                suggestion.Click += async (_, _) => await SuggestPurchasesAsync();
                // Places the classic suggestion button directly after the previous-requests
                // button.
                ClassicActions.Children.Insert(
                    ClassicActions.Children.IndexOf(RequestsButton) + 1, suggestion);
                // The `Name` values are what the relabel branch above searches for, so they must
                // stay the same in both places.
                var barcodeSuggestion = new Button
                {
                    Name = "BarcodePurchaseSuggestionAction",
                    Content = suggestionsText,
                    Style = (Style)FindResource("PurchaseBarcodeAction"),
                    Margin = new Thickness(4, 0, 0, 0)
                };
                barcodeSuggestion.Click += async (_, _) => await SuggestPurchasesAsync();
                BarcodeTools.Children.Add(barcodeSuggestion);
            }
            UpdateRequestButtons();
        }
        /// <summary>
        /// Both save-request buttons share one label: "save edit of request N" while a request is
        /// being edited, otherwise "save as new request".
        /// </summary>
        private void UpdateRequestButtons()
        {
            string text = _editingRequestId is not null
                ? UiLanguage.T("حفظ تعديل الطلب " + _requestNumber, "Save request " + _requestNumber)
                : UiLanguage.T("حفظ كطلب شراء", "Save as purchase request");
            SaveRequestButton.Content = BarcodeRequestButton.Content = text;
            SaveRequestButton.ToolTip = BarcodeRequestButton.ToolTip =
                UiLanguage.T("يحفظ الأصناف طلبَ شراء دون أثر على المخزون أو الحسابات", "Saves the items as a purchase request with no stock or accounting effect");
        }
        /// <summary>
        /// Resets the receive and edit request state together. Because `_requestLines` becomes
        /// null, `PartialRequestNote` returns null afterwards.
        /// </summary>
        private void ClearRequestState()
        {
            _requestId = _editingRequestId = null;
            _requestNumber = null;
            _requestLines = null;
            UpdateRequestButtons();
        }
        /// <summary>
        /// Saves the grid rows as a request with no stock or accounting effect. Any failure,
        /// including a missing user id, is shown in a message box and the grid is left unchanged.
        /// </summary>
        private async void SaveRequest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Commits the pending cell edit first so the last typed value is included in the
                // saved lines.
                CommitLineEdit();
                if (_lines.Count == 0) throw new InvalidOperationException(UiLanguage.T("أضف صنفًا واحدًا على الأقل.", "Add at least one item."));
                // While a request is open for receiving, it cannot be saved again as a request;
                // only edit mode (`_editingRequestId`) updates an existing one.
                if (_requestId is not null) throw new InvalidOperationException(UiLanguage.T(
                    "هذا طلب محفوظ مفتوح للاستلام؛ احفظ الفاتورة لاستلامه أو ابدأ من جديد. لتعديل الطلب افتحه بـ«تعديل الطلب».",
                    "This saved request is open for receiving; save the invoice to receive it or start again. To change the request, open it with «Edit request»."));
                // The supplier is optional: if no `Guid` is selected, null is stored.
                var input = new DraftInput(SupplierBox.SelectedValue is Guid supplierId ? supplierId : null,
                    CurrentPurchaseDraftLines(), NotesBox.Text);
                if (_editingRequestId is { } editId)
                {
                    var updated = await AppServices.Get<IPurchaseRequestEditor>()
                        .UpdatePurchaseRequestAsync(editId, input, _user.UserId!.Value);
                    Toast.Show(UiLanguage.T("حُفظ تعديل طلب الشراء " + updated.Number + ".", "Purchase request " + updated.Number + " updated."), false);
                }
                else
                {
                var request = await AppServices.Get<IDraftDocumentService>()
                    .SavePurchaseRequestAsync(input, _user.UserId!.Value);
                // Only a newly created request is printed; an updated one is only confirmed with a
                // toast.
                await PosWindow.PrintDraftAsync(request, false);
                Toast.Show(UiLanguage.T("حُفظ طلب الشراء " + request.Number + " دون أثر على المخزون أو الحسابات.", "Purchase request " + request.Number + " saved without stock or accounting effect."), false);
                }
                // The window is cleared only after a successful save, so it returns to a
                // new-invoice state.
                _lines.Clear(); NotesBox.Clear(); ClearRequestState(); Refresh();
            }
            catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
        }
        private async void OpenRequests_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new DraftsWindow(false) { Owner = this };
            // The choice is null when the dialog is cancelled or closes without a selection;
            // otherwise it carries the request and whether the user asked to edit it.
            var choice = PresentRequestsForCheck is { } present
                ? present(dialog)
                : dialog.ShowDialog() == true && dialog.Selected is { } request
                    ? (request, dialog.EditRequested) : null;
            if (choice is not { } selected) return;
            try { await LoadRequestAsync(selected.Request, selected.Edit); }
            catch (Exception ex) { ShowAddError(ex); }
        }
        /// <summary>
        /// Refills the grid with the lines of an earlier purchase invoice. Lines that can no longer
        /// be bought in the same unit are skipped.
        /// </summary>
        internal async Task LoadReorderAsync(Guid invoiceId)
        {
            CommitLineEdit();
            // Asks for confirmation only when the grid has rows. The default is No, and any answer
            // other than Yes leaves everything unchanged.
            if (_lines.Count > 0 && MessageBox.Show(this, UiLanguage.T(
                    "سيُستبدل ما في الفاتورة الحالية بأصناف الفاتورة السابقة. هل تريد المتابعة؟",
                    "The current invoice items will be replaced by the earlier invoice. Continue?"),
                    UiLanguage.T("إعادة طلب", "Order again"), MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            var source = await AppServices.Get<IDocumentService>().GetAsync(true, invoiceId);
            var shown = source.Lines.Select(x => x.Id).ToList();
            // Keeps the order in which the source document shows its lines. Lines it does not show
            // sort last through `int.MaxValue`.
            var full = (await PurchaseReorder.LinesAsync(AppServices.Get<PosDbContext>(), invoiceId))
                .OrderBy(x => { int i = shown.IndexOf(x.LineId); return i >= 0 ? i : int.MaxValue; }).ToArray();
            var restored = new List<Line>();
            int skipped = 0;
            foreach (var line in full)
            {
                // Each product is looked up singly, limited to purchase movement and the purchase
                // warehouse, so a product not available there counts as missing.
                var product = (await _products.SearchAsync(null, page: 1, pageSize: 1,
                    productId: line.ProductId, usage: "PURCHASE",
                    warehouseId: _purchaseWarehouse.WarehouseId)).SingleOrDefault();
                var selected = product is null ? null
                    : ProductUnitSelection.ForPurchase(product, line.UnitId ?? product.BaseUnitId);
                // Skips a line whose product is missing or inactive. A line with a stored unit is
                // also skipped if that unit now resolves to a different unit or conversion factor;
                // lines without a stored unit use the base unit and are not checked.
                if (product is null || !product.IsActive || line.UnitId is not null
                    && (selected?.UnitId != line.UnitId || selected?.BaseFactor != line.BaseFactor)) { skipped++; continue; }
                decimal? last = await _purchases.GetLastPurchaseBasePriceAsync(
                    product.Id, _user.UserId ?? Guid.Empty);
                var row = new Line(product, 0, selected, last) { TaxRate = _taxEnabled && product.IsTaxable
                    ? product.TaxRate ?? _defaultTax : 0m, Quantity = line.Quantity };
                row.SetEntryBasis(_purchaseEntryInclusive);
                // Stored prices are used as pre-tax values: with inclusive entry at 15%, a unit
                // price of 100 becomes 115 and a discount of 10 becomes 11.50.
                decimal factor = _purchaseEntryInclusive ? 1m + row.TaxRate / 100m : 1m;
                row.Price = line.UnitPrice * factor;
                row.Discount = decimal.Round(line.Discount * factor, 2, MidpointRounding.AwayFromZero);
                restored.Add(row);
            }
            // The empty check runs before anything is cleared, so a failed reorder keeps the
            // current grid.
            if (restored.Count == 0) throw new InvalidOperationException(UiLanguage.T("لا توجد أصناف متاحة لإعادة طلبها من هذه الفاتورة.", "No item of this invoice can be ordered again."));
            // A reorder is not tied to any request, so the request state is reset before the rows
            // are replaced.
            ClearRequestState();
            _lines.Clear();
            foreach (var line in restored) _lines.Add(line);
            Refresh();
            Toast.Show(skipped == 0
                ? UiLanguage.T("أُضيفت أصناف الفاتورة السابقة؛ عدّل ما تريد ثم اضغط «دفع».", "The earlier invoice items were added; change what you need, then press «Pay».")
                : UiLanguage.T($"أُضيفت الأصناف المتاحة؛ تُرك {skipped} صنف غير متاح أو تغيرت وحدته.", $"Available items were added; {skipped} item(s) unavailable or with a changed unit were left out."), false);
        }
        /// <summary>
        /// Loads a saved request for editing (edit true) or for receiving (edit false), then sets
        /// the matching request state and the button labels.
        /// </summary>
        internal async Task LoadRequestAsync(DraftSummary request, bool edit)
        {
            CommitLineEdit();
            // The confirmation defaults to No and is only asked when the grid already has rows.
            if (_lines.Count > 0 && MessageBox.Show(this, UiLanguage.T(
                $"سيُستبدل ما في الفاتورة الحالية بطلب {request.Number}. هل تريد المتابعة؟",
                $"The current invoice items will be replaced by request {request.Number}. Continue?"),
                UiLanguage.T(edit ? "تعديل الطلب" : "استلام", edit ? "Edit request" : "Receive"),
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            var input = request;
            // Remaining quantity is the ordered quantity minus whatever the grid rows already
            // carry for that request line index.
            decimal remainingFor(int index) => input.Lines[index].Quantity - _lines
                .Where(l => l.RequestLineIndex == index).Sum(l => l.Quantity);
            // Only lines with a positive remainder can be loaded; a request with none left ends in
            // the "no remaining items" error below.
            var receivable = Enumerable.Range(0, input.Lines.Count).Where(i => remainingFor(i) > 0).ToList();
            var quantities = new Dictionary<int, decimal>();
            // A split is offered only when receiving and only when more than one line remains; the
            // default answer is Yes.
            if (!edit && receivable.Count > 1)
            {
                Play("request-split-prompt", "ask-split");
                var ask = MessageBox.Show(this, UiLanguage.T(
                    $"الطلب {request.Number} يحتوي {receivable.Count} صنفًا متبقيًا. اختر «نعم» لاستلام بعضها وترك الباقي مفتوحًا، أو «لا» لاستلامها كلها.",
                    $"Request {request.Number} contains {receivable.Count} remaining item(s). Choose Yes to split receipt, or No to receive all."),
                    UiLanguage.T("استلام طلب الشراء", "Receive purchase request"), MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.Yes);
                if (ask == MessageBoxResult.Yes)
                {
                    var dialog = new PurchaseRequestReceiveDialog(request.Number, input.Lines, receivable) { Owner = this };
                    var selected = (PresentRequestReceiveForCheck?.Invoke(dialog)
                        ?? (dialog.ShowDialog() == true ? dialog.Result : null)) ?? [];
                    // Cancelling the dialog or choosing nothing produces an empty list, which ends
                    // the load with a toast and no changes.
                    if (selected.Count == 0)
                    {
                        Toast.Show(UiLanguage.T("تم إلغاء استلام الطلب.", "Request receipt was cancelled."), false);
                        return;
                    }
                    foreach (var item in selected) quantities[item.Index] = item.Quantity;
                }
                else foreach (int index in receivable) quantities[index] = remainingFor(index);
            }
            else foreach (int index in receivable) quantities[index] = remainingFor(index);
            if (quantities.Count == 0)
                throw new InvalidOperationException(UiLanguage.T("لا توجد أصناف متبقية في هذا الطلب.", "This request has no remaining items."));
            // The saved supplier is selected only when the request has one and it differs from the
            // current one.
            if (input.PartnerId is { } savedSupplier && _supplierId != savedSupplier)
                SupplierBox.SelectedValue = savedSupplier;
            // Fetches all purchasable products for the warehouse in one call and matches each
            // request line by id.
            var products = await _products.SearchAsync(null, page: 1, pageSize: 100_000,
                usage: "PURCHASE", warehouseId: _purchaseWarehouse.WarehouseId);
            foreach (var kv in quantities)
            {
                var draftLine = input.Lines[kv.Key];
                var product = products.SingleOrDefault(p => p.Id == draftLine.ProductId);
                var selected = product is null ? null
                    : ProductUnitSelection.ForPurchase(product, draftLine.UnitSnapshot?.UnitId ?? product.BaseUnitId);
                // Unlike reorder, an unavailable product or a changed unit here stops the load
                // with an error that gives the 1-based line number.
                if (product is null || !product.IsActive || draftLine.UnitSnapshot is not null
                    && (selected?.UnitId != draftLine.UnitSnapshot.UnitId || selected?.BaseFactor != draftLine.UnitSnapshot.BaseFactor))
                    throw new InvalidOperationException(UiLanguage.T(
                        $"لا يمكن استلام السطر {kv.Key + 1}؛ الصنف غير متاح أو تغيرت وحدته.",
                        $"Line {kv.Key + 1} cannot be received; the item is unavailable or its unit changed."));
                decimal? last = await _purchases.GetLastPurchaseBasePriceAsync(
                    product.Id, _user.UserId ?? Guid.Empty);
                // `RequestLineIndex` ties the row to its ordered line; `PartialRequestNote` and
                // `remainingFor` rely on this link.
                var line = new Line(product, 0, selected, last) { RequestLineIndex = kv.Key,
                    TaxRate = _taxEnabled && product.IsTaxable
                    ? product.TaxRate ?? _defaultTax : 0m, Quantity = kv.Value };
                line.SetEntryBasis(_purchaseEntryInclusive);
                decimal factor = _purchaseEntryInclusive ? 1m + line.TaxRate / 100m : 1m;
                line.Price = draftLine.UnitPrice * factor;
                // Prorates the line discount to the loaded quantity, then applies the tax factor:
                // a discount of 12 on 4 units, receiving 3 at 15% inclusive, gives 12 × 3 / 4 ×
                // 1.15 = 10.35.
                line.Discount = decimal.Round(
                    draftLine.Discount * kv.Value / draftLine.Quantity * factor, 2,
                    MidpointRounding.AwayFromZero);
                _lines.Add(line);
            }
            if (edit)
            {
                // Edit mode clears `_requestId`, so saving the invoice does not count as receiving
                // this request, and the request's own notes are restored.
                _requestId = null;
                _editingRequestId = request.Id;
                _requestNumber = request.Number;
                _requestLines = [.. input.Lines];
                NotesBox.Text = input.Notes ?? "";
                Toast.Show(UiLanguage.T("حُمّل الطلب " + request.Number + " للتعديل.", "Request " + request.Number + " loaded for editing."), false);
            }
            else
            {
                // Receive mode keeps the request id for the invoice save and replaces the notes
                // with a receipt reference.
                _requestId = request.Id;
                _editingRequestId = null;
                _requestNumber = request.Number;
                _requestLines = [.. input.Lines];
                NotesBox.Text = "استلام طلب الشراء " + request.Number;
                // The toast says whether every remaining line was loaded or only the lines chosen
                // in the split dialog.
                Toast.Show(quantities.Count == receivable.Count
                    ? UiLanguage.T("حُمّل الطلب " + request.Number + "؛ أكمل الفاتورة ثم اضغط دفع.", "Request " + request.Number + " loaded; complete the invoice, then press Pay.")
                    : UiLanguage.T("حُمّلت الأصناف المختارة من الطلب " + request.Number + ".", "Selected items from request " + request.Number + " loaded."), false);
            }
            UpdateRequestButtons(); Refresh();
        }
    }
}
