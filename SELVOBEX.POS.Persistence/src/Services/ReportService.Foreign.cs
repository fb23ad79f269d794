/*
 * Foreign version of ReportService's entry, dispatch, period summary and purchase-return rows,
 * kept out of the build: written against report definitions, caller scopes, snapshots and tables
 * (ReportDefinitionId, CallerScope, AccountReceivables, PaymentSettlementAllocations,
 * SalesIntegrationTransactions) this product does not have. The build uses RunAsync and
 * PurchaseReturnRowsAsync of ReportService.Run.cs and the ReportKind dispatch of ReportService.Movement.cs.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ReportService
{
    public async Task<ReportResult> RunAsync(ReportFilter filter, CancellationToken ct = default)
    {
        // The caller is resolved before anything else, and the same result both narrows the filter
        // and builds the snapshot scope, so stored results stay tied to what that caller was
        // allowed to see.
        var caller = await CallerScope.RequireHistoricalAsync(currentUser, db, ct).ConfigureAwait(false);
        var scoped = CallerScope.RestrictToOwnInvoices(filter, caller);
        var result = await RunCoreAsync(scoped, ct).ConfigureAwait(false);
        // A snapshot is written only for operational-source runs whose From date falls on or after
        // the policy start; any other run returns the computed result with no SnapshotId.
        if (scoped.Source == ReportSource.Operational && scoped.From.Date >= ReportService.ReportSnapshotPolicy.CurrentV13PublicationStartUtc) {
            var scope = CallerScope.Normalize(CallerScope.Create(caller));
            var query = ReportService.ReportSnapshotRequest.CanonicalQuery(scoped);
            // The request records the report id, policy version, a canonical form of the narrowed
            // filter, a hash of the serialized normalized caller scope and the optional snapshot
            // password; the returned SnapshotId is derived from this same request.
            var request = new ReportService.ReportSnapshotRequest { ReportId = scoped.Report, Version = ReportService.ReportSnapshotPolicy.Version, QueryJson = query, ScopeHash = CallerScope.Hash(JsonSerializer.Serialize(scope, ReportService.ReportSnapshotRequest.Json)), Password = scoped.SnapshotPassword };
            await ReportService.ReportSnapshotRequest.StoreAsync(db, request, result, ct).ConfigureAwait(false);
            return result with { SnapshotId = ReportService.ReportSnapshotRequest.IdentifierFor(request) };
        }
        return result;
    }
    private async Task<ReportResult> RunCoreAsync(ReportFilter filter, CancellationToken ct)
    {
        // Reads the time zone of the first company row and trims it; a missing, blank, unknown or
        // invalid id falls back to BusinessPeriod.Riyadh. Only the purchase VAT and inventory
        // adjustment builders receive this zone.
        var configuredZone = (await db.Companies.AsNoTracking().Select(x => x.TimeZone).FirstOrDefaultAsync(ct).ConfigureAwait(false))?.Trim();
        TimeZoneInfo zone;
        try { zone = configuredZone is { Length: > 0 } ? TimeZoneInfo.FindSystemTimeZoneById(configuredZone) : BusinessPeriod.Riyadh; }
        catch (TimeZoneNotFoundException) { zone = BusinessPeriod.Riyadh; }
        catch (InvalidTimeZoneException) { zone = BusinessPeriod.Riyadh; }
        // For the inventory adjustment report, each UTC offset is read one day after its bound's
        // date, so the two offsets differ when a clock change falls within the range.
        var dayOffset = TimeSpan.FromDays(filter.Report == ReportDefinitionId.InventoryAdjustmentEvidence ? 1 : 0);
        // The limit applies to the difference between the dates: From to To exactly 366 days apart
        // is still accepted, while 367 days apart throws before any query runs.
        if (filter.Report == ReportDefinitionId.InventoryAdjustmentEvidence && filter.To.Date - filter.From.Date > TimeSpan.FromDays(366)) throw new ArgumentException("يجب ألا تتجاوز نافذة تسوية المخزون عامًا واحدًا؛ قسّم النطاق / Inventory adjustment ranges are limited to one year");
        // Any report id not listed here, including ones added later, falls through to the period
        // summary.
        return filter.Report switch
        {
            ReportDefinitionId.TaxReturn => await TaxReturnAsync(filter, ct).ConfigureAwait(false),
            ReportDefinitionId.ZatcaSalesRegister => await TaxInvoiceAsync(filter, SalesChannel.ZatcaInvoicing, ct).ConfigureAwait(false),
            ReportDefinitionId.TamaraSalesRegister => await TaxInvoiceAsync(filter, SalesChannel.Tamara, ct).ConfigureAwait(false),
            ReportDefinitionId.SalesInvoices => await SalesAsync(filter, ct).ConfigureAwait(false),
            ReportDefinitionId.Returns => await ReturnsAsync(filter, ct).ConfigureAwait(false),
            ReportDefinitionId.TaxCategoryBreakdown => await CategoriesAsync(filter, ct).ConfigureAwait(false),
            ReportDefinitionId.PurchaseVatBreakdown => await PurchasesAsync(filter, zone, ct).ConfigureAwait(false),
            ReportDefinitionId.CashMovements => await VouchersAsync(filter, ct).ConfigureAwait(false),
            ReportDefinitionId.BankMovements => await BankAsync(filter, ct).ConfigureAwait(false),
            ReportDefinitionId.PartyLedger => await PartnerLedgerAsync(filter, customers: true, ct).ConfigureAwait(false),
            ReportDefinitionId.SupplierLedger => await PartnerLedgerAsync(filter, customers: false, ct).ConfigureAwait(false),
            ReportDefinitionId.AgingReceivables => await AgingAsync(filter, customers: true, ct).ConfigureAwait(false),
            ReportDefinitionId.AgingPayables => await AgingAsync(filter, customers: false, ct).ConfigureAwait(false),
            ReportDefinitionId.CurrentStock => await StockAsync(filter, current: true, ct).ConfigureAwait(false),
            ReportDefinitionId.ItemMovements => await ItemMovementsAsync(filter, ct).ConfigureAwait(false),
            ReportDefinitionId.InventoryValuation => await ValuationAsync(filter, ct).ConfigureAwait(false),
            ReportDefinitionId.InventoryAdjustmentEvidence => await InventoryAdjustmentEvidenceAsync(filter, zone.GetUtcOffset(filter.From.Date + dayOffset), zone.GetUtcOffset(filter.To.Date + dayOffset), ct).ConfigureAwait(false),
            ReportDefinitionId.LowStock => await LowStockAsync(filter, ct).ConfigureAwait(false),
            ReportDefinitionId.ProfitAndLoss => await ProfitAsync(filter, ct).ConfigureAwait(false),
            ReportDefinitionId.Budgets => await BudgetsAsync(filter, ct).ConfigureAwait(false),
            ReportDefinitionId.FiscalCloses => await FiscalClosesAsync(filter, ct).ConfigureAwait(false),
            ReportDefinitionId.Governance => await GovernanceAsync(filter, ct).ConfigureAwait(false),
            ReportDefinitionId.HistoricalControls => await HistoricalControlsAsync(filter, ct).ConfigureAwait(false),
            _ => await SummaryAsync(filter, ct).ConfigureAwait(false),
        };
    }
    private async Task<ReportResult> SummaryAsync(ReportFilter filter, CancellationToken ct)
    {
        var from = BusinessPeriod.Utc(filter.From.Date);
        var to = BusinessPeriod.Utc(filter.To.Date.AddDays(1));
        // Grouping on a constant sums in one database query; a window with no rows yields null,
        // and the null-coalescing default turns that into zeros.
        var sales = await db.SalesInvoices.FromSource(db, filter.Source).AsNoTracking().Where(x => x.Status == SalesInvoiceStatus.Posted && x.InvoiceDateUtc >= from && x.InvoiceDateUtc < to)
            .Where(x => !filter.EmployeeId.HasValue || (x.SalesEmployeeId ?? x.CreatedById) == filter.EmployeeId).GroupBy(x => 1)
            .Select(g => new { Total = g.Sum(x => x.TotalAmount), Tax = g.Sum(x => x.TaxAmount) }).FirstOrDefaultAsync(ct) ?? new { Total = 0m, Tax = 0m };
        var credits = await db.SalesCreditNotes.FromSource(db, filter.Source).AsNoTracking().Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to)
            .Where(x => !filter.EmployeeId.HasValue || (x.SalesInvoice.SalesEmployeeId ?? x.SalesInvoice.CreatedById) == filter.EmployeeId).GroupBy(x => 1)
            .Select(g => new { Total = g.Sum(x => x.TotalAmount), Tax = g.Sum(x => x.TaxAmount) }).FirstOrDefaultAsync(ct) ?? new { Total = 0m, Tax = 0m };
        // Debit-note totals are summed in memory because the amounts exist only inside each note's
        // receipt JSON.
        var debits = await DebitsAsync(filter, ct);
        decimal debitTotal = 0, debitTax = 0;
        foreach (var debit in debits)
        {
            var receipt = JsonSerializer.Deserialize<SaleReceipt>(debit.ReceiptJson)!;
            debitTotal += receipt.Total;
            debitTax += receipt.Tax;
        }
        // With an employee filter, receipts are not queried and count as zero. Otherwise only
        // payments on posted invoices dated in the window whose Amount and AppliedAmount are both
        // non-zero are summed, Amount as cash and BankAmount as bank.
        var payments = filter.EmployeeId.HasValue ? new { Cash = 0m, Bank = 0m } : await db.SalesInvoicePayments.FromSource(db, filter.Source).AsNoTracking()
            .Where(x => x.SalesInvoice.Status == SalesInvoiceStatus.Posted && x.Amount != 0 && x.AppliedAmount != 0
                && x.SalesInvoice.InvoiceDateUtc >= from && x.SalesInvoice.InvoiceDateUtc < to)
            .GroupBy(x => 1).Select(g => new { Cash = g.Sum(x => x.Amount), Bank = g.Sum(x => x.BankAmount) })
            .FirstOrDefaultAsync(ct) ?? new { Cash = 0m, Bank = 0m };
        decimal closingValue = 0, closingQuantity = 0; int lowStock = 0;
        // Stock is read as of the exclusive end of the window, and each group of movements goes to
        // StockValuation.Calculate for its closing value and quantity.
        var closing = await LoadBalancesAsync(to, ct);
        foreach (var g in closing)
        {
            var stock = Finance.StockValuation.Calculate(g.Select(x => new Finance.StockValuation.Movement(x.MovementDate, x.Type, x.Quantity, x.UnitCost, x.Id.ToString())));
            closingValue += stock.Value; closingQuantity += stock.Quantity;
            // The threshold is the reorder level plus the minimum level of the group's first
            // movement; with 5 and 3 the threshold is 8, so a closing quantity of 8 counts as low
            // and a zero threshold never does.
            var minimum = g.Select(x => x.ReorderLevel + x.MinimumLevel).FirstOrDefault();
            if (minimum > 0 && stock.Quantity <= minimum) lowStock++;
        }
        // Every summary row is dated one tick before the exclusive end, the last instant of the To
        // day. The stock row puts the closing quantity where the other rows put tax, and its
        // status text depends only on whether any item is low.
        var rows = new List<ReportRow> {
            new(to.AddTicks(-1), "ملخص النشاط", "دفتر الأستاذ", "—", "—", $"مبيعات خالية من الضريبة {sales.Total - sales.Tax:0.##}", sales.Total - sales.Tax, sales.Tax, "إجمالي", sales.Total),
            new(to.AddTicks(-1), "ملخص النشاط", "توثيق المبيعات", "—", "—", $"إشعارات دائنة {credits.Total:0.##} / ضريبة {credits.Tax:0.##}", -credits.Total, -credits.Tax, "إشعار", credits.Total),
            new(to.AddTicks(-1), "ملخص النشاط", "توثيق المبيعات", "—", "—", $"إشعارات مدينة {debitTotal:0.##} / ضريبة {debitTax:0.##}", debitTotal, debitTax, "إشعار", debitTotal),
            new(to.AddTicks(-1), "ملخص النشاط", "الخزينة", "—", "—", "مقبوضات نقدية وبنكية", payments.Cash + payments.Bank, 0, "إجمالي", payments.Cash + payments.Bank),
            new(to.AddTicks(-1), "ملخص النشاط", "المخزون", "—", "—", "القيمة والكمية عند نهاية الفترة", closingValue, closingQuantity, "قيمة", closingValue, null, null, lowStock == 0 ? "سليم" : "يحتاج مراجعة"),
        };
        // Receivables and payables sum the open amounts due before the end of the window; with an
        // employee filter both are zero and neither is queried.
        var db2 = filter.EmployeeId.HasValue ? new { Receivable = 0m, Payable = 0m } : new { Receivable = await db.AccountReceivables.FromSource(db, filter.Source).Where(x => x.DueDateUtc < to).SumAsync(x => x.OpenAmount, ct), Payable = await db.AccountPayables.FromSource(db, filter.Source).Where(x => x.DueDateUtc < to).SumAsync(x => x.OpenAmount, ct) };
        rows.Add(new(to.AddTicks(-1), "ملخص النشاط", "العملاء", "—", "—", "الذمم المدينة المفتوحة", db2.Receivable, 0, "رصيد", db2.Receivable));
        rows.Add(new(to.AddTicks(-1), "ملخص النشاط", "الموردون", "—", "—", "الذمم الدائنة المفتوحة", db2.Payable, 0, "رصيد", db2.Payable));
        // The tax total is sales tax minus credit-note tax; debit-note tax shows only in its own
        // row and is not added here.
        return new(rows, sales.Tax - credits.Tax, employeeScoped: filter.EmployeeId.HasValue);
    }
    private async Task<IReadOnlyList<ReportRow>> PurchaseReturnRowsAsync(ReportFilter filter, bool summary, CancellationToken ct)
    {
        var from = BusinessPeriod.Utc(filter.From.Date);
        var to = BusinessPeriod.Utc(filter.To.Date.AddDays(1));
        // Purchase returns are selected by creation time in the window, and no employee filter
        // applies to them.
        var returns = await db.PurchaseReturns.FromSource(db, filter.Source).AsNoTracking().Include(x => x.PurchaseInvoice).ThenInclude(x => x.Supplier)
            .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to).ToListAsync(ct);
        // With no returns, the settlement and fiscal queries are skipped and an empty list is
        // returned.
        if (returns.Count == 0) return Array.Empty<ReportRow>();
        var ids = returns.Select(x => x.Id).ToList();
        // Settlement allocations are summed per return into cash, bank and advance amounts, and
        // the three together count as the amount refunded.
        var payments = await db.PaymentSettlementAllocations.FromSource(db, filter.Source).AsNoTracking()
            .Where(x => x.PurchaseReturnId.HasValue && ids.Contains(x.PurchaseReturnId.Value))
            .GroupBy(x => x.PurchaseReturnId!.Value)
            .Select(g => new { ReturnId = g.Key, Cash = g.Sum(x => x.CashAmount), Bank = g.Sum(x => x.BankAmount),
                AdvanceTotal = g.Sum(x => x.AdvanceAmount) })
            .ToListAsync(ct);
        var paymentByReturn = payments.ToDictionary(x => x.ReturnId);
        if (summary)
        {
            var returned = returns.Sum(x => x.TotalAmount);
            var tax = returns.Sum(x => x.TaxAmount);
            var reconciled = returns.Sum(x => paymentByReturn.TryGetValue(x.Id, out var value) ? value.Cash + value.Bank + value.AdvanceTotal : 0);
            // Counts credit-note fiscal transactions whose PurchaseCreditNoteId is one of the
            // return ids and whose status is neither SentToTax nor Credited.
            var fiscalPending = await db.SalesIntegrationTransactions.FromSource(db, filter.Source).AsNoTracking()
                .CountAsync(x => x.PurchaseCreditNoteId.HasValue && ids.Contains(x.PurchaseCreditNoteId.Value) &&
                    x.Operation == Domain.Sales.FiscalTransactionOperation.CreditNote &&
                    x.Status != Domain.Sales.FiscalTransactionStatus.SentToTax &&
                    x.Status != Domain.Sales.FiscalTransactionStatus.Credited, ct);
            // Pending fiscal transactions take precedence over the refund check, so the summary
            // reads complete only when nothing is pending and refunds cover the full returned
            // total.
            var status = fiscalPending > 0 ? "اعتماد ضريبي منقوص" : returned > reconciled ? "تسوية منقوصة" : "مكتمل";
            return new[] { new ReportRow(to.AddTicks(-1), "ملخص النشاط", "شراء مرتجع", "—", "—", $"إشعارات {returns.Count} بقيمة {returned:N2}", -returned, -tax, "قيمة", returned, outstanding: status) };
        }
        // One detail row per return, with amounts negated. A return is completed when refunds
        // reach its total, so 200 cash plus 30 advance against 230 is completed, and 229 is
        // partial. Rows are ordered by date and then number.
        return returns.Select(head =>
        {
            paymentByReturn.TryGetValue(head.Id, out var cash); var reconciled = cash is null ? 0m : cash.Cash + cash.Bank + cash.AdvanceTotal;
            return new ReportRow(head.CreatedAtUtc, head.Number, head.PurchaseInvoice.Supplier.NameAr, head.CreatedById.ToString(), head.Id.ToString(),
                $"مشتريات {head.PurchaseInvoice.Number} / استرداد {reconciled:N2} / {head.OfflineOfflinePolicyReason}", -head.TotalAmount, -head.TaxAmount, "شراء مرتجع", null, null, null,
                reconciled >= head.TotalAmount ? "مكتمل: نقد/شيك/سلفة / Completed" : "تسوية منقوصة / Partial", 0, -head.TotalAmount);
        }).OrderBy(x => x.Date).ThenBy(x => x.Number).ToList();
    }
}
