/*
 * Completes a supplier purchase invoice and reports the last purchase price of a product, working
 * through one tracked `PosDbContext`. `CompleteAsync` checks the input and permissions, then opens
 * a serializable transaction and reloads the supplier, any linked purchase request, the products
 * and the financial accounts from the database before changing them. It prices each line, receives
 * the stock in base units, records movements, updates supplier and account balances with ledger
 * entries, and posts inventory cost per product. Everything is saved in a single
 * `SaveChangesAsync` before commit. Any failure rolls back and clears the change tracker.
 */
using System.Data;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Purchases;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Every method reads and writes through the injected context. `CompleteAsync` expects that context
/// to hold no pending edits for the entities it reloads.
/// </summary>
public sealed class PurchaseService(PosDbContext db) : IPurchaseService
{
    /// <summary>
    /// Returns the unit price from the newest purchase line for the product, converted to a
    /// base-unit cost. Returns null when the product has never been bought.
    /// </summary>
    public async Task<decimal?> GetLastPurchaseBasePriceAsync(Guid productId, Guid userId, CancellationToken cancellationToken = default)
    {
        var allowed = await PermissionQueries.HasPermissionAsync(db, userId, "sales.showLastPurchase", cancellationToken);
        // Holding either `sales.showLastPurchase` or `purchases.manage` is enough. Only when the
        // first is missing does the second become mandatory and throw.
        if (!allowed) await PermissionQueries.RequirePermissionAsync(db, userId, "purchases.manage", cancellationToken);
        // Deleted invoices and lines with zero or negative quantity are skipped. Ties on invoice
        // date are broken by line creation time and then by Id, so the result is deterministic.
        var line = await db.PurchaseInvoiceLines.AsNoTracking()
            .Where(x => x.ProductId == productId && !x.PurchaseInvoice.IsDeleted && x.Quantity > 0)
            .OrderByDescending(x => x.PurchaseInvoice.InvoiceDateUtc).ThenByDescending(x => x.CreatedAtUtc).ThenByDescending(x => x.Id)
            .Select(x => new { x.UnitPrice, x.UnitSnapshotJson })
            .FirstOrDefaultAsync(cancellationToken);
        if (line is null) return null;
        var snapshot = ProductUnitService.ReadSnapshot(line.UnitSnapshotJson, productId);
        // When the stored unit snapshot cannot be read, the raw price is returned as if it were
        // already per base unit.
        return snapshot?.BaseCostFromPurchase(line.UnitPrice) ?? line.UnitPrice;
    }

    /// <summary>
    /// The returned totals come from the saved invoice. PaidTotal equals the input amount, and
    /// DueTotal is GrandTotal minus that amount.
    /// </summary>
    public async Task<CompletedPurchase> CompleteAsync(PurchaseInput input, Guid userId, CancellationToken cancellationToken = default)
    {
        if (input.InternalMemo?.Length > 2000) throw new ArgumentException("بيان الفاتورة بحد أقصى2000حرف / Invoice memo exceeds 2000 characters");
        await PermissionQueries.RequirePermissionAsync(db, userId, "purchases.manage", cancellationToken);
        // A payment method is required, must be a defined enum value. Each
        // invoice therefore has one payment method and one account.
        if (input.PaymentMethod is not { } paymentMethod || !Enum.IsDefined(paymentMethod)) throw new InvalidOperationException("اختر طريقة الدفع قبل اعتماد المشتريات / Select a purchase payment method");
        // Access to the money account is checked early, before any loading, but only when there is
        // something to pay from it.
        if (input.PaidAmount > 0 && input.PaymentAccountId is { } requestedAccount) await EmployeeAccountAccess.RequireMoneyAccountAsync(db, userId, requestedAccount, cancellationToken);
        if (paymentMethod == PaymentMethod.Credit && (input.PaidAmount != 0 || input.PaymentAccountId is not null)) throw new InvalidOperationException("الشراء الآجل لا يتضمن مبلغًا مدفوعًا أو حساب دفع / Credit purchase must not include a payment");
        if (input.Lines.Count == 0) throw new ArgumentException("فاتورة المشتريات لا تحتوي أصنافًا.");
        if (input.Lines.Any(x => x.Quantity <= 0 || x.UnitPrice < 0 || x.DiscountAmount < 0)) throw new ArgumentException("تحقق من الكميات والأسعار والخصومات.");
        // Serializable isolation keeps the reloaded balances, quantities and request status stable
        // until commit, including the balances the account guard checks.
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        try
        {
            var supplier = await db.Suppliers.SingleOrDefaultAsync(x => x.Id == input.SupplierId && x.IsActive, cancellationToken)
                ?? throw new InvalidOperationException("المورد غير موجود أو غير فعال.");
            // The supplier is reloaded so that the cash-party check and the balance update use
            // database values, not a stale tracked copy.
            await RefreshAsync(supplier);
            var isCash = await CashPartyGuard.IsCashAsync(db, false, supplier, cancellationToken);
            if (isCash && paymentMethod == PaymentMethod.Credit) throw new InvalidOperationException("المورد النقدي الافتراضي لا يقبل الشراء الآجل / The system cash supplier cannot supply on credit");
            PurchaseRequest? requestedDocument = null;
            List<DraftLine>? requestedLines = null;
            if (input.RequestId is { } requestedId)
            {
                var requested = await db.PurchaseRequests.SingleOrDefaultAsync(x => x.Id == requestedId, cancellationToken)
                    ?? throw new InvalidOperationException("طلب الشراء غير موجود / Request not found");
                requestedDocument = requested;
                await RefreshAsync(requested);
                if (requested.Status != DraftStatus.Open)
                    throw new InvalidOperationException("طلب الشراء حُوّل أو أُلغي من قبل / Request already converted or cancelled");
                // An empty or null JSON array gives an empty list. An empty list then fails the
                // line-count match unless index mapping is used.
                requestedLines = JsonSerializer.Deserialize<List<DraftLine>>(requested.LinesJson) ?? [];
                if (input.RequestLineIndexes is { } indexes)
                {
                    // With a mapping, there must be one entry per invoice line and at least one
                    // line mapped. Every mapped index must be in range and name the same product.
                    // Null entries are extra lines that do not come from the request.
                    if (indexes.Count != input.Lines.Count || !indexes.Any(x => x.HasValue) || indexes.Zip(input.Lines).Any(x => x.First is { } i && (i < 0 || i >= requestedLines.Count || requestedLines[i].ProductId != x.Second.ProductId)))
                        throw new InvalidOperationException("أصناف الفاتورة لا تطابق طلب الشراء؛ أنشئ فاتورة عادية للأصناف المختلفة / Invoice items differ from the purchase request");
                }
                else if (requestedLines.Count != input.Lines.Count || requestedLines.Zip(input.Lines).Any(x => x.First.ProductId != x.Second.ProductId))
                    throw new InvalidOperationException("أصناف الفاتورة لا تطابق طلب الشراء؛ أنشئ فاتورة عادية للأصناف المختلفة / Invoice items differ from the purchase request");
            }
            var ids = input.Lines.Select(x => x.ProductId).Distinct().ToList();
            var products = await db.Products.Include(x => x.Unit).Where(x => ids.Contains(x.Id) && !x.IsDeleted).ToDictionaryAsync(x => x.Id, cancellationToken);
            // Duplicate product ids across lines are collapsed first. The count mismatch therefore
            // only catches products that are missing or deleted.
            if (products.Count != ids.Count) throw new InvalidOperationException("أحد الأصناف غير موجود.");
            foreach (var product in products.Values) await RefreshAsync(product);
            var refreshedAccounts = new HashSet<Guid>();
            // Quantities and costs are captured after the reload and before any line changes them.
            // The per-product cost ledger needs these starting values.
            var before = products.Values.ToDictionary(x => x.Id, x => (x.CurrentQuantity, x.Cost));
            var taxEnabled = await db.AppSettings.Where(x => x.Key == "Tax.Enabled").Select(x => x.Value).SingleOrDefaultAsync(cancellationToken);
            // Tax applies when the setting is missing, unparsable or true. Only an explicit false
            // turns it off.
            var priceIncludesTax = !bool.TryParse(taxEnabled, out var enabled) || enabled;
            // Falls back to 15 when the default rate setting is missing or not a number.
            var defaultTax = decimal.TryParse(await db.AppSettings.Where(x => x.Key == "Tax.DefaultRate").Select(x => x.Value).SingleOrDefaultAsync(cancellationToken), out var rate) ? rate : 15m;
            // The invoice number is drawn inside the transaction, so the sequence read is covered
            // by the same serializable isolation.
            var invoice = new PurchaseInvoice { InvoiceNumber = await NextNumber(cancellationToken), SupplierInvoiceNumber = input.SupplierInvoiceNumber?.Trim(), SupplierId = input.SupplierId, Notes = input.Notes, InternalMemo = string.IsNullOrWhiteSpace(input.InternalMemo) ? null : input.InternalMemo.Trim(), CreatedById = userId };
            var calculations = new List<InvoiceLineCalculation>();
            // The order of precedence is the caller's value, then the setting, then 100 when the
            // setting is missing or unparsable.
            var purchaseVatPercent = input.VatRecoveryPercent ?? (decimal.TryParse(await db.AppSettings.Where(x => x.Key == "Purchases.InputVatRecoveryPercent").Select(x => x.Value).SingleOrDefaultAsync(cancellationToken), out var configuredPurchaseVat) ? configuredPurchaseVat : 100m);
            if (purchaseVatPercent < 0 || purchaseVatPercent > 100) throw new ArgumentException("نسبة خصم المدخلات من0إلى100 / VAT recovery percentage must be 0–100");
            invoice.SupplierVatSnapshot = TaxPolicy.ValidVat(supplier.TaxNumber) ? supplier.TaxNumber.Trim() : "";
            // A supplier without a valid VAT number forces recovery to 0 whenever tax applies and
            // any product is taxable. This overrides even a percentage the caller supplied.
            if (invoice.SupplierVatSnapshot.Length == 0 && priceIncludesTax && products.Values.Any(p => p.IsTaxable)) purchaseVatPercent = 0;
            invoice.VatRecoveryPercent = purchaseVatPercent;
            invoice.InputPricesIncludeTax = input.PricesIncludeTax;
            var requestLineIndex = 0;
            foreach (var line in input.Lines)
            {
                var product = products[line.ProductId];
                var warehouseId = await EmployeeWarehouseScope.ResolveAsync(db, userId, line.WarehouseId, cancellationToken);
                var posting = await db.Warehouses.AsNoTracking().AnyAsync(x => x.Id == warehouseId && x.IsActive, cancellationToken);
                if (!posting) throw new InvalidOperationException("مستودع الشراء غير فعال أو غير موجود / Purchase warehouse is missing or inactive");
                // With no unit chosen, the product's own unit is used with factor 1, so the
                // quantity is already in base units.
                var unit = line.UnitId is null
                    ? new ProductUnitSnapshot(product.Id, product.UnitId, product.Unit.NameAr, product.Unit.StandardCode, 1m) { ProductCode = product.ProductNumber }
                    : await new ProductUnitService(db).ResolveAsync(product, line.UnitId, cancellationToken);
                // Rejects the line when the caller's expected factor differs from the factor the
                // unit has now.
                ProductUnitService.RequireCurrentFactor(line.ExpectedUnitFactor, unit);
                if (requestedLines is not null)
                {
                    // `requestLineIndex` counts invoice lines. Without a mapping it is also the
                    // request line index. With a mapping it selects that line's mapped request
                    // index, which can be null for an unmapped line.
                    var sourceIndex = input.RequestLineIndexes is null ? requestLineIndex : input.RequestLineIndexes[requestLineIndex];
                    if (sourceIndex is { } mappedIndex) ProductUnitService.RequireDraftUnit(product, requestedLines[mappedIndex].UnitSnapshot, unit);
                }
                requestLineIndex++;
                var baseQuantity = unit?.ToBaseQuantity(line.Quantity) ?? line.Quantity;
                // Example: a taxable product with no own rate, while tax applies, uses
                // `defaultTax` (15 unless configured). Non-taxable products, or tax turned off,
                // get rate 0.
                var rateForLine = priceIncludesTax && product.IsTaxable ? product.TaxRate ?? defaultTax : 0m;
                var pricing = PurchasePricing.Calculate(line.Quantity, line.UnitPrice, line.DiscountAmount, rateForLine, input.PricesIncludeTax ?? false, purchaseVatPercent);
                var itemTotal = pricing.Calculation;
                calculations.Add(itemTotal);
                // `PurchasePrice` is stored per base unit. When the same product appears on
                // several lines, the last line's cost wins.
                var itemCost = unit?.BaseCostFromPurchase(pricing.UnitPrice) ?? pricing.UnitPrice;
                var invoiceLine = new PurchaseInvoiceLine { WarehouseId = warehouseId, ProductId = product.Id, ProductName = product.NameAr, Quantity = line.Quantity, UnitPrice = pricing.UnitPrice, RecoverableTaxAmount = pricing.RecoverableTax, InventoryCostAmount = pricing.InventoryCost, DiscountAmount = itemTotal.Discount, TaxRate = rateForLine, TaxAmount = itemTotal.Tax, LineTotal = itemTotal.Total, UnitSnapshotJson = unit is null ? null : JsonSerializer.Serialize(unit), CreatedById = userId };
                invoice.Lines.Add(invoiceLine);
                // Stock is received in base units at a unit cost derived from the line's net
                // inventory cost. The result is stored on the line as its serial numbers JSON.
                var received = await new SerialInventoryService(db).ReceiveAsync(product, warehouseId, baseQuantity, line.SerialNumbers, invoice.Id, invoiceLine.Id, PurchaseUnitCost.FromNetAmount(pricing.InventoryCost, baseQuantity), userId, cancellationToken);
                invoiceLine.SerialNumbersJson = received;
                var quantityBefore = product.CurrentQuantity;
                product.CurrentQuantity += baseQuantity;
                product.PurchasePrice = itemCost;
                product.CostSourcePurchaseLineId = invoiceLine.Id;
                product.UpdatedById = userId;
                // One movement per line records the running balance. Two lines for the same
                // product chain their before and after values.
                db.InventoryMovements.Add(new InventoryMovement { PostingWarehouseId = warehouseId, ProductId = product.Id, Type = InventoryMovementType.Purchase, QuantityChange = baseQuantity, BalanceBefore = quantityBefore, BalanceAfter = product.CurrentQuantity, ReferenceType = "PurchaseInvoice", ReferenceId = invoice.Id, CreatedById = userId });
            }
            var t = InvoiceCalculator.CalculateInvoice(calculations);
            // The paid amount is only validated here, once all lines are totalled, and must lie
            // between 0 and the grand total.
            if (input.PaidAmount < 0 || input.PaidAmount > t.GrandTotal) throw new InvalidOperationException("المبلغ المدفوع غير صحيح.");
            if (input.PaidAmount > 0 && input.PaymentAccountId is null) throw new InvalidOperationException("اختر حساب الدفع.");
            invoice.Subtotal = t.Subtotal; invoice.DiscountTotal = t.DiscountTotal; invoice.TaxTotal = t.TaxTotal; invoice.GrandTotal = t.GrandTotal;
            invoice.PaidTotal = input.PaidAmount; invoice.DueTotal = t.GrandTotal - input.PaidAmount;
            db.PurchaseInvoices.Add(invoice);
            // The system cash supplier must be paid in full. Throwing here discards the invoice
            // added just above through the rollback and tracker clear.
            if (isCash && invoice.DueTotal > 0) throw new InvalidOperationException("المورد النقدي الافتراضي يتطلب سداد كامل الفاتورة / The system cash supplier requires full payment");
            // Any unpaid remainder needs the `purchases.credit` permission, whatever payment
            // method was chosen.
            if (invoice.DueTotal > 0 && !await PermissionQueries.HasPermissionAsync(db, userId, "purchases.credit", cancellationToken)) throw new UnauthorizedAccessException("الشراء بالآجل يتطلب صلاحية «الشراء بالآجل من الموردين». / Buying on credit needs the credit purchases permission.");
            var remainder = false;
            // Only a mapped, partial conversion can leave a remainder on the request. Each mapped
            // request index is paired with the quantity bought against it.
            if (requestedDocument is not null && input.RequestLineIndexes is not null)
            {
                remainder = await new DraftDocumentService(db).KeepPurchaseRemainderAsync(requestedDocument, requestedLines!, input.RequestLineIndexes.Zip(input.Lines).Where(x => x.First.HasValue).Select(x => (x.First!.Value, x.Second.Quantity)).ToArray(), invoice.InvoiceNumber, userId, cancellationToken);
            }
            // A request is marked converted when everything was taken, or when no mapping was
            // given.
            if (requestedDocument is not null && !remainder)
            {
                requestedDocument.Status = DraftStatus.Converted;
                requestedDocument.ConvertedPurchaseId = invoice.Id;
                requestedDocument.ConvertedAtUtc = DateTime.UtcNow;
                requestedDocument.UpdatedById = userId;
            }
            if (invoice.DueTotal > 0) { supplier.CurrentBalance += invoice.DueTotal; supplier.UpdatedById = userId; }
            // A non-credit method with nothing paid is rejected here. The balance changes already
            // applied above are rolled back with everything else.
            if (paymentMethod != PaymentMethod.Credit && input.PaidAmount <= 0) throw new InvalidOperationException("أدخل المبلغ المدفوع أو اختر الشراء بالآجل / Enter a paid amount or select credit");
            if (input.PaidAmount > 0)
            {
                // Cash maps to Cash accounts and BankTransfer to Bank accounts. Every other method
                // that reaches this point maps to Wallet.
                var expected = paymentMethod == PaymentMethod.Cash ? AccountType.Cash : paymentMethod == PaymentMethod.Transfer ? AccountType.Bank : AccountType.Wallet;
                var account = await db.FinancialAccounts.SingleOrDefaultAsync(x => x.Id == input.PaymentAccountId && x.IsActive && !x.IsDeleted && x.Type == expected, cancellationToken) ?? throw new InvalidOperationException("حساب الدفع لا يطابق الطريقة / Payment account does not match the method");
                // The account is reloaded before the availability check, so the guard sees the
                // database balance.
                await RefreshAccountOnceAsync(account);
                await CashGuard.RequireAvailableAsync(db, account, input.PaidAmount, cancellationToken);
                await AddEntry(account, -input.PaidAmount, FinancialEntryType.PurchasePayment);
            }
            var payable = await AccountAsync("5201");
            // The sum uses each line's inventory cost, or its total minus tax when no inventory
            // cost is set.
            await AddEntry(payable, invoice.Lines.Sum(x => x.InventoryCostAmount ?? x.LineTotal - x.TaxAmount), FinancialEntryType.Adjustment);
            // Falls back to the full line tax when no recoverable amount is stored. The entry is
            // skipped when the total is zero.
            var recoverableTax = invoice.Lines.Sum(x => x.RecoverableTaxAmount ?? x.TaxAmount);
            if (recoverableTax != 0)
            {
                var vat = await AccountAsync("VAT-IN");
                await AddEntry(vat, recoverableTax, FinancialEntryType.Adjustment);
            }
            // The unpaid remainder is posted as a negative amount to the account numbered 2101. It
            // mirrors the increase to the supplier balance.
            if (invoice.DueTotal != 0)
            {
                var accounts = await AccountAsync("2101");
                await AddEntry(accounts, -invoice.DueTotal, FinancialEntryType.Adjustment);
            }
            // Cost is posted once per product, not once per line. Its quantity is the total base
            // quantity received across all of that product's lines, and its amount is their summed
            // inventory cost.
            foreach (var group in invoice.Lines.GroupBy(x => x.ProductId))
            {
                var product = products[group.Key];
                var row = before[group.Key];
                await new InventoryCostLedger(db).ReceiveAsync(product, row.CurrentQuantity, row.Cost, product.CurrentQuantity - row.CurrentQuantity,
                    group.Sum(x => x.InventoryCostAmount ?? x.LineTotal - x.TaxAmount), InventoryCostEventKind.Purchase, "PurchaseInvoice", invoice.Id, userId, cancellationToken, invoice.InvoiceNumber);
            }
            // A single save writes the invoice, lines, movements, balances and entries together,
            // before the commit.
            await db.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return new CompletedPurchase(invoice.Id, invoice.InvoiceNumber, invoice.GrandTotal, invoice.PaidTotal, invoice.DueTotal);

            // Each account is reloaded only once. After its first entry it is Modified, and a
            // second refresh would throw on the pending change.
            async Task RefreshAccountOnceAsync(FinancialAccount account)
            {
                if (refreshedAccounts.Add(account.Id)) await RefreshAsync(account);
            }

            // Entries with a zero amount are skipped. Otherwise the balance is changed in memory,
            // and an entry records the balance before and after, referencing this invoice.
            async Task AddEntry(FinancialAccount account, decimal amount, FinancialEntryType type)
            {
                if (amount == 0) return;
                await RefreshAccountOnceAsync(account);
                var balanceBefore = account.Balance;
                account.Balance += amount; account.UpdatedById = userId;
                db.AccountEntries.Add(new AccountEntry { Account = account, Type = type, Amount = amount, BalanceBefore = balanceBefore, BalanceAfter = account.Balance, ReferenceType = "PurchaseInvoice", ReferenceId = invoice.Id, Description = "فاتورة مشتريات " + invoice.InvoiceNumber, CreatedById = userId });
            }
        }
        catch (Exception ex)
        {
            // Rollback and tracker clearing keep the half-built invoice and changed balances out
            // of any later save on this context.
            await transaction.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();
            // Rethrows the original exception with its stack trace intact.
            ExceptionDispatchInfo.Capture(ex).Throw();
            throw;
        }

        // The entity must be Unchanged, so unsaved edits are never silently overwritten. After the
        // reload, a Detached entry means the row no longer exists.
        async Task RefreshAsync<TEntity>(TEntity entity) where TEntity : class
        {
            var entry = db.Entry(entity);
            if (entry.State != EntityState.Unchanged) throw new InvalidOperationException("احفظ التعديلات المعلقة قبل اعتماد المشتريات / Save pending edits before completing a purchase");
            await entry.ReloadAsync(cancellationToken);
            if (entry.State == EntityState.Detached) throw new InvalidOperationException("تغيرت بيانات المشتريات؛ أعد فتح الفاتورة / Purchase data changed; reopen the invoice");
        }

        // Throws unless exactly one active, non-deleted account has this number.
        Task<FinancialAccount> AccountAsync(string number) => db.FinancialAccounts.SingleAsync(x => x.Number == number && x.IsActive && !x.IsDeleted, cancellationToken);
    }
    /// <summary>
    /// The next invoice number is taken from all purchase invoice numbers, including rows the
    /// context's query filters would otherwise hide, so those numbers are not issued again.
    /// </summary>
    private async Task<string> NextNumber(CancellationToken ct) => await SequentialDocumentNumbers.NextAsync(db, "PurchaseInvoice", "", db.PurchaseInvoices.IgnoreQueryFilters().Select(x => x.InvoiceNumber), ct);
}
