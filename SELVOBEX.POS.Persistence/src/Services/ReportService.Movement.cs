/*
 * Builds the movement report by first routing ranking, category and summary kinds to their own
 * builders, then collecting one ReportRow per document from each source that the requested kind
 * includes, all within a half-open business-day range. Sales and purchase rows are then corrected
 * by summed document revisions, and sales returns and debit notes are added before fiscal status
 * is annotated. The combined list is narrowed by fiscal state, employee and search text, then
 * sorted newest first. The user-name lookup and date bounds are shared by every source query, so
 * they must be built before any rows are collected.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<ReportResult> QueryAsync(ReportFilter filter, CancellationToken ct = default)
    {
        // Only the date parts are compared, so From and To on the same day with To earlier in the
        // clock is still accepted.
        if (filter.To.Date < filter.From.Date) throw new ArgumentException("تاريخ النهاية يجب ألا يسبق البداية.");
        if (filter.Kind == ReportKind.TopCategories) return await CategoriesAsync(filter, ct);
        // These kinds return a complete result from ReportBreakdowns and never reach the movement
        // collection below; the switch default covers PaymentMethodPerformance.
        if (filter.Kind is ReportKind.TopProducts or ReportKind.CategoryPerformance or ReportKind.EmployeePerformance or ReportKind.PaymentMethodPerformance)
        {
            var b = new ReportBreakdowns(db);
            return filter.Kind switch { ReportKind.TopProducts => await b.TopProductsAsync(filter, ct), ReportKind.CategoryPerformance => await b.ByCategoryAsync(filter, ct), ReportKind.EmployeePerformance => await b.ByEmployeeAsync(filter, ct), _ => await b.PaymentMethodsAsync(filter, ct) };
        }
        if (filter.Kind is ReportKind.TotalSalesBySeller) return await new ReportBreakdowns(db).ByEmployeeAsync(filter, ct);
        if (filter.Kind is ReportKind.TotalSalesByClient) return await ClientTotalsAsync(filter, ct);
        // The range runs from the start of From's day up to, but excluding, the start of the day
        // after To, so From equal to To covers exactly one full business day.
        var from = BusinessPeriod.Utc(filter.From.Date); var to = BusinessPeriod.Utc(filter.To.Date.AddDays(1));
        // Query filters are ignored so creators of every row resolve to a display name; a user
        // still missing falls back to the raw user ID.
        var users = await db.Users.IgnoreQueryFilters().ToDictionaryAsync(x => x.Id, x => x.DisplayName, ct);
        var rows = new List<ReportRow>();
        string User(Guid? id) => id is { } value ? users.GetValueOrDefault(value, value.ToString()) : "—";
        // Profit is the net (total less tax) less the saved unit cost of each line: net 100 with
        // lines costing 60 leaves 40.
        if (filter.Kind is ReportKind.All or ReportKind.Sales) rows.AddRange((await OperationSourceQueries.FromSource(db.SalesInvoices, db, filter.Source).AsNoTracking().Include(x => x.Customer).Include(x => x.Lines).AsSplitQuery().Where(x => x.InvoiceDateUtc >= from && x.InvoiceDateUtc < to).ToListAsync(ct)).Select(x => new ReportRow(x.InvoiceDateUtc, x.InvoiceNumber, "بيع", x.Customer?.Name ?? "عميل نقدي/Cash", User(x.SalesEmployeeId ?? x.CreatedById), x.SalesEmployeeName ?? "", null, x.GrandTotal, x.Status.ToString(), x.GrandTotal - x.TaxTotal, x.TaxTotal, x.GrandTotal - x.TaxTotal - x.Lines.Sum(l => l.Quantity * l.UnitCost), x.SalesEmployeeId ?? x.CreatedById) { DocumentId = x.Id, DocumentKind = "SALE" }));
        if (filter.Kind is ReportKind.All or ReportKind.Purchases) rows.AddRange((await OperationSourceQueries.FromSource(db.PurchaseInvoices, db, filter.Source).AsNoTracking().Include(x => x.Supplier).Where(x => x.InvoiceDateUtc >= from && x.InvoiceDateUtc < to).ToListAsync(ct)).Select(x => new ReportRow(x.InvoiceDateUtc, x.InvoiceNumber, "شراء", x.Supplier?.Name ?? "مورد نقدي/Cash", User(x.CreatedById), x.SupplierInvoiceNumber ?? "", null, x.GrandTotal, "مسجلة / Recorded", x.GrandTotal - x.TaxTotal, x.TaxTotal, 0m, x.CreatedById) { DocumentId = x.Id, DocumentKind = "PURCHASE" }));
        if (filter.Kind is ReportKind.All or ReportKind.Purchases) rows.AddRange(await PurchaseReturnRowsAsync(filter, false, ct));
        // A stock row carries the quantity change and, as its amount, the balance it left.
        if (filter.Kind is ReportKind.All or ReportKind.Inventory) rows.AddRange((await OperationSourceQueries.FromSource(db.InventoryMovements, db, filter.Source).AsNoTracking().Include(x => x.Product).Where(x => x.MovementDateUtc >= from && x.MovementDateUtc < to).ToListAsync(ct)).Select(x => new ReportRow(x.MovementDateUtc, x.ReferenceType, "مخزون / Inventory", $"{x.Product?.NameAr}:{x.Product?.ProductNumber}", User(x.CreatedById), x.Notes ?? "", x.QuantityChange, x.BalanceAfter, MovementName(x.Type), EmployeeId: x.CreatedById) { DocumentId = x.ReferenceId }));
        if (filter.Kind is ReportKind.All or ReportKind.Vouchers) rows.AddRange((await OperationSourceQueries.FromSource(db.Vouchers, db, filter.Source).AsNoTracking().Include(x => x.Customer).Include(x => x.Supplier).Where(x => x.VoucherDateUtc >= from && x.VoucherDateUtc < to).ToListAsync(ct)).Select(x => new ReportRow(x.VoucherDateUtc, x.Number, VoucherName(x.Type), x.PartyName ?? x.Customer?.Name ?? x.Supplier?.Name ?? "", User(x.CreatedById), x.Description, null, x.Amount, x.IsVoided ? "ملغى / Voided" : "معتمد / Approved", EmployeeId: x.CreatedById) { DocumentId = x.Id, DocumentKind = x.Type.ToString().ToUpperInvariant() }));
        if (filter.Kind is ReportKind.All or ReportKind.Vouchers) rows.AddRange((await OperationSourceQueries.FromSource(db.VoucherReversals, db, filter.Source).AsNoTracking().Include(x => x.Voucher).ThenInclude(x => x!.Customer).Include(x => x.Voucher).ThenInclude(x => x!.Supplier).Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to).ToListAsync(ct)).Select(x => new ReportRow(x.CreatedAtUtc, x.Number.Length > 0 ? x.Number : $"{x.Voucher!.Number}-R", "VoucherReversal", x.Voucher!.PartyName ?? x.Voucher.Customer?.Name ?? x.Voucher.Supplier?.Name ?? "", User(x.CreatedById), x.Reason, null, x.Voucher.Amount, "Reversal", EmployeeId: x.CreatedById) { DocumentId = x.Id, DocumentKind = "VOUCHER_CANCEL" }));
        if (filter.Kind is ReportKind.All or ReportKind.Shifts)
        {
            var shifts = await OperationSourceQueries.FromSource(db.CashShifts, db, filter.Source).AsNoTracking().Where(x => x.OpenedAtUtc >= from && x.OpenedAtUtc < to).ToListAsync(ct);
            var live = new Dictionary<Guid, ShiftSummary>();
            // Open shifts are refreshed through ShiftService so their current figures are shown;
            // closed shifts keep the stored ones.
            foreach (var shift in shifts.Where(x => x.Status == CashShiftStatus.Open)) live[shift.Id] = await new ShiftService(db).RefreshAsync(shift.Id, ct);
            rows.AddRange(shifts.Select(s => new ReportRow(s.OpenedAtUtc, live.TryGetValue(s.Id, out var ls) ? ls.Number : ShiftNumberDisplay.Short(s.Number), "Shift", User(s.UserId), User(s.UserId), s.Notes ?? "", null, live.TryGetValue(s.Id, out var open) ? open.ExpectedCash : s.ActualCash, s.Status.ToString(), EmployeeId: s.UserId) { DocumentId = s.Id, DocumentKind = s.Status == CashShiftStatus.Open ? "SHIFT_OPEN" : "SHIFT_CLOSE" }));
        }
        if (filter.Kind is ReportKind.All or ReportKind.Sales or ReportKind.Purchases)
        {
            // With All, revisions of both kinds load; otherwise only purchase or only sales
            // revisions load, matching the requested kind.
            var revisions = await db.DocumentRevisions.AsNoTracking().Where(x => filter.Kind == ReportKind.All || (filter.Kind == ReportKind.Purchases ? x.Purchase : !x.Purchase)).ToListAsync(ct);
            var taxChanges = revisions.ToDictionary(x => x.Id, RevisionTax);
            // Revisions are grouped by document number so several amendments to one document are
            // netted into a single correction of its row.
            foreach (var group in revisions.GroupBy(x => x.Number))
            {
                // Only the first row carrying the number and one of the two labelled types is
                // corrected; groups with no such row are skipped.
                var current = rows.FindIndex(x => x.Number == group.Key && x.Type is "بيع" or "شراء");
                if (current < 0) continue;
                var total = group.Sum(x => x.TotalChange);
                var tax = group.Sum(x => taxChanges.GetValueOrDefault(x.Id));
                // Amount drops by the total change, Tax by the tax change, and Net by their
                // difference; a total change of 23 with tax 3 lowers Amount by 23, Tax by 3 and
                // Net by 20.
                rows[current] = rows[current] with { Amount = rows[current].Amount - total, Net = rows[current].Net - (total - tax), Tax = rows[current].Tax - tax };
            }
            // Separate amendment rows are listed only when the source filter is active and lets
            // the revision through; otherwise the list is empty and none are added. They carry the
            // change as a reduction.
            var visible = filter.Source?.Active == true ? await OperationSourceQueries.FromSource(db.DocumentRevisions, db, filter.Source).Select(x => x.Id).ToListAsync(ct) : [];
            rows.AddRange(revisions.Where(x => visible.Contains(x.Id)).Select(x => new ReportRow(x.CreatedAtUtc, x.Number, x.Purchase ? "تعديل شراء" : "تعديل بيع", "—", User(x.CreatedById), x.Reason, null, -x.TotalChange, "AMENDMENT", -(x.TotalChange - taxChanges.GetValueOrDefault(x.Id)), -taxChanges.GetValueOrDefault(x.Id), 0m, x.CreatedById) { DocumentId = x.DocumentId }));
        }
        if (filter.Kind is ReportKind.All or ReportKind.Sales)
        {
            var credits = await OperationSourceQueries.FromSource(db.SalesCreditNotes, db, filter.Source).AsNoTracking().Include(x => x.SalesInvoice).ThenInclude(x => x!.Customer).Include(x => x.Lines).AsSplitQuery().Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to).ToListAsync(ct);
            // Original invoice line IDs are collected once so their unit costs load in a single
            // query instead of one per credit note.
            var returnedLines = credits.SelectMany(x => x.Lines).Select(x => x.SourceLineId).Distinct().ToList();
            var returnCosts = await db.SalesInvoiceLines.AsNoTracking().Where(x => returnedLines.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.UnitCost, ct);
            // Amounts are negated so returns reduce totals, while profit is computed from positive
            // values: net 50 and two returned units costing 20 each give 50 − 40 = 10. A source
            // line with no cost found counts as zero cost.
            rows.AddRange(credits.Select(x => new ReportRow(x.CreatedAtUtc, x.Number, "SalesReturn", x.SalesInvoice?.Customer?.Name ?? "", User(x.CreatedById), x.Reason, null, -x.GrandTotal, "صادر / Issued", -x.NetTotal, -x.TaxTotal, x.NetTotal - x.Lines.Sum(l => returnCosts.GetValueOrDefault(l.SourceLineId) * l.Quantity), x.CreatedById) { DocumentId = x.Id, DocumentKind = "SALE_RETURN" }));
        }
        if (filter.Kind is ReportKind.All or ReportKind.Sales)
        {
            var debits = await DebitsAsync(filter, ct);
            // A debit note's amount is its net plus VAT, with no cost or profit.
            rows.AddRange(debits.Select(x => new ReportRow(x.CreatedAtUtc, x.Number, "SalesDebitNote", x.SalesInvoice?.Customer?.Name ?? "", User(x.CreatedById), x.Reason, null, x.GrandTotal, "صادر / Issued", x.NetTotal, x.TaxTotal, 0m, x.CreatedById) { DocumentId = x.Id, DocumentKind = "DEBIT" }));
            // Fiscal status is attached only when sales are part of the report, after every row
            // has been collected.
            rows = await new FiscalStatusReader(db).AnnotateReportAsync(rows, ct);
        }
        // Null, empty or "ALL" means no fiscal filter; any other value keeps only rows whose
        // annotated state matches exactly.
        if (filter.FiscalState is not (null or "" or "ALL")) rows = [.. rows.Where(x => x.FiscalState == filter.FiscalState)];
        // A row stays only when it is booked to the chosen employee: the seller of a sale, otherwise
        // the user who recorded it.
        if (filter.EmployeeId is { } emp) rows = [.. rows.Where(r => r.EmployeeId == emp)];
        // The search text is shortened the same way shift numbers are displayed, then matched
        // case-insensitively against the joined text fields of each row.
        if (!string.IsNullOrWhiteSpace(filter.Search)) { var q = SELVOBEX.POS.Domain.Shifts.ShiftNumberDisplay.Short(filter.Search.Trim()); rows = [.. rows.Where(x => $"{x.Number} {x.Type} {x.Party} {x.Employee} {x.Description} {x.Status}".Contains(q, StringComparison.OrdinalIgnoreCase))]; }
        rows = [.. rows.OrderByDescending(x => x.Date)];
        // The total is left at zero for All because it would mix sales, purchases, stock and cash,
        // and the bilingual note explains that; any single kind sums its row amounts.
        return new(rows, filter.Kind == ReportKind.All ? 0 : rows.Sum(x => x.Amount), filter.Kind == ReportKind.All ? "أنواع الحركات مختلفة؛ لا تجمع مبالغها كإيراد / Mixed movements have no meaningful combined total" : null);
    }

    /// <summary>
    /// Completed sales per customer in the window, largest first: invoice count as the quantity,
    /// the total with tax as the amount, and net and tax beside it. Walk-in sales group as cash.
    /// </summary>
    private async Task<ReportResult> ClientTotalsAsync(ReportFilter filter, CancellationToken ct)
    {
        var from = BusinessPeriod.Utc(filter.From.Date); var to = BusinessPeriod.Utc(filter.To.Date.AddDays(1));
        var sales = await OperationSourceQueries.FromSource(db.SalesInvoices, db, filter.Source).AsNoTracking().Include(x => x.Customer)
            .Where(x => x.Status == SalesInvoiceStatus.Completed && x.InvoiceDateUtc >= from && x.InvoiceDateUtc < to
                && (!filter.EmployeeId.HasValue || (x.SalesEmployeeId ?? x.CreatedById) == filter.EmployeeId)).ToListAsync(ct);
        var rows = sales.GroupBy(x => x.CustomerId).Select(g => new ReportRow(to.AddTicks(-1), g.First().Customer?.Number ?? "—",
                "مبيعات حسب العميل / Sales by client", g.First().Customer?.Name ?? "عميل نقدي/Cash", "—", $"{g.Count()} فاتورة / invoices",
                g.Count(), g.Sum(x => x.GrandTotal), "مكتملة / Completed", g.Sum(x => x.GrandTotal - x.TaxTotal), g.Sum(x => x.TaxTotal)))
            .OrderByDescending(x => x.Amount).ToList();
        if (!string.IsNullOrWhiteSpace(filter.Search)) rows = rows.Where(x => MatchesSearch(x, filter.Search)).ToList();
        return new ReportResult(rows, rows.Sum(x => x.Amount));
    }
}
