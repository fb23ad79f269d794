/*
 * Issues credit notes against completed sales invoices and returns their data for display. A
 * caller lists what is still returnable, then calls one of the create entry points. All of them
 * run one shared routine inside a single atomic write. That routine restocks goods and costs,
 * splits the note between reducing the amount the customer still owes and refunding money,
 * reverses loyalty points, and posts account entries. It then builds a receipt, signs or archives
 * it for the tax authority when the invoice carries fiscal data, and records the refund so later
 * notes on the same invoice subtract what this one already took.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.ExceptionServices;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// The license service, fiscal unit source and current user are optional and may be null. Each use
/// below either checks for null or passes the value on to a helper that receives it as given.
/// </summary>
public sealed class CreditNoteService(PosDbContext db, SELVOBEX.POS.Licensing.Services.ILicenseService? licenses = null, IFiscalUnitSource? units = null, ICurrentUser? currentUser = null) : ICreditNoteService, IInstallmentRefunds
{
    /// <summary>
    /// Returns null when the invoice has no open installment receivable, that is, one with no
    /// credit note attached. In that case only cashier support and "sales.return" are checked. When
    /// a receivable exists, it also requires "installments.refund" and provider eligibility.
    /// SingleOrDefaultAsync throws if more than one open receivable matches.
    /// </summary>
    public async Task<InstallmentRefundSource?> RefundSourceAsync(Guid invoiceId, Guid actor, CancellationToken ct = default)
    {
        InstallmentPolicy.RequireCashierSupport(db);
        await PermissionQueries.RequirePermissionAsync(db, actor, "sales.return", ct);
        var source = await db.InstallmentReceivables.AsNoTracking()
            .Where(x => x.InvoiceId == invoiceId && x.CreditNoteId == null)
            .Select(x => new InstallmentRefundSource(x.Provider.Name, x.ProviderReference)).SingleOrDefaultAsync(ct);
        if (source == null) return null;
        await PermissionQueries.RequirePermissionAsync(db, actor, "installments.refund", ct);
        await InstallmentPolicy.RequireEligibleAsync(db, ct);
        return source;
    }

    /// <summary>
    /// The installment entry point passes no refund account. The provider confirmation must then
    /// cover the whole refund by itself.
    /// </summary>
    public Task<CreditNoteResult> CreateInstallmentRefundAsync(Guid invoiceId, IReadOnlyList<ReturnLineInput> lines, string? reason,
        InstallmentRefundConfirmation confirmation, Guid actor, CancellationToken ct = default)
        => CreateCoreAsync(invoiceId, lines, reason, actor, null, ct, confirmation);

    /// <summary>
    /// Returned quantities count only notes whose SourceDebitNoteId is null, the same filter the
    /// create routine uses when it caps quantities.
    /// </summary>
    public async Task<IReadOnlyList<ReturnableLine>> GetLinesAsync(Guid invoiceId, CancellationToken ct = default)
    {
        var invoice = await db.SalesInvoiceLines.AsNoTracking().Where(x => x.SalesInvoiceId == invoiceId).ToListAsync(ct);
        var returned = await db.SalesCreditNoteLines.AsNoTracking()
            .Where(x => x.CreditNote!.SalesInvoiceId == invoiceId && x.CreditNote.SourceDebitNoteId == null).ToListAsync(ct);
        var lookup = await InvoiceBarcodeLookup.LoadAsync(db, invoice.Select(x => x.ProductId), ct);
        var baseUnits = await InvoiceBarcodeLookup.BaseUnitsAsync(db, invoice.Select(x => x.ProductId), ct);
        // Serial choices are offered only when a current user is known and holds
        // "sales.serial.use". Otherwise AvailableSerialNumbers stays null even for serial-tracked
        // lines.
        var maySelect = currentUser?.UserId is { } user && await PermissionQueries.HasPermissionAsync(db, user, "sales.serial.use", ct);
        // For serial lines, the available serials are the serials sold minus every serial already
        // returned on this line. For example, if A, B and C were sold and B was returned earlier,
        // A and C are offered.
        return invoice.Select(x => new ReturnableLine(x.Id, x.ProductName, x.Quantity,
            returned.Where(r => r.SourceLineId == x.Id).Sum(r => r.Quantity), x.UnitPrice, x.DiscountAmount)
        {
            LookupBarcodes = lookup.GetValueOrDefault(x.ProductId),
            UnitSnapshot = InvoiceBarcodeLookup.ReadUnit(x.UnitSnapshotJson, x.ProductId, baseUnits),
            TracksSerialNumbers = x.SerialNumbersJson != null,
            AvailableSerialNumbers = maySelect && x.SerialNumbersJson != null
                ? SerialNumber.Read(x.SerialNumbersJson).Except(returned.Where(r => r.SourceLineId == x.Id).SelectMany(r => SerialNumber.Read(r.SerialNumbersJson))).ToArray()
                : null
        }).ToList();
    }

    public Task<CreditNoteResult> CreateAsync(Guid invoiceId, IReadOnlyList<ReturnLineInput> lines, string? reason, Guid userId, CancellationToken ct = default)
        => CreateCoreAsync(invoiceId, lines, reason, userId, null, ct);

    public Task<CreditNoteResult> CreateWithRefundAccountAsync(Guid invoiceId, IReadOnlyList<ReturnLineInput> lines, string? reason, Guid userId, Guid refundAccountId, CancellationToken ct = default)
        => CreateCoreAsync(invoiceId, lines, reason, userId, refundAccountId, ct);

    /// <summary>
    /// Every validation and every write below happens before the single commit. Any exception,
    /// including the one thrown when no matching row is found, rolls back the whole note.
    /// </summary>
    private async Task<CreditNoteResult> CreateCoreAsync(Guid invoiceId, IReadOnlyList<ReturnLineInput> lines, string? reason, Guid userId, Guid? refundAccountId, CancellationToken ct, InstallmentRefundConfirmation? confirmation = null)
    {
        using var licenseLease = LicenseAccess.RequireSettlement(db, licenses);
        if (!await PermissionQueries.HasPermissionAsync(db, userId, "sales.return", ct))
            throw new UnauthorizedAccessException("No sales return permission / ليست لديك صلاحية المرتجع");
        // Duplicate line ids are rejected so the same invoice line cannot be counted twice against
        // its remaining quantity within one request.
        if (string.IsNullOrWhiteSpace(reason) || lines.Count == 0 || lines.Any(x => x.Quantity <= 0)
            || lines.Select(x => x.LineId).Distinct().Count() != lines.Count)
            throw new ArgumentException("اختر الكمية وسبب المرتجع / Invalid return quantities or reason");
        await using var atomic = await AtomicWrite.BeginAtomicAsync(db, ct);
        IFiscalUnitSigner? fiscalSigner = null;
        try
        {
            // Only completed invoices can be credited. Any other status makes SingleAsync throw
            // inside the try block.
            var invoice = await db.SalesInvoices
                .Include(x => x.Lines)
                .Include(x => x.Payments)
                .Include(x => x.Customer)
                .SingleAsync(x => x.Id == invoiceId && x.Status == SalesInvoiceStatus.Completed, ct);
            var capture = await db.InstallmentReceivables.AsNoTracking()
                .Include(x => x.Provider)
                .SingleOrDefaultAsync(x => x.InvoiceId == invoiceId && x.CreditNoteId == null, ct);
            (string Reference, string Key) reference = default;
            // The RefundSourceAsync call is made only for its permission and eligibility checks;
            // its result is discarded. The normalized reference key must not already exist for
            // this provider, which blocks recording the same provider refund twice.
            if (capture != null)
            {
                await RefundSourceAsync(invoiceId, userId, ct);
                if (confirmation == null) throw new InvalidOperationException("سجّل مرجع المرتجع والمبلغ المعتمد من مزود التقسيط");
                reference = InstallmentPolicy.Reference(confirmation.Reference, confirmation.Amount, false);
                if (await db.InstallmentReceivables.AnyAsync(
                        x => x.ProviderId == capture.ProviderId && x.ProviderReferenceKey == reference.Key, ct))
                    throw new InvalidOperationException("مرجع المزود مسجل سابقًا");
            }
            else if (confirmation != null) throw new InvalidOperationException("الفاتورة غير مرتبطة بمزود تقسيط");
            // Any document revision on this sales invoice blocks the note until those adjustments
            // are reviewed.
            if (await db.DocumentRevisions.AnyAsync(x => !x.Purchase && x.DocumentId == invoiceId, ct))
                throw new InvalidOperationException("راجع تسويات هذه الفاتورة قبل إصدار الإشعار / Review this invoice's adjustments before issuing the note");
            var receipt = await new SalesService(db).GetReceiptAsync(invoiceId, ct);
            Dictionary<string, string?>? runtime = null;
            // A fiscal invoice needs a fiscal credit note. Phase2 opens a signer, which is
            // disposed after commit or in the catch block. Phase1 is refused once the local
            // business date reaches a configured integration due date. A missing or unparseable
            // due date does not block it.
            if (receipt.Fiscal != null)
            {
                LicenseAccess.RequireSettlementTax(licenses);
                runtime = await db.AppSettings.AsNoTracking().ToDictionaryAsync(x => x.Key, x => x.Value, ct);
                var phaseTwo = runtime.GetValueOrDefault("Fiscal.Mode") is "Phase1" or "Phase2";
                if (!phaseTwo) throw new InvalidOperationException("إصدار الإشعار الضريبي يتطلب إعداد الأرشفة الضريبية الصحيح / Tax credit note requires fiscal issuance settings");
                if (runtime.GetValueOrDefault("Fiscal.Mode") == "Phase2")
                    fiscalSigner = FiscalPhaseTwo.OpenUnit(runtime, units, receipt.Fiscal!.Type, false);
                else if (DateTime.TryParseExact(runtime.GetValueOrDefault("Fiscal.IntegrationDueDate"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dueDate)
                    && SELVOBEX.POS.Application.Reports.BusinessPeriod.Local(DateTime.UtcNow).Date >= dueDate.Date)
                    throw new InvalidOperationException("موعد إلزام الربط المحدد وصل؛ إصدار الإشعار يتطلب استكمال المرحلة الثانية / Configured integration deadline reached; credit issuance requires Phase 2");
                // Every line's tax category, rate and reason must resolve and validate before
                // anything is written.
                foreach (var line in receipt.Lines) TaxPolicy.Validate(TaxPolicy.Resolve(line.TaxCategory, line.TaxRate, line.TaxReasonCode, line.TaxReasonText));
            }
            var priorNotes = await db.SalesCreditNotes.Include(x => x.Lines).Where(x => x.SalesInvoiceId == invoiceId && x.SourceDebitNoteId == null).ToListAsync(ct);
            // IgnoreQueryFilters makes notes that the normal filters hide still count when the
            // next "R-" number is chosen.
            var number = await SequentialDocumentNumbers.NextAsync(db, "SalesCreditNote", "R-",
                db.SalesCreditNotes.IgnoreQueryFilters().Select(x => x.Number), ct);
            var shift = await db.CashShifts.SingleOrDefaultAsync(x => x.UserId == userId && x.Status == ShiftStatus.Open, ct);
            // The guard decides whether a missing open shift is acceptable, so CashShiftId may be
            // null.
            await CentralPostingGuard.RequireShiftAsync(db, userId, shift, ct);
            var note = new SalesCreditNote { SalesInvoiceId = invoiceId, CashShiftId = shift?.Id, Number = number, Reason = reason.Trim(), CreatedById = userId };
            var receiptLines = new List<ReceiptLine>();
            foreach (var request in lines)
            {
                var line = invoice.Lines.SingleOrDefault(x => x.Id == request.LineId) ?? throw new ArgumentException("Line belongs to another invoice");
                var priorlyReturned = priorNotes.SelectMany(x => x.Lines).Where(x => x.SourceLineId == line.Id).Sum(x => x.Quantity);
                var returnedQuantity = request.Quantity;
                var originalUnit = ProductUnitService.ReadSnapshot(line.UnitSnapshotJson, line.ProductId);
                decimal? serialReturn = null;
                // For serial lines, SerialQuantity.Return gives the quantity to store on the note
                // line (Item1) and the base-unit quantity to restock (Item2), using the sold
                // unit's base factor or 1.
                if (line.SerialNumbersJson != null)
                {
                    var persisted = SerialQuantity.Return(line.Quantity, priorlyReturned, returnedQuantity, originalUnit?.BaseFactor ?? 1);
                    returnedQuantity = persisted.Item1; serialReturn = persisted.Item2;
                }
                if (returnedQuantity + priorlyReturned > line.Quantity) throw new ArgumentException("كمية المرتجع تتجاوز المتبقي / Return exceeds remaining quantity");
                var priorNet = priorNotes.Where(x => x.SourceDebitNoteId == null).SelectMany(x => x.Lines).Where(x => x.SourceLineId == line.Id).Sum(x => x.NetAmount);
                var priorTax = priorNotes.Where(x => x.SourceDebitNoteId == null).SelectMany(x => x.Lines).Where(x => x.SourceLineId == line.Id).Sum(x => x.TaxAmount);
                // Amounts are rounded on the cumulative returned share, and what earlier notes
                // already took is then subtracted, so partial returns add up exactly to the line.
                // For example, net 10.00 over 3 units returned one at a time gives 3.33, then 6.67
                // − 3.33 = 3.34, then 10.00 − 6.67 = 3.33.
                var ratio = (priorlyReturned + returnedQuantity) / line.Quantity;
                var net = Math.Round((line.LineTotal - line.TaxAmount) * ratio, 2, MidpointRounding.AwayFromZero) - priorNet;
                var tax = Math.Round(line.TaxAmount * ratio, 2, MidpointRounding.AwayFromZero) - priorTax;
                var returnLine = new SalesCreditNoteLine { SourceLineId = line.Id, Quantity = returnedQuantity, NetAmount = net, TaxAmount = tax, CreatedById = userId };
                note.Lines.Add(returnLine); note.NetTotal += net; note.TaxTotal += tax;
                // The restock quantity is in base units. It is the serial base quantity if
                // present, otherwise the unit snapshot's conversion, and otherwise the returned
                // quantity unchanged when no snapshot exists.
                var restock = serialReturn ?? originalUnit?.BaseQuantityForReturn(line.Quantity, priorlyReturned, returnedQuantity) ?? returnedQuantity;
                returnLine.SerialNumbersJson = await new SerialInventoryService(db).ReturnAsync(line, restock, request.SerialNumbers, note.Id, returnLine.Id, userId, ct);
                var product = await db.Products.SingleAsync(x => x.Id == line.ProductId, ct);
                // The quantity and average cost before the return are captured before the
                // increment, so the cost ledger sees the state before this return. The restored
                // cost uses the same cumulative-minus-prior rounding as the amounts.
                var before = product.CurrentQuantity; var oldAverageCost = product.Cost; product.CurrentQuantity += restock;
                var costRestore = InventoryAverageCost.Round(line.UnitCost * (priorlyReturned + returnedQuantity)) - InventoryAverageCost.Round(line.UnitCost * priorlyReturned);
                await new InventoryCostLedger(db).ReceiveAsync(product, before, oldAverageCost, restock, costRestore, InventoryCostEventKind.SalesReturn, "SalesCreditNote", note.Id, userId, ct, note.Number);
                // Stock comes back to the warehouse the line was sold from, or to the main
                // warehouse when the line has none.
                db.InventoryMovements.Add(new InventoryMovement { PostingWarehouseId = line.WarehouseId ?? Warehouse.MainId, ProductId = product.Id, Type = InventoryMovementType.SalesReturn, QuantityChange = restock, BalanceBefore = before, BalanceAfter = product.CurrentQuantity, ReferenceType = "SalesCreditNote", ReferenceId = note.Id, Notes = note.Reason, CreatedById = userId });
                // The discount share is also cumulative minus prior. The prior part is recomputed
                // from the quantities rather than read from earlier notes.
                var lineDiscount = Math.Round(line.DiscountAmount * ratio, 2, MidpointRounding.AwayFromZero) - Math.Round(line.DiscountAmount * priorlyReturned / line.Quantity, 2, MidpointRounding.AwayFromZero);
                var quantity = returnedQuantity; var unitPrice = line.UnitPrice; var snapshot = originalUnit; var unitCode = line.UnitCode; var modifiers = line.ModifiersJson;
                // A serial line sold in a multi-unit pack is printed in base units. For example, a
                // pack of 12 at 120 returned as one piece shows quantity 1 at 10, with the base
                // unit code, a factor of 1, and modifier prices divided the same way.
                if (line.SerialNumbersJson != null && snapshot != null && snapshot.BaseFactor != 1)
                {
                    var factor = snapshot.BaseFactor;
                    var returnUnit = await db.Units.AsNoTracking().SingleAsync(x => x.Id == product.UnitId, ct);
                    quantity = restock; unitPrice = line.UnitPrice / factor; unitCode = returnUnit.StandardCode;
                    snapshot = new ProductUnitSnapshot(product.Id, product.UnitId, returnUnit.NameAr, returnUnit.StandardCode, 1) { ProductCode = originalUnit!.ProductCode };
                    if (!string.IsNullOrWhiteSpace(modifiers)) modifiers = JsonSerializer.Serialize((JsonSerializer.Deserialize<List<ReturnModifier>>(modifiers) ?? []).Select(item => item with { Price = item.Price / factor }));
                }
                // The receipt total is net plus tax; the line's tax and net were already computed
                // above.
                receiptLines.Add(new ReceiptLine(line.ProductName, quantity, unitPrice, lineDiscount, tax, net + tax, line.ProductNameEn, line.CategoryId, modifiers, line.TaxRate, line.LineNote, line.TaxCategory, line.TaxReasonCode, line.TaxReasonText, unitCode)
                { UnitSnapshot = snapshot, SerialNumbers = returnLine.SerialNumbersJson == null ? null : SerialNumber.Read(returnLine.SerialNumbersJson), TracksSerialNumbers = returnLine.SerialNumbersJson != null });
            }
            note.GrandTotal = note.NetTotal + note.TaxTotal;
            // The due reduction is the part of the note that cancels what the customer still owes.
            // It is the invoice's due total, minus earlier reductions and settlement allocations,
            // floored at zero and capped by a positive customer balance. The rest is refunded. For
            // example, a note of 100 with 30 due, 10 allocated and a balance of 50 gives a
            // reduction of 20 and a refund of 80.
            var dueRemaining = invoice.DueTotal - priorNotes.Sum(x => x.DueReduction);
            var allocated = await SettlementAllocationPolicy.AllocatedAsync(db, false, invoice.Id, ct);
            var revenueLimit = Math.Max(0m, dueRemaining - allocated);
            if (invoice.Customer != null) revenueLimit = Math.Min(revenueLimit, Math.Max(0m, invoice.Customer.CurrentBalance));
            note.DueReduction = Math.Min(note.GrandTotal, revenueLimit);
            note.RefundTotal = note.GrandTotal - note.DueReduction;
            if (invoice.Customer != null)
            {
                invoice.Customer.CurrentBalance -= note.DueReduction;
                var otherReturns = priorNotes.Sum(x => x.GrandTotal);
                // Points follow the cumulative share of the grand total, floored, minus what
                // earlier notes already moved. For example, 25 points earned on 200, with 80
                // returned before and 40 now, gives a ratio of 0.6 and floor 15 minus the earlier
                // 10, so 5 points. A zero invoice total gives a ratio of 0.
                var ratio = invoice.GrandTotal == 0 ? 0 : (otherReturns + note.GrandTotal) / invoice.GrandTotal;
                note.EarnedPointsReversed = (int)Math.Floor(invoice.PointsEarned * ratio) - priorNotes.Sum(x => x.EarnedPointsReversed);
                note.RedeemedPointsRestored = (int)Math.Floor(invoice.PointsRedeemed * ratio) - priorNotes.Sum(x => x.RedeemedPointsRestored);
                if (note.EarnedPointsReversed > 0) { invoice.Customer.LoyaltyPoints -= note.EarnedPointsReversed; db.LoyaltyEntries.Add(new LoyaltyEntry { CustomerId = invoice.Customer.Id, ReferenceId = note.Id, Kind = "ReverseEarn", Points = -note.EarnedPointsReversed, BalanceAfter = invoice.Customer.LoyaltyPoints, Description = note.Number, CreatedById = userId }); }
                if (note.RedeemedPointsRestored > 0) { invoice.Customer.LoyaltyPoints += note.RedeemedPointsRestored; db.LoyaltyEntries.Add(new LoyaltyEntry { CustomerId = invoice.Customer.Id, ReferenceId = note.Id, Kind = "RestoreRedeem", Points = note.RedeemedPointsRestored, BalanceAfter = invoice.Customer.LoyaltyPoints, Description = note.Number, CreatedById = userId }); }
            }
            var payments = new List<SalePaymentInput>(); var remaining = note.RefundTotal;
            if (capture != null)
            {
                // The provider-confirmed amount must equal the refund exactly, and no part may
                // reduce the due amount. The whole refund then lowers the provider's receivable
                // account, and nothing is left for tenders.
                if (confirmation!.Amount != remaining || note.DueReduction != 0)
                    throw new InvalidOperationException($"المبلغ المعتمد من المزود يجب أن يطابق قيمة المرتجع {remaining:N2}");
                await Movement(capture.Provider.ReceivableAccountId, -remaining);
                payments.Add(new SalePaymentInput(PaymentMethod.Installment, remaining,
                    SELVOBEX.POS.Application.Sales.InstallmentPaymentReference.Format(capture.Provider.Name, reference.Reference)));
                remaining = 0;
            }
            var refundEmployeeBinding = await EmployeeAccountAccess.ForActorAsync(db, userId, ct);
            if (refundAccountId != null)
            {
                var selected = refundAccountId.Value;
                // When the actor is bound to employee accounts, the chosen account must be one of
                // those accounts. The account's checks run even when nothing remains to refund.
                if (refundEmployeeBinding != null && selected != refundEmployeeBinding.CashAccountId
                    && selected != refundEmployeeBinding.CardAccountId
                    && selected != refundEmployeeBinding.BankAccountId)
                    throw new UnauthorizedAccessException("اختر حساب رد المبلغ المخصص للمستخدم / Use the user's assigned refund account");
                var selectedAccount = await db.FinancialAccounts.SingleOrDefaultAsync(x => x.Id == selected && x.IsActive && !x.IsDeleted && (x.Type == AccountType.Cash || x.Type == AccountType.Bank || x.Type == AccountType.Card), ct)
                    ?? throw new InvalidOperationException("اختر حساب رد مبلغ فعالًا / Select an active refund account");
                if (remaining > 0)
                {
                    await Movement(selectedAccount.Id, -remaining);
                    payments.Add(new SalePaymentInput(selectedAccount.Type == AccountType.Cash ? PaymentMethod.Cash : selectedAccount.Type == AccountType.Bank ? PaymentMethod.Transfer : PaymentMethod.Card, remaining, note.Number));
                    remaining = 0;
                }
            }

            // Refunds that earlier notes recorded per method are subtracted, so no tender is
            // refunded beyond what it originally paid.
            var priorRefundPayments = priorNotes
                .SelectMany(x => JsonSerializer.Deserialize<List<SalePaymentInput>>(x.RefundPaymentsJson) ?? [])
                .ToList();
            // Wallet partial payments are never refunded here. The remaining tenders are grouped
            // by method and tried in enum order, each up to what it still has available.
            foreach (var payment in invoice.Payments.Where(x => x.Method != PaymentMethod.Wallet)
                                              .GroupBy(x => x.Method).OrderBy(x => x.Key))
            {
                var reversed = Math.Min(remaining, Math.Max(0, payment.Sum(x => x.Amount)
                    - priorRefundPayments.Where(x => x.Method == payment.Key).Sum(x => x.Amount)));
                if (reversed == 0) continue;
                // Every method other than Cash and BankTransfer is matched to Card accounts.
                var type = payment.Key == PaymentMethod.Cash ? AccountType.Cash : payment.Key == PaymentMethod.Transfer ? AccountType.Bank : AccountType.Card;
                // The original account is the first positive sale entry of that account type.
                // FirstAsync throws when none exists, which rolls back the note.
                var originalAccount = await db.AccountEntries.Where(x => x.ReferenceType == "SalesInvoice"
                    && x.ReferenceId == invoice.Id && x.Amount > 0 && x.Account.Type == type)
                    .Select(x => x.AccountId).FirstAsync(ct);
                // Cash refunds go to the acting user's open shift account when there is one;
                // otherwise the account of the original entry is used.
                if (payment.Key == PaymentMethod.Cash)
                {
                    var originalSaleShift = await db.CashShifts.Where(x => x.UserId == userId
                        && x.Status == ShiftStatus.Open).Select(x => x.AccountId).SingleOrDefaultAsync(ct);
                    if (originalSaleShift is { } shiftAccount) originalAccount = shiftAccount;
                }
                // An employee binding overrides both choices above, and the route is resolved from
                // the method and the bound cash account.
                if (refundEmployeeBinding != null)
                {
                    var routedAccount = await SalesPaymentAccount.ResolveAsync(db, payment.Key, refundEmployeeBinding.CashAccountId,
                        ct, userId);
                    originalAccount = routedAccount.Id;
                }
                var account = await db.FinancialAccounts.SingleAsync(x => x.Id == originalAccount && x.IsActive && !x.IsDeleted, ct);
                await Movement(account.Id, -reversed);
                payments.Add(new SalePaymentInput(payment.Key, reversed, note.Number)); remaining -= reversed;
            }
            // Any refund left over means neither the chosen account nor the original tenders could
            // absorb it.
            if (remaining != 0)
                throw new InvalidOperationException(refundAccountId == null
                    ? $"يلزم رد {remaining:N2} ر.س. للعميل (سدد الفاتورة أو جزءًا منها)؛ اختر حساب رد المبلغ. / Select a refund account for {remaining:N2} SAR already paid by the customer."
                    : "Original tender account unavailable / حساب الدفع الأصلي غير متاح");
            var realRevenue = await db.FinancialAccounts.SingleAsync(x => x.Number == "4101", ct);
            // Revenue takes the net total when the invoice kept tax out of revenue, and the grand
            // total otherwise. Only in the first case does VAT-OUT take the tax separately.
            await Movement(realRevenue.Id, invoice.RevenueExcludesTax ? note.NetTotal : note.GrandTotal);
            if (invoice.RevenueExcludesTax && note.TaxTotal != 0)
            {
                var tax = await db.FinancialAccounts.SingleAsync(x => x.Number == "VAT-OUT", ct);
                await Movement(tax.Id, note.TaxTotal);
            }
            var due = await db.FinancialAccounts.SingleAsync(x => x.Number == "1201", ct);
            // The customer due account moves down by the due reduction; Movement skips it when
            // that is zero.
            await Movement(due.Id, -note.DueReduction);
            // These stored payments are what later notes subtract from tender availability.
            note.RefundPaymentsJson = JsonSerializer.Serialize(payments);
            var createdAt = DateTime.UtcNow;
            // Phase1 copies the invoice's fiscal data with a new Uuid and a QR payload built from
            // the seller, time and note totals. Phase2 builds a new fiscal receipt, which is
            // filled in when sealed below. Non-fiscal invoices get null.
            var fiscalSnapshot = fiscalSigner == null
                ? receipt.Fiscal is null ? null : receipt.Fiscal with { Uuid = Guid.NewGuid(), QrPayload = PhaseOneQr.Encode(receipt.Fiscal.Seller.NameAr, receipt.Fiscal.Seller.VatNumber, createdAt, note.GrandTotal, note.TaxTotal) }
                : new FiscalReceipt(receipt.Fiscal!.Type, "", FiscalPhaseTwo.Seller(fiscalSigner.Seller, runtime), receipt.Fiscal?.BuyerVatNumber, receipt.Fiscal?.BuyerAddress, Guid.NewGuid(), receipt.Fiscal?.Buyer, null, receipt.Fiscal?.IsExport ?? false);
            var customerName = receipt.CustomerName;
            var actor = await db.Users.Where(x => x.Id == userId).Select(x => x.DisplayName).SingleAsync(ct);
            // The subtotal adds each line's discount back to its net amount, so it is the amount
            // before discount.
            var noteReceipt = new SaleReceipt(note.Number, createdAt, customerName, actor, receiptLines, receiptLines.Sum(x => x.Total - x.Tax + x.Discount), receiptLines.Sum(x => x.Discount), note.TaxTotal, note.GrandTotal, payments,
                $"إشعار دائن / Credit note — {invoice.InvoiceNumber}: {reason}", DocumentKind: "CreditNote", OriginalInvoiceNumber: invoice.InvoiceNumber,
                Fiscal: fiscalSnapshot);
            // Under Phase2 the stored receipt is the sealed snapshot returned by the signer, not
            // the plain serialization.
            note.ReceiptJson = fiscalSigner == null ? JsonSerializer.Serialize(noteReceipt)
                : (await FiscalPhaseTwo.SealAsync(db, fiscalSigner, noteReceipt, invoiceId, note.Id, userId, ct)).ReceiptSnapshotJson;
            // A Phase1 note is archived locally. The shared FiscalCounter sequence is created if
            // absent and then incremented, and the state is set to the phase-one archive with a
            // SHA-256 of the receipt JSON.
            if (fiscalSigner == null && fiscalSnapshot != null)
            {
                var counter = await db.DocumentSequences.SingleOrDefaultAsync(x => x.Name == "FiscalCounter", ct);
                if (counter == null) { counter = new DocumentSequence { Name = "FiscalCounter" }; db.DocumentSequences.Add(counter); }
                db.FiscalDocuments.Add(new FiscalDocument {
                    SalesInvoiceId = invoiceId, SalesCreditNoteId = note.Id, Uuid = fiscalSnapshot.Uuid,
                    DocumentNumber = note.Number, DocumentKind = "CreditNote", InvoiceType = fiscalSnapshot.Type,
                    InvoiceCounter = ++counter.CurrentValue, State = FiscalSubmissionState.PhaseOneArchived,
                    QrPayload = fiscalSnapshot.QrPayload, EgsId = "Local-Phase1", Environment = "Phase1",
                    SellerSnapshotJson = JsonSerializer.Serialize(fiscalSnapshot.Seller),
                    ReceiptSnapshotJson = note.ReceiptJson,
                    SnapshotSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(note.ReceiptJson))),
                    CreatedById = userId
                });
            }
            // The note is saved before the installment row, which refers to it through
            // CreditNoteId. Both saves stay inside the same transaction.
            db.SalesCreditNotes.Add(note); await db.SaveChangesAsync(ct);
            if (capture != null)
            {
                // The refund is recorded as a negative gross carrying the provider reference key,
                // which is what the duplicate check above queries.
                db.InstallmentReceivables.Add(new InstallmentReceivable { ProviderId = capture.ProviderId, InvoiceId = invoiceId,
                    CreditNoteId = note.Id, ProviderReference = reference.Reference, ProviderReferenceKey = reference.Key,
                    Gross = -note.RefundTotal, CreatedById = userId });
                await db.SaveChangesAsync(ct);
            }
            await atomic.CommitAsync(ct);
            fiscalSigner?.Dispose();
            return new CreditNoteResult(note.Id, note.Number, note.GrandTotal, note.RefundTotal, note.DueReduction);

            // Zero amounts write nothing. Outflows must pass the cash availability guard first.
            // Each entry records the balance before and after and points at the note.
            async Task Movement(Guid id, decimal amount)
            {
                if (amount == 0) return;
                var account = await db.FinancialAccounts.SingleAsync(x => x.Id == id, ct);
                if (amount < 0) await CashGuard.RequireAvailableAsync(db, account, -amount, ct);
                var before = account.Balance; account.Balance += amount;
                db.AccountEntries.Add(new AccountEntry { AccountId = id, Type = FinancialEntryType.SalePayment,
                    Amount = amount, BalanceBefore = before, BalanceAfter = account.Balance, ReferenceType = "SalesCreditNote",
                    ReferenceId = note.Id, Description = note.Number + ": " + note.Reason, CreatedById = userId });
            }
        }
        catch
        {
            fiscalSigner?.Dispose();
            await atomic.RollbackAsync(CancellationToken.None);
            // Clearing the change tracker drops the edits made so far to stock, balances and
            // points. Without it, a later save on the same context would write them.
            db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// The archived fiscal snapshot with the highest counter is preferred over the note's own
    /// receipt JSON. The installment check runs only when the receipt contains an installment
    /// payment. Serial visibility is then applied for the current user.
    /// </summary>
    public async Task<SaleReceipt> GetReceiptAsync(Guid noteId, CancellationToken ct = default)
    {
        var archive = await db.FiscalDocuments.AsNoTracking().Where(x => x.SalesCreditNoteId == noteId).OrderByDescending(x => x.InvoiceCounter).FirstOrDefaultAsync(ct);
        var receiptJson = archive?.ReceiptSnapshotJson ?? await db.SalesCreditNotes.AsNoTracking()
            .Where(x => x.Id == noteId).Select(x => x.ReceiptJson).SingleAsync(ct);
        var receipt = JsonSerializer.Deserialize<SaleReceipt>(receiptJson)
            ?? throw new InvalidOperationException("Invalid credit note");
        if (receipt.Payments.Any(x => x.Method == PaymentMethod.Installment))
            InstallmentPolicy.RequireCashierSupport(db);
        return await SerialVisibility.ReceiptAsync(db, archive == null ? receipt : SalesService.WithClearance(receipt, archive), currentUser, ct);
    }

    /// <summary>
    /// Used only to rescale modifier prices when a serial pack line is printed in base units.
    /// </summary>
    private sealed record ReturnModifier(Guid Id, string NameAr, string NameEn, decimal Price);
}
