/*
 * Deletes a saved sales or purchase invoice by reversing its stock, cost, party balance, payment
 * and ledger effects inside one serializable transaction. EditAsync first runs permission and
 * blocking checks, and hands purchase returns to ProtectedPurchaseReturns. It then recomputes
 * every line from the caller's changes and applies the differences to products, the invoice
 * header, the customer or supplier, and the posted accounts. A revision, a soft-delete and an
 * audit log are saved in one SaveChangesAsync. On any exception the transaction is rolled back,
 * the change tracker is cleared, and the original exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Auditing;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Application.Abstractions;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class DocumentService : IDocumentService
{
    public async Task EditAsync(Guid id, bool isReturn, string reason, bool deleting, bool purchase, IReadOnlyList<DocumentChange> changes, Guid? refundAccountId)
    {
        // The choice depends first on deleting, then on purchase, and then on isReturn for
        // purchases. For example, deleting=false with purchase=true and isReturn=true gives
        // "purchases.return".
        string permission = deleting ? purchase ? "purchases.delete" : "sales.delete" : purchase ? isReturn ? "purchases.return" : "purchases.edit" : "sales.edit";
        // The permission is checked twice: once against the current user and once against the
        // grants stored for the user id. UserId must be non-null here because the ! operator only
        // asserts it.
        Require(permission);
        await db.RequirePermissionAsync(user.UserId!.Value, permission);
        // Only deletions and returns get past this point. Saved invoices are never edited in
        // place.
        if (!deleting && !isReturn) throw new InvalidOperationException("الفاتورة المحفوظة لا تُعدَّل؛ صحّحها بمرتجع. / A saved invoice is not edited; correct it with a return.");
        // These sales-only guards refuse the direct path when the invoice has installment,
        // card-fee, serialized-device or fiscal history, or when the fiscal mode setting is
        // "Phase2". Each such case throws so that the linked correction flow is used instead.
        if (!purchase && await db.InstallmentReceivables.AnyAsync(x => x.InvoiceId == id)) throw new InvalidOperationException("استخدم مرتجع التقسيط لحفظ سجل المزود / Use an installment refund to preserve the provider history");
        if (!purchase && await db.CardFeeCharges.AnyAsync(f => f.DocumentType == "SalesInvoice" && f.DocumentId == id)) throw new InvalidOperationException("للفاتورة رسوم شبكة مثبتة؛ صححها بمرتجع أو إشعار مرتبط لحفظ المصروف والتحصيل / This invoice has processing fees; use a linked correction to preserve the fee and settlement history");
        if (!purchase && await db.AppSettings.AnyAsync(x => x.Key == "Fiscal.Mode" && x.Value == "Phase2")) throw new InvalidOperationException("الربط الضريبي مفعل؛ لا تعدل مبيعات محفوظة مباشرة. استخدم مستند تصحيح مرتبطًا. / Tax integration is active; use linked corrections, not direct sales edits.");
        if (!purchase && await db.SalesInvoiceLines.AnyAsync(x => x.SalesInvoiceId == id && x.SerialNumbersJson != null)) throw new InvalidOperationException("فاتورة الأجهزة تحفظ أصلها؛ استخدم مرتجعًا مرتبطًا وفاتورة جديدة / Use a linked return and a new invoice for serialized devices");
        if (!purchase && isReturn) throw new InvalidOperationException("استخدم تعديل فاتورة البيع.");
        // A blank or whitespace-only reason is rejected for every path, including the purchase
        // returns that are delegated below.
        if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("اكتب سبب التعديل أو المرتجع.");
        // Issued fiscal documents, credit or debit notes, or any loyalty points earned or redeemed
        // all block a sales deletion.
        if (!purchase && (await db.FiscalDocuments.AnyAsync(x=>x.SalesInvoiceId==id) || await db.SalesCreditNotes.AnyAsync(x=>x.SalesInvoiceId==id) || await db.SalesDebitNotes.AnyAsync(x=>x.SalesInvoiceId==id) || await db.SalesInvoices.AnyAsync(x=>x.Id==id && (x.PointsEarned!=0 || x.PointsRedeemed!=0)))) throw new InvalidOperationException("الفاتورة الضريبية الصادرة لا تعدل. استخدم إشعارًا دائنًا أو مدينًا مرتبطًا بالأصل / Issued fiscal invoices require linked credit or debit notes");
        if (purchase && !isReturn && await new ProtectedPurchaseReturns(db).AppliesAsync(id)) throw new InvalidOperationException("الفاتورة مرتبطة بمرتجع مستقل أو تتبع أجهزة أو معالجة ضريبة خاصة؛ استخدم مرتجعًا مرتبطًا ثم مستندًا جديدًا / Use a linked return and a new purchase for this invoice");
        // Purchase returns are handled entirely by ProtectedPurchaseReturns, outside this method's
        // transaction, and the method returns at once.
        if (purchase && isReturn) { await new ProtectedPurchaseReturns(db).CreateAsync(id, changes, reason, user.UserId!.Value,refundAccountId); return; }
        // Only deletions reach this point, because sales returns were refused and purchase returns
        // returned early. The snapshot is read before anything is changed, and its header and
        // lines are the baseline for every difference computed below.
        DocumentDetails before = await GetAsync(purchase, id);
        // The changes must name each existing line exactly once. A duplicate LineId, a missing
        // line or an unknown LineId fails one of the three count or membership tests.
        if (changes.Select(x => x.LineId).Distinct().Count() != before.Lines.Count || changes.Count != before.Lines.Count || changes.Any(x => !before.Lines.Any(l => l.Id == x.LineId))) throw new ArgumentException("أسطر الفاتورة غير مطابقة.");
        // Serializable isolation keeps concurrent stock and balance updates from interleaving with
        // this recomputation.
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        try
        {
        if (deleting) await CleanupPolicy.Require(db, licenses, user, permission);
        // Purchases allow negative stock only when the setting value is "true", compared
        // case-insensitively. Sales defer to the per-user StockPolicy.
        bool allowNegative = purchase ? await db.AppSettings.AnyAsync(x => x.Key == "Inventory.AllowNegativeStock" && x.Value.ToLower()=="true") : await StockPolicy.MaySellUnavailableAsync(db, user.UserId);
        string reference = purchase ? "PurchaseInvoice" : "SalesInvoice";
        // Both local helpers capture allowNegative, the reference type and the invoice id, so
        // every posting below is tagged to this invoice.
        Task ChangeStockAsync(Guid productId, decimal quantity, Guid? warehouseId) => AdjustStockAsync(id, isReturn, reason, reference, allowNegative, productId, quantity, warehouseId);
        Task PostAccountAsync(Guid accountId, decimal change) => AdjustAccountAsync(id, before, isReturn, deleting, reason, reference, accountId, change);
        // totals and quantities are keyed by line id and hold the recomputed values.
        // accountBalances collects, per payment account type, how much sales payment is being
        // taken back.
        var totals = new Dictionary<Guid, InvoiceLineCalculation>(); var quantities = new Dictionary<Guid, decimal>();
        var accountBalances = new Dictionary<AccountType,decimal>();
        foreach (DocumentLine line in before.Lines)
        {
            DocumentChange v = changes.Single(x => x.LineId == line.Id);
            decimal q = isReturn ? line.Quantity - v.Quantity : v.Quantity;
            // A negative new quantity, price or discount rejects the whole request before anything
            // is written.
            if (q < 0 || v.Quantity < 0 || v.Price < 0 || v.Discount < 0) throw new ArgumentException("الكميات والأسعار والخصومات غير صحيحة.");
            decimal p = isReturn ? line.Price : v.Price;
            decimal d = isReturn ? (line.Quantity == 0 ? 0 : Math.Round(line.Discount * q / line.Quantity, 2)) : v.Discount;
            // A sales price that differs from the saved one needs sales.changePrice, and a larger
            // discount needs sales.discount. Reducing a discount needs neither permission.
            if (!purchase && p != line.Price && !user.HasPermission("sales.changePrice")) throw new UnauthorizedAccessException("ليست لديك صلاحية تغيير السعر. / Price change permission required.");
            if (!purchase && d > line.Discount && !user.HasPermission("sales.discount")) throw new UnauthorizedAccessException("ليست لديك صلاحية الخصم.");
            // A zero-quantity line gets an all-zero calculation instead of calling the calculator.
            totals[line.Id] = q == 0 ? new InvoiceLineCalculation(0, 0, 0, 0, 0) : InvoiceCalculator.CalculateLine(q, p, d, line.TaxRate); quantities[line.Id] = q;
        }
        if (isReturn && changes.All(x => x.Quantity == 0)) throw new ArgumentException("حدد كمية المرتجع في صنف واحد على الأقل.");
        var calc = InvoiceCalculator.CalculateInvoice(totals.Values.ToList());
        // The sales discount limit is checked on the summed gross and discount of the recomputed
        // lines.
        if (!purchase && !isReturn) await SalesDiscountLimit.RequireAsync(db, user.UserId!.Value, totals.Values.Sum(x => x.Gross), totals.Values.Sum(x => x.Discount));
        // oldPaid is the previously paid amount capped at the new grand total, and oldDue is
        // whatever remains. For example, paid 100 with a new total of 60 gives oldPaid 60 and
        // oldDue 0, which leaves 40 to refund.
        decimal oldPaid = Math.Min(before.Header.Paid, calc.GrandTotal), oldDue = calc.GrandTotal - oldPaid, advanceAdded = 0;

        if (purchase)
        {
            PurchaseInvoice invoice = await db.PurchaseInvoices.Include(x => x.Lines).Include(x => x.Supplier).SingleAsync(x => x.Id == id);
            // The system cash supplier may not end up owing more than before.
            if (oldDue > invoice.DueTotal && await CashPartyGuard.IsCashAsync(db, false, invoice.Supplier, default)) throw new InvalidOperationException("المورد النقدي الافتراضي لا يقبل آجلًا جديدًا / The system cash supplier cannot incur new credit");
            Dictionary<Guid, Product> products = await db.Products.Where(x => invoice.Lines.Select(l => l.ProductId).Contains(x.Id)).ToDictionaryAsync(x => x.Id);
            // Quantity and cost are captured before any stock change, so the cost ledger can later
            // compare them with the post-change quantity.
            var balances = products.Values.ToDictionary(x => x.Id, x => (x.CurrentQuantity, x.Cost));
            var deltas = products.Keys.ToDictionary(x => x, _ => 0m);
            foreach (PurchaseInvoiceLine l in invoice.Lines)
            {
                DocumentChange c = changes.Single(x => x.LineId == l.Id); InvoiceLineCalculation t = totals[l.Id];
                var snapshot = ProductUnitService.ReadSnapshot(l.UnitSnapshotJson, l.ProductId);
                // With a unit snapshot, both quantities are converted to base units before
                // subtracting. Otherwise the raw line quantities are used.
                decimal delta = snapshot == null ? quantities[l.Id] - l.Quantity : snapshot.ToBaseQuantity(quantities[l.Id]) - snapshot.ToBaseQuantity(l.Quantity);
                // The cost delta is the new pre-tax amount minus the old one (LineTotal minus
                // TaxAmount). Deltas are summed per product because several lines can share a
                // product.
                deltas[l.ProductId] += t.TaxableAmount - (l.LineTotal - l.TaxAmount); await ChangeStockAsync(l.ProductId, delta, l.WarehouseId);
                l.Quantity = quantities[l.Id];
                // The product's purchase price follows this line only when the line is recorded as
                // its cost source and still has quantity.
                if (!isReturn) { l.UnitPrice = c.Price; Product p = products[l.ProductId]; if (p.CostSourcePurchaseLineId == l.Id && l.Quantity > 0) { p.PurchasePrice = snapshot?.BaseCostFromPurchase(c.Price) ?? c.Price; p.UpdatedById = user.UserId; } }
                l.InventoryCostAmount = t.TaxableAmount; l.RecoverableTaxAmount = t.Tax;
                l.DiscountAmount = t.Discount; l.TaxAmount = t.Tax; l.LineTotal = t.Total;
            }
            foreach (Product p in products.Values)
            {
                (decimal oldQuantity, decimal oldCost) = balances[p.Id];
                // One cost correction runs per product. It passes the pre-change quantity and
                // cost, the quantity moved by the stock changes above, and the summed cost delta.
                var ledger = new InventoryCostLedger(db);
                await ledger.CorrectAsync(p, oldQuantity, oldCost, p.CurrentQuantity - oldQuantity, deltas[p.Id], isReturn ? InventoryCostEventKind.PurchaseReturn : InventoryCostEventKind.PurchaseCorrection, "PurchaseInvoice", invoice.Id, user.UserId!.Value, invoice.InvoiceNumber + " — " + reason);
            }
            if (isReturn && refundAccountId != null) advanceAdded = Math.Max(0, invoice.DueTotal - oldDue - Math.Max(0, invoice.Supplier.CurrentBalance));
            // The supplier balance moves by the change in due. For example, a previous due of 300
            // and a new due of 0 lower the balance by 300.
            invoice.Supplier.CurrentBalance += oldDue - invoice.DueTotal + advanceAdded; invoice.Subtotal = calc.Subtotal;
            invoice.DiscountTotal = calc.DiscountTotal; invoice.TaxTotal = calc.TaxTotal; invoice.GrandTotal = calc.GrandTotal;
            invoice.PaidTotal = oldPaid; invoice.DueTotal = oldDue; invoice.UpdatedById = user.UserId;
        }
        else
        {
            SalesInvoice invoice = await db.SalesInvoices.Include(x => x.Lines).Include(x => x.Customer).Include(x => x.Payments).SingleAsync(x => x.Id == id);
            // A walk-in sale, with no customer, cannot gain a due amount, and the system cash
            // customer cannot gain more due than before.
            if (oldDue > invoice.DueTotal && invoice.Customer is not null && await CashPartyGuard.IsCashAsync(db, true, invoice.Customer, default)) throw new InvalidOperationException("العميل النقدي الافتراضي لا يقبل آجلًا جديدًا / The system cash customer cannot incur new credit");
            if (oldDue > 0 && invoice.Customer is null) throw new InvalidOperationException("زيادة قيمة فاتورة نقدية تتطلب تحصيل الفرق. عدّل الفاتورة إلى قيمة لا تتجاوز المدفوع أو استخدم فاتورة جديدة للفرق.");
            // The credit limit applies only when it is above zero. For example, balance 500, limit
            // 600 and a due increase of 150 give 650, which throws.
            if (invoice.Customer is not null) { var nextBalance = invoice.Customer.CurrentBalance + oldDue - invoice.DueTotal; if (invoice.Customer.CreditLimit > 0 && nextBalance > invoice.Customer.CreditLimit) throw new InvalidOperationException("التعديل يتجاوز حد العميل الائتماني."); invoice.Customer.CurrentBalance = nextBalance; }
            foreach (SalesInvoiceLine l in invoice.Lines)
            {
                DocumentChange c = changes.Single(x => x.LineId == l.Id); InvoiceLineCalculation t = totals[l.Id];
                // Here q holds the stored quantity and old holds the new one. A positive
                // changedBase therefore means goods come back into stock.
                var snapshot = ProductUnitService.ReadSnapshot(l.UnitSnapshotJson, l.ProductId); decimal q = l.Quantity, old = quantities[l.Id];
                decimal changedBase = snapshot == null ? q - old : snapshot.ToBaseQuantity(q) - snapshot.ToBaseQuantity(old);
                Product p = await db.Products.SingleAsync(x=>x.Id==l.ProductId);
                decimal oldQ = p.CurrentQuantity; decimal oldCost = p.Cost;
                await ChangeStockAsync(l.ProductId, changedBase, l.WarehouseId);
                // Returned goods are received at the line's unit cost times the removed quantity,
                // rounded. Extra quantity sold extends the sale's cost at the same unit cost.
                if (changedBase > 0)
                    await new InventoryCostLedger(db).ReceiveAsync(p, oldQ, oldCost, changedBase, InventoryAverageCost.Round(l.UnitCost * (q - old)), InventoryCostEventKind.SalesCorrection, "SalesInvoice", invoice.Id, user.UserId!.Value, default, invoice.InvoiceNumber);
                else if (changedBase < 0)
                    await new InventoryCostLedger(db).ExtendSaleAsync(p, oldQ, oldCost, l.UnitCost * (old - q), invoice.Id, user.UserId!.Value, invoice.InvoiceNumber + " — " + reason);
                l.Quantity = old; l.UnitPrice = c.Price; l.DiscountAmount = t.Discount; l.TaxAmount = t.Tax; l.LineTotal = t.Total;
            }
            // Non-credit payments are taken in the order of their Method value and each is cut so
            // that their running total fits oldPaid. The amount cut is tallied per account type,
            // with Cash and Transfer mapped to Cash and Bank and anything else treated as Card.
            decimal required = oldPaid; List<SalesPayment> reductions = invoice.Payments.Where(x => x.Method != PaymentMethod.Credit).OrderBy(x => x.Method).ToList();
            foreach (SalesPayment property in reductions) { decimal old = property.Amount; property.Amount = Math.Min(property.Amount, required); required -= property.Amount; AccountType type = property.Method == PaymentMethod.Cash ? AccountType.Cash : property.Method == PaymentMethod.Transfer ? AccountType.Bank : AccountType.Card; accountBalances[type]=accountBalances.GetValueOrDefault(type)+old-property.Amount; }
            SalesPayment? credit = invoice.Payments.FirstOrDefault(x => x.Method == PaymentMethod.Credit);
            // The credit payment is set to the new due. It is added only when missing and the due
            // is positive, and an existing one is kept even at zero.
            if (credit is null && oldDue > 0) invoice.Payments.Add(new SalesPayment { Method = PaymentMethod.Credit, Amount = oldDue, CreatedById = user.UserId });
            else if (credit is not null) credit.Amount = oldDue;
            invoice.Subtotal = calc.Subtotal; invoice.DiscountTotal = calc.DiscountTotal; invoice.TaxTotal = calc.TaxTotal; invoice.GrandTotal = calc.GrandTotal; invoice.PaidTotal = oldPaid; invoice.DueTotal = oldDue; invoice.UpdatedById = user.UserId;
        }

        List<AccountEntry> entries = await db.AccountEntries.Include(x => x.Account).Where(x => x.ReferenceType == reference && x.ReferenceId == id).ToListAsync();
        // amount is the money to hand back: what was paid before minus what stays paid.
        decimal amount = before.Header.Paid - oldPaid + advanceAdded;
        // A refund account is accepted only for purchase returns and only when it is an active,
        // undeleted cash, bank or card account. Any positive amount is then posted there in full.
        if(refundAccountId!=null){Guid chosen=refundAccountId.Value;if(!purchase||!isReturn)throw new ArgumentException("اختيار حساب الاسترداد متاح لمرتجع المشتريات فقط / Refund account is only for purchase returns");FinancialAccount? account=await db.FinancialAccounts.SingleOrDefaultAsync(x=>x.Id==chosen&&x.IsActive&&!x.IsDeleted&&(x.Type==AccountType.Cash||x.Type==AccountType.Bank||x.Type==AccountType.Card));if(account==null)throw new InvalidOperationException("حساب الاسترداد غير متاح / Refund account is unavailable");if(amount>0){await PostAccountAsync(account.Id,amount);amount=0;}}
        // The refund is spread over the cash, bank and card accounts originally posted for this
        // invoice. Each account takes at most the absolute sum of its entries, purchases post
        // positive amounts and sales post negative ones.
        foreach (var group in entries.Where(x => x.Account.Type is AccountType.Cash or AccountType.Bank or AccountType.Card).GroupBy(x => x.AccountId))
        {
            var type = group.First().Account.Type;
            decimal sums = purchase ? amount : accountBalances.GetValueOrDefault(type);
            decimal time = Math.Min(sums, Math.Abs(group.Sum(x => x.Amount)));
            if (time == 0) continue;
            await PostAccountAsync(group.Key, purchase ? time : -time); amount -= time;
            // For sales, the per-type tally shrinks as well, so several accounts of the same type
            // share one pool.
            if(!purchase)accountBalances[type]-=time;
        }
        // Any remainder that no original account could absorb aborts the transaction.
        if (amount != 0) throw new InvalidOperationException("حساب الدفع الأصلي غير متاح لتسجيل رد المبلغ.");

        if (purchase)
        {
            // This is the tax of the original lines, recomputed from the snapshot rather than read
            // from stored totals.
            decimal taxDelta = before.Lines.Sum(x => x.Quantity > 0 ? InvoiceCalculator.CalculateLine(x.Quantity, x.Price, x.Discount, x.TaxRate).Tax : 0);
            // 5201 receives the change in pre-tax amount and VAT-IN receives the change in tax.
            // For example, old total 115 with tax 15 and a new total of 0 give -100 and -15.
            var inventory = await db.FinancialAccounts.SingleAsync(x => x.Number == "5201"); await PostAccountAsync(inventory.Id, calc.GrandTotal - before.Header.Total - calc.TaxTotal + taxDelta);
            var vatIn = await db.FinancialAccounts.SingleAsync(x => x.Number == "VAT-IN"); await PostAccountAsync(vatIn.Id, calc.TaxTotal - taxDelta);
            // 2101 receives the fall in due.
            var suppliers = await db.FinancialAccounts.SingleAsync(x => x.Number == "2101"); await PostAccountAsync(suppliers.Id, before.Header.Due - oldDue - advanceAdded);
        }
        else
        {
            var receivable = await db.FinancialAccounts.SingleAsync(x => x.Number == "4101");
            bool revenueExcludesTax = await db.SalesInvoices.Where(x=>x.Id==id).Select(x=>x.RevenueExcludesTax).SingleAsync();
            decimal taxDelta = before.Lines.Sum(x => x.Quantity > 0 ? InvoiceCalculator.CalculateLine(x.Quantity, x.Price, x.Discount, x.TaxRate).Tax : 0);
            // With RevenueExcludesTax, the tax part is split off. For example, old total 115 with
            // tax 15 and a new total of 0 post 100 to 4101 and 15 to VAT-OUT. Without the flag,
            // 4101 takes all 115.
            await PostAccountAsync(receivable.Id, before.Header.Total - calc.GrandTotal - (revenueExcludesTax ? taxDelta - calc.TaxTotal : 0));
            if (revenueExcludesTax && taxDelta != calc.TaxTotal)
            {
                var vatOut = await db.FinancialAccounts.SingleAsync(x => x.Number == "VAT-OUT"); await PostAccountAsync(vatOut.Id, taxDelta - calc.TaxTotal);
            }
            // 1201 receives the change in due.
            var sales = await db.FinancialAccounts.SingleAsync(x => x.Number == "1201"); await PostAccountAsync(sales.Id, oldDue - before.Header.Due);
        }

        string? returnNumber = null;
        if (purchase && isReturn)
        {
            DocumentSequence? sequence = await db.DocumentSequences.SingleOrDefaultAsync(x => x.Name == "PurchaseReturn");
            if (sequence is null) { sequence = new DocumentSequence { Name = "PurchaseReturn" }; db.DocumentSequences.Add(sequence); }
            sequence.CurrentValue = checked(sequence.CurrentValue + 1);
            returnNumber = "PR-" + sequence.CurrentValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // The revision keeps the full before-snapshot, the requested changes and the total and due
        // differences, so the edit can be traced later.
        db.DocumentRevisions.Add(new DocumentRevision { DocumentId = id, Purchase = purchase, IsReturn = isReturn, Number = before.Header.Number, ReturnNumber = returnNumber, Reason = reason.Trim(), BeforeJson = JsonSerializer.Serialize(before), AfterJson = JsonSerializer.Serialize(changes), TotalChange = calc.GrandTotal - before.Header.Total, DueChange = oldDue - before.Header.Due + advanceAdded, CreatedById = user.UserId });
        if (deleting)
        {
            // The invoice is soft-deleted rather than removed. Sales invoices also get the Deleted
            // status, and the audit log records the snapshot, the reason and the machine name.
            SoftDeletableEntity archived = purchase ? await db.PurchaseInvoices.SingleAsync(x => x.Id == id) : await db.SalesInvoices.SingleAsync(x => x.Id == id);
            archived.IsDeleted = true; archived.DeletedAtUtc = DateTime.UtcNow; archived.DeletedById = user.UserId;
            if (archived is SalesInvoice deletedSalesInvoice) deletedSalesInvoice.Status = SalesInvoiceStatus.Voided;
            db.AuditLogs.Add(new AuditLog { UserId = user.UserId, Action = "ArchiveNonTaxInvoice", EntityName = purchase ? "PurchaseInvoice" : "SalesInvoice", EntityId = id.ToString(), OldValuesJson = JsonSerializer.Serialize(before), NewValuesJson = JsonSerializer.Serialize(new { Reason = reason, Archived = true, EffectsReversed = true }), DeviceName = Environment.MachineName, CreatedById = user.UserId });
        }
        // All tracked changes are saved in a single call and committed together, so either every
        // effect above lands or none does.
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        }
        catch(Exception exception)
        {
            await tx.RollbackAsync();
            // Clearing the tracker keeps the discarded changes from being saved by a later call on
            // the same context. ExceptionDispatchInfo then rethrows the original exception with
            // its stack trace.
            db.ChangeTracker.Clear();
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }
}
