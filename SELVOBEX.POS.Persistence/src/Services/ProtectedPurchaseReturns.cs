/*
 * Records a supplier return against one purchase invoice inside a serializable transaction.
 * AppliesAsync decides whether an invoice uses this path. CreateAsync checks permission and
 * reason, loads the invoice with the snapshots of its earlier returns, and then handles each
 * changed line: it validates quantity and serials, removes stock at cost, and records per-line
 * deltas. It then splits the grand total into a due reduction and a refund, and posts balances
 * through the local ApplyAsync. Finally it saves the snapshots and receipt JSON and commits; any
 * exception rolls back, clears tracked changes and rethrows.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Purchases;
namespace SELVOBEX.POS.Persistence.Services;
internal sealed class ProtectedPurchaseReturns(PosDbContext db)
{
    /// <summary>
    /// True for tax-inclusive prices with nonzero tax, partial VAT recovery, or any serial-bearing
    /// or serial-tracking line. It is also true whenever return records already exist for the
    /// invoice, so an invoice once returned here keeps coming here.
    /// </summary>
    internal async Task<bool> AppliesAsync(Guid invoiceId) => await db.PurchaseInvoices.Where(x => x.Id == invoiceId).AnyAsync(x => x.InputPricesIncludeTax == true && x.TaxTotal != 0 || x.VatRecoveryPercent != null && x.VatRecoveryPercent != 100m || x.Lines.Any(l => l.SerialNumbersJson != null || db.Products.Any(p => p.Id == l.ProductId && p.TracksSerialNumbers))) || await db.PurchaseReturnRecords.AnyAsync(x => x.PurchaseInvoiceId == invoiceId);
    /// <summary>
    /// Two decimals with midpoints away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Money(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
    internal async Task CreateAsync(Guid invoiceId, IReadOnlyList<DocumentChange> changes, string reason, Guid actor, Guid? refundAccountId)
    {
        // Runs before the transaction opens, so a refusal throws without reaching the rollback
        // block.
        await PermissionQueries.RequirePermissionAsync(db, actor, "purchases.return");
        if (string.IsNullOrWhiteSpace(reason) || reason.Length > 500) { throw new ArgumentException("اكتب سبب المرتجع بحد أقصى500حرف / Return reason is required, max 500 characters"); }
        await using var transaction = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        try
        {
            var invoice = await db.PurchaseInvoices.Include(x => x.Lines).Include(x => x.Supplier).SingleAsync(x => x.Id == invoiceId);
            // There must be exactly one change per invoice line, with no duplicate or foreign line
            // ids; untouched lines are sent with quantity zero and skipped below. For example, a
            // three-line invoice needs three changes.
            if (changes.Count != invoice.Lines.Count || changes.Select(x => x.LineId).Distinct().Count() != changes.Count || changes.Any(x => !invoice.Lines.Any(l => l.Id == x.LineId))) { throw new ArgumentException("أسطر المرتجع لا تطابق أصل الفاتورة / Return lines do not match original invoice"); }
            var records = await db.PurchaseReturnRecords.Where(x => x.PurchaseInvoiceId == invoiceId).ToListAsync();
            // Each stored snapshot holds the delta of its own return, so summing them per line
            // gives what has already been returned.
            var existing = records.SelectMany(x => System.Text.Json.JsonSerializer.Deserialize<List<PurchaseReturnLineSnapshot>>(x.LinesJson) ?? []).ToArray();
            var allowNegative = await db.AppSettings.AnyAsync(x => x.Key == "Inventory.AllowNegativeStock" && x.Value.ToLower() == "true");
            long next = await db.DocumentSequences.Where(x => x.Name == "ProtectedPurchaseReturn").Select(x => (long?)x.CurrentValue).SingleOrDefaultAsync() ?? 0;
            // Existing record numbers, including rows hidden by query filters, are passed
            // alongside the stored sequence value, which defaults to 0 when absent.
            string number = await SequentialDocumentNumbers.NextAsync(db, "PurchaseReturn", "R-", db.PurchaseReturnRecords.IgnoreQueryFilters().Select(x => x.Number), default, next);
            var record = new PurchaseReturnRecord { PurchaseInvoiceId = invoiceId, Number = number, Reason = reason.Trim(), CreatedById = actor };
            var snapshots = new List<PurchaseReturnLineSnapshot>(); var documentLines = new List<DocumentLine>();
            foreach (var change in changes.Where(x => x.Quantity != 0))
            {
                var source = invoice.Lines.Single(x => x.Id == change.LineId);
                decimal quantity = change.Quantity;
                var previous = existing.Where(x => x.SourceLineId == source.Id).ToArray();
                // Summed in source-line units, the same units as source.Quantity in the check
                // below.
                decimal previousBase = previous.Sum(x => x.Quantity);
                var product = await db.Products.SingleAsync(x => x.Id == source.ProductId);
                var sourceUnit = ProductUnitService.ReadSnapshot(source.UnitSnapshotJson, product.Id);
                decimal unitFactor = sourceUnit?.BaseFactor ?? 1m;
                decimal? latestReturnedSourceQuantity = null;
                // For serial lines, SerialQuantity.Return replaces the requested quantity and may
                // supply the base quantity, which then takes precedence at the next assignment.
                if (product.TracksSerialNumbers || source.SerialNumbersJson != null) { (quantity, latestReturnedSourceQuantity) = SerialQuantity.Return(source.Quantity, previousBase, quantity, unitFactor); }
                // With 10 bought and 4 already returned, a request for 7 throws and a request for
                // 6 passes.
                if (quantity <= 0 || quantity > source.Quantity - previousBase) { throw new InvalidOperationException("كمية المرتجع تتجاوز المتبقي من أصل الفاتورة / Return exceeds original remaining quantity"); }
                // Precedence for the base quantity is the serial result, then the unit-snapshot
                // conversion, and finally the quantity itself.
                decimal baseQuantity = latestReturnedSourceQuantity ?? sourceUnit?.BaseQuantityForReturn(source.Quantity, previousBase, quantity) ?? quantity;
                Guid warehouse = source.WarehouseId ?? Warehouse.MainId;
                string[] serials = (change.SerialNumbers ?? []).Select(SerialNumber.Normalize).ToArray();
                // Duplicates are checked after normalization, so two spellings of the same number
                // are caught.
                if (serials.Distinct().Count() != serials.Length) { throw new ArgumentException("رقم الجهاز مكرر / Duplicate device"); }
                var previousSerials = SerialNumber.Read(source.SerialNumbersJson).Select(SerialNumber.Normalize).ToHashSet();
                decimal unassignedReturn = 0;
                var selectedSerials = new List<ProductSerial>();
                if (product.TracksSerialNumbers || source.SerialNumbersJson != null)
                {
                    // Serial lines need a whole base quantity and no more serials than units.
                    if (baseQuantity != decimal.Truncate(baseQuantity) || serials.Length > baseQuantity) { throw new ArgumentException("عدد الأجهزة المرتجعة غير صحيح / Invalid returned device count"); }
                    if (serials.Length > 0) { await PermissionQueries.RequirePermissionAsync(db, actor, "products.serial.manage"); }
                    foreach (var serialNumber in serials)
                    {
                        string normalized = serialNumber;
                        var serial = await db.ProductSerials.SingleOrDefaultAsync(x => x.NormalizedNumber == normalized);
                        // The serial must exist, match the product and warehouse, and be in stock.
                        // If it is tied to a purchase line, that line must be this source line.
                        if (serial == null || serial.ProductId != product.Id || serial.WarehouseId != warehouse || serial.State != ProductSerialState.Available || serial.PurchaseLineId is { } serialPurchaseLineId && serialPurchaseLineId != source.Id) { throw new InvalidOperationException("الجهاز غير متاح أو لا يخص مصدر الشراء المحدد: " + serialNumber); }
                        // Serials not recorded on the source line count as unassigned.
                        if (!previousSerials.Contains(serialNumber)) { unassignedReturn++; }
                        selectedSerials.Add(serial);
                    }
                    unassignedReturn += baseQuantity - serials.Length;
                    // Units with no serial also count as unassigned. With 10 base units bought, 6
                    // serials recorded and 1 earlier unassigned unit, at most 3 may be unassigned
                    // now.
                    if (unassignedReturn > source.Quantity * unitFactor - previousSerials.Count - previous.Sum(x => x.UnassignedOriginQuantity)) { throw new InvalidOperationException("اختر الأجهزة المسجلة من أصل الشراء / Select the original purchased devices"); }
                    var placeholders = await db.ProductSerials.Where(x => x.ProductId == product.Id && x.WarehouseId == warehouse && x.State == ProductSerialState.Available).ToListAsync();
                    // Database rows are merged with tracked entities and deduplicated by id before
                    // counting the in-stock ones.
                    int selectablePlaceholders = placeholders.Concat(db.ProductSerials.Local.Where(x => x.ProductId == product.Id && x.WarehouseId == warehouse)).DistinctBy(x => x.Id).Count(x => x.State == ProductSerialState.Available);
                    // Units returned without a chosen serial must fit within physical stock minus
                    // selectable serials. With physical 8, 5 in-stock serials and 4 returned with
                    // 1 selected, 3 ≤ 3 passes.
                    if (baseQuantity - selectedSerials.Count > new SerialInventoryService(db).PhysicalQuantity(product.Id, warehouse) - selectablePlaceholders) { throw new InvalidOperationException("الكمية غير المسجلة لا تكفي؛ اختر أرقام الأجهزة / Unregistered stock is insufficient"); }
                    foreach (var serial in selectedSerials)
                    {
                        // Selected serials leave stock by being written off, and each one gets an
                        // event pointing at the return record and source line.
                        serial.State = ProductSerialState.WrittenOff; serial.UpdatedById = actor;
                        db.ProductSerialEvents.Add(new ProductSerialEvent { SerialId = serial.Id, ProductId = product.Id, WarehouseId = warehouse, Kind = "PurchaseReturn", ReferenceId = record.Id, ReferenceLineId = source.Id, AcquisitionCost = serial.AcquisitionCost, CreatedById = actor });
                    }
                }
                else if (serials.Length > 0) { throw new ArgumentException("الصنف غير متتبع / Item is not serial tracked"); }
                // Amounts are computed on the cumulative fraction returned, minus earlier deltas,
                // so rounding never drifts. For a net of 100 over 3 units returned one at a time,
                // the steps give 33.33, then 66.67-33.33=33.34, then 100-66.67=33.33, which totals
                // exactly 100.
                decimal factor = (previousBase + quantity) / source.Quantity;
                decimal net = Money((source.LineTotal - source.TaxAmount) * factor) - previous.Sum(x => x.Net);
                decimal tax = Money(source.TaxAmount * factor) - previous.Sum(x => x.Tax);
                decimal discount = Money(source.DiscountAmount * factor) - previous.Sum(x => x.Discount);
                // The full tax counts when no recovery percent is set or it is 100. Otherwise the
                // line's stored recoverable amount is used, or failing that, tax×percent/100
                // rounded.
                decimal recoverable = !invoice.VatRecoveryPercent.HasValue || invoice.VatRecoveryPercent.Value == 100m ? source.TaxAmount : source.RecoverableTaxAmount ?? Money(source.TaxAmount * invoice.VatRecoveryPercent.Value / 100m);
                decimal recoverableTax = Money(recoverable * factor) - previous.Sum(x => x.RecoverableTax);
                // Stock leaves at net plus the non-recoverable part of the tax.
                decimal cost = net + tax - recoverableTax;
                // This compares product-wide quantity, not warehouse stock, and is skipped when
                // negative stock is allowed.
                if (!allowNegative && product.CurrentQuantity < baseQuantity) { throw new InvalidOperationException("المخزون لا يكفي للمرتجع / Insufficient stock for the supplier return"); }
                // Values from before the decrement feed both the cost ledger and the movement's
                // BalanceBefore.
                decimal previousQuantity = product.CurrentQuantity, previousCost = product.Cost;
                product.CurrentQuantity -= baseQuantity; product.UpdatedById = actor;
                await new InventoryCostLedger(db).CorrectAsync(product, previousQuantity, previousCost, -baseQuantity, -cost, InventoryCostEventKind.PurchaseReturn, "PurchaseReturn", record.Id, actor, record.Number + " — " + reason);
                db.InventoryMovements.Add(new InventoryMovement { ProductId = product.Id, PostingWarehouseId = warehouse, AllowNegativeWarehouseStock = allowNegative, Type = InventoryMovementType.PurchaseReturn, QuantityChange = -baseQuantity, BalanceBefore = previousQuantity, BalanceAfter = product.CurrentQuantity, ReferenceType = "PurchaseReturn", ReferenceId = record.Id, Notes = reason, CreatedById = actor });
                // Serial numbers are kept only for serial lines and are null otherwise.
                var returnedSerials = product.TracksSerialNumbers || source.SerialNumbersJson != null ? selectedSerials.Select(x => x.Number).ToArray() : null;
                // These deltas are what later returns read back through LinesJson.
                snapshots.Add(new PurchaseReturnLineSnapshot(source.Id, quantity, baseQuantity, net, tax, discount, recoverableTax, cost, unassignedReturn, returnedSerials));
                documentLines.Add(new DocumentLine(source.Id, source.ProductName, quantity, source.UnitPrice, discount, source.TaxRate, tax, net + tax) { UnitSnapshot = sourceUnit, SerialNumbers = returnedSerials });
            }
            // A change set whose quantities are all zero produces no snapshots and is refused
            // here.
            if (snapshots.Count == 0) { throw new ArgumentException("اختر كمية مرتجعة / Select return quantities"); }
            record.NetTotal = snapshots.Sum(x => x.Net); record.TaxTotal = snapshots.Sum(x => x.Tax); record.InventoryCostTotal = snapshots.Sum(x => x.InventoryCost); record.RecoverableTaxTotal = snapshots.Sum(x => x.RecoverableTax); record.GrandTotal = record.NetTotal + record.TaxTotal;
            decimal due = Math.Max(0, invoice.Supplier.CurrentBalance), remaining = invoice.DueTotal - records.Sum(x => x.DueReduction);
            // The due reduction is the smallest of the grand total, the supplier's positive
            // balance, and the invoice due left after earlier reductions and settlement
            // allocations, floored at 0. With grand 500, balance 300, remaining 400 and 150
            // allocated: min(500, 300, 250) = 250, leaving a refund of 250.
            record.DueReduction = Math.Min(record.GrandTotal, Math.Min(due, Math.Max(0, remaining - await SettlementAllocationPolicy.AllocatedAsync(db, true, invoice.Id))));
            record.RefundTotal = record.GrandTotal - record.DueReduction;
            invoice.Supplier.CurrentBalance -= record.DueReduction; invoice.Supplier.UpdatedById = actor;
            if (record.RefundTotal > 0)
            {
                // Without an explicit account, this takes the first cash, bank or wallet entry
                // with a negative amount posted for this invoice. Either way, the account must be
                // active, not deleted and of one of those types.
                Guid? accountId = refundAccountId ?? await db.AccountEntries.Where(x => x.ReferenceType == "PurchaseInvoice" && x.ReferenceId == invoiceId && x.Amount < 0 && (x.Account.Type == FinancialAccountType.Cash || x.Account.Type == FinancialAccountType.Bank || x.Account.Type == FinancialAccountType.Wallet)).Select(x => (Guid?)x.AccountId).FirstOrDefaultAsync();
                var account = await db.FinancialAccounts.SingleOrDefaultAsync(x => x.Id == accountId && x.IsActive && !x.IsDeleted && (x.Type == FinancialAccountType.Cash || x.Type == FinancialAccountType.Bank || x.Type == FinancialAccountType.Wallet)) ?? throw new InvalidOperationException("اختر حساب استرداد فعالًا / Select an active refund account");
                record.RefundAccountId = account.Id; await ApplyAsync(account, record.RefundTotal, FinancialEntryType.Receipt);
            }
            // Accounts are looked up by fixed numbers, and SingleAsync throws if one is missing or
            // duplicated. This account gains the due reduction; the next two lose the inventory
            // cost and the recoverable tax.
            var debt = await db.FinancialAccounts.SingleAsync(x => x.Number == "2101");
            await ApplyAsync(debt, record.DueReduction);
            var inventory = await db.FinancialAccounts.SingleAsync(x => x.Number == "5201");
            await ApplyAsync(inventory, -record.InventoryCostTotal);
            var vat = await db.FinancialAccounts.SingleAsync(x => x.Number == "VAT-IN");
            await ApplyAsync(vat, -record.RecoverableTaxTotal);
            // The receipt subtotal adds the discount back onto the net.
            var detailsPayload = new DocumentDetails(new DocumentSummary(record.Id, true, record.Number, DateTime.UtcNow, invoice.Supplier.Name, record.GrandTotal, record.RefundTotal, record.DueReduction), documentLines, "مرجع الشراء: " + invoice.InvoiceNumber + "\n" + reason, record.NetTotal + snapshots.Sum(x => x.Discount), snapshots.Sum(x => x.Discount), record.TaxTotal, invoice.SupplierInvoiceNumber);
            record.LinesJson = JsonSerializer.Serialize(snapshots);
            record.ReceiptJson = JsonSerializer.Serialize(detailsPayload);
            db.PurchaseReturnRecords.Add(record);
            // Nothing is written before this point; SaveChanges flushes every tracked change and
            // the commit makes it permanent.
            await db.SaveChangesAsync(); await transaction.CommitAsync();

            // Captures record, invoice and actor, so it is only usable after the record is built.
            // It moves the balance and logs an entry with before and after values, and zero
            // amounts post nothing.
            async Task ApplyAsync(FinancialAccount account, decimal amount, FinancialEntryType type = FinancialEntryType.Adjustment)
            {
                if (amount == 0) { return; }
                decimal before = account.Balance; account.Balance += amount;
                account.UpdatedById = actor;
                db.AccountEntries.Add(new AccountEntry { Account = account, Type = type, Amount = amount, BalanceBefore = before, BalanceAfter = account.Balance, ReferenceType = "PurchaseReturn", ReferenceId = record.Id, Description = record.Number + " — " + invoice.InvoiceNumber, CreatedById = actor });
                await Task.CompletedTask;
            }
        }
        catch (Exception exception)
        {
            // Clearing the tracker drops the changed products, serials, accounts and supplier, so
            // the context can be reused after the rollback. The rethrow keeps the original stack
            // trace.
            await transaction.RollbackAsync(); db.ChangeTracker.Clear();
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }
}
