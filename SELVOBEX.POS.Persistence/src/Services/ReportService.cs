/*
 * Turns a report filter into report rows: it resolves the caller, narrows the filter to what that
 * caller may see, sends it to the builder for the requested report and, for some operational runs,
 * stores a snapshot of the result. Builders that filter by date share one half-open window, from
 * the start of the From day up to the start of the day after To. Sales figures combine posted
 * invoices, credit notes and debit notes, and debit-note amounts come from the receipt JSON stored
 * on each note. Purchase-return rows add up settlement allocations to show how much of each return
 * has been refunded.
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
public sealed partial class ReportService(PosDbContext db, ICurrentUser? currentUser = null) : IReportService
{
    /// <summary>
    /// Loads debit notes created in the window, with their invoice and customer and without change
    /// tracking; with an employee filter, a note counts when its invoice's sales employee, or the
    /// invoice creator if none is set, matches.
    /// </summary>
    private Task<List<SalesDebitNote>> DebitsAsync(ReportFilter filter, CancellationToken ct)
    {
        var from = BusinessPeriod.Utc(filter.From.Date);
        var to = BusinessPeriod.Utc(filter.To.Date.AddDays(1));
        return db.SalesDebitNotes.FromSource(db, filter.Source)
            .AsNoTracking().Include(x => x.SalesInvoice).ThenInclude(x => x.Customer)
            .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to && (!filter.EmployeeId.HasValue ||
                (x.SalesInvoice.SalesEmployeeId ?? x.SalesInvoice.CreatedById) == filter.EmployeeId)).ToListAsync(ct);
    }
    /// <summary>
    /// Active users by display name, the employee choices of the report filter.
    /// </summary>
    public async Task<IReadOnlyList<ReportEmployee>> GetEmployeesAsync(CancellationToken ct = default)
        => await db.Users.AsNoTracking().Where(x => x.IsActive).OrderBy(x => x.DisplayName)
            .Select(x => new ReportEmployee(x.Id, x.DisplayName)).ToListAsync(ct).ConfigureAwait(false);
    private async Task<ReportResult> CategoriesAsync(ReportFilter filter, CancellationToken ct)
    {
        var from = BusinessPeriod.Utc(filter.From.Date);
        var to = BusinessPeriod.Utc(filter.To.Date.AddDays(1));
        // Only posted invoices count, and their lines are loaded eagerly because VAT is grouped
        // per line rather than per invoice.
        var sales = await db.SalesInvoices.FromSource(db, filter.Source).AsNoTracking().Include(x => x.Lines)
            .Where(x => x.Status == SalesInvoiceStatus.Completed && x.InvoiceDateUtc >= from && x.InvoiceDateUtc < to &&
                (!filter.EmployeeId.HasValue || (x.SalesEmployeeId ?? x.CreatedById) == filter.EmployeeId)).ToListAsync(ct);
        var ids = sales.Select(x => x.Id).ToList();
        // The breakdown is refused when any sales-side revision references one of these invoices
        // or was created inside the window, even if that revision belongs to an invoice outside
        // the employee filter.
        if (await db.DocumentRevisions.AnyAsync(x => !x.Purchase && (ids.Contains(x.DocumentId) || x.CreatedAtUtc >= from && x.CreatedAtUtc < to), ct))
            throw new InvalidOperationException("تتطلب تسويات الفواتير مراجعة قبل عرض توزيع الضريبة بحسب الأصناف / Review invoice adjustments before the VAT category breakdown");
        var values = new List<(string Category, decimal Rate, string Code, string Reason, decimal Net, decimal Tax)>();
        // A line with no category is shown as "S" when its rate is above zero and as "Unspecified"
        // otherwise; net is the line total minus its tax, so a 115 line with 15 tax adds 100 net
        // and 15 tax.
        foreach (var invoice in sales) foreach (var line in invoice.Lines)
            values.Add((line.TaxCategory ?? (line.TaxRate > 0 ? "S" : "Unspecified"), line.TaxRate, line.TaxReasonCode, line.TaxReasonText, line.LineTotal - line.TaxAmount, line.TaxAmount));
        var credits = await db.SalesCreditNotes.FromSource(db, filter.Source).AsNoTracking().Include(x => x.Lines)
            .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to && (!filter.EmployeeId.HasValue ||
                (x.SalesInvoice.SalesEmployeeId ?? x.SalesInvoice.CreatedById) == filter.EmployeeId)).ToListAsync(ct);
        // Credit-note lines carry no tax classification of their own here, so the category, rate
        // and reason are read from the invoice line each one credits.
        var sourceIds = credits.SelectMany(x => x.Lines).Select(x => x.SourceLineId).Distinct().ToList();
        var sourcesById = await db.SalesInvoiceLines.AsNoTracking().Where(x => sourceIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, ct);
        foreach (var credit in credits) foreach (var line in credit.Lines)
        {
            // A credit line whose source invoice line is not in the dictionary makes this lookup
            // throw, so the whole report fails rather than leaving the amount out.
            var source = sourcesById[line.SourceLineId];
            // Credit amounts are negated so that each group's sums come out net of credit notes.
            values.Add((source.TaxCategory ?? (source.TaxRate > 0 ? "S" : "Unspecified"), source.TaxRate,
                source.TaxReasonCode, source.TaxReasonText, -line.NetAmount, -line.TaxAmount));
        }
        // Debit-note lines come from each note's stored receipt JSON, using its category, rate and
        // reason as recorded there.
        foreach (var debit in await DebitsAsync(filter, ct))
        {
            var receipt = JsonSerializer.Deserialize<SaleReceipt>(debit.ReceiptJson)!;
            foreach (var line in receipt.Lines) values.Add((line.TaxCategory, line.TaxRate, line.TaxReasonCode, line.TaxReasonText, line.Total - line.Tax, line.Tax));
        }
        // Groups by category, rate, reason code and reason text. The label uses up to two
        // decimals, so rate 15 gives "S 15%" and 5.5 gives "S 5.5%". Each row's amount is net plus
        // tax, and only the "Unspecified" group is marked for review.
        var rows = values.GroupBy(x => new { x.Category, x.Rate, x.Code, x.Reason }).Select(g => new ReportRow(from,
            $"{g.Key.Category} {g.Key.Rate:0.##}%", "مبيعات بحسب الضريبة / Sales VAT category", "—", "—",
            $"{g.Key.Code} {g.Key.Reason}", null, g.Sum(x => x.Net + x.Tax), g.Key.Category == "Unspecified" ? "يلزم تصنيف / Review" : "مسجل / Recorded",
            g.Sum(x => x.Net), g.Sum(x => x.Tax))).OrderBy(x => x.Number).ToList();
        // The search runs after grouping, against the label and the reason text and ignoring case,
        // so it removes whole groups and never single lines.
        if (!string.IsNullOrWhiteSpace(filter.Search)) rows = rows.Where(x => (x.Number + " " + x.Description).Contains(filter.Search, StringComparison.OrdinalIgnoreCase)).ToList();
        // The report total is the sum of output tax over the remaining rows.
        return new(rows, rows.Sum(x => x.Tax),
            "تفصيل ضريبة المخرجات بعد الإشعارات الدائنة؛ ليس إقرارًا ضريبيًا ولا يتضمن خصم ضريبة المدخلات / Output VAT after credit notes; not a VAT return and excludes input-tax deductibility");
    }
    /// <summary>
    /// Receipt, payment and expense vouchers get their own labels, and every other type gets the
    /// generic one.
    /// </summary>
    private static string VoucherName(VoucherType type) => type switch { VoucherType.Receipt => "سند قبض", VoucherType.Payment => "سند دفع", VoucherType.Expense => "مصروف", _ => "سند" };
    /// <summary>
    /// Returns the tax change a revision makes: for each original line, the tax at the revised
    /// quantity, price and discount minus the tax at the original values, so a return yields a
    /// negative figure.
    /// </summary>
    private static decimal RevisionTax(DocumentRevision revision)
    {
        var details = JsonSerializer.Deserialize<DocumentDetails>(revision.BeforeJson);
        var changes = JsonSerializer.Deserialize<List<DocumentChange>>(revision.AfterJson);
        // A revision whose before or after JSON deserializes to null stops the report instead of
        // being treated as zero.
        if (details is null || changes is null) throw new InvalidOperationException("تعذر قراءة تسوية الفاتورة / Invalid invoice revision");
        decimal tax = 0;
        foreach (var line in details.Lines)
        {
            // Exactly one change must match each original line; none or several make Single throw.
            var change = changes.Single(x => x.LineId == line.Id);
            // For a return, the change quantity is the amount taken back and the rest remains; for
            // any other revision, the change gives the new quantity, price and discount directly.
            var quantity = revision.IsReturn ? line.Quantity - change.Quantity : change.Quantity;
            // A return spreads the discount over the remaining quantity, rounded to two places: a
            // line of 4 with a discount of 10 that returns 1 keeps 3 and a discount of 7.5. An
            // original quantity of zero gives a zero discount and avoids dividing by zero.
            var discount = revision.IsReturn ? line.Quantity == 0 ? 0 : decimal.Round(line.Discount * quantity / line.Quantity, 2) : change.Discount;
            var price = revision.IsReturn ? line.Price : change.Price;
            // Quantities of zero or less add no tax on either side, so a line returned in full
            // contributes only minus its original tax.
            tax += quantity <= 0 ? 0 : Domain.Sales.InvoiceCalculator.CalculateLine(quantity, price, discount, line.TaxRate).Tax;
            tax -= line.Quantity <= 0 ? 0 : Domain.Sales.InvoiceCalculator.CalculateLine(line.Quantity, line.Price, line.Discount, line.TaxRate).Tax;
        }
        return tax;
    }
    /// <summary>
    /// Each inventory movement type gets its own label, and unknown types get a generic one.
    /// </summary>
    private static string MovementName(InventoryMovementType type) => type switch { InventoryMovementType.Sale => "بيع مخزون", InventoryMovementType.Purchase => "شراء مخزون", InventoryMovementType.SalesReturn => "مرتجع بيع", InventoryMovementType.PurchaseReturn => "مرتجع شراء", InventoryMovementType.OpeningBalance => "رصيد افتتاحي", InventoryMovementType.PositiveAdjustment => "تسوية زيادة", InventoryMovementType.NegativeAdjustment => "تسوية نقص", _ => "حركة مخزون" };

    /// <summary>
    /// The report builders by kind: the movement collection and breakdowns of QueryAsync, with the
    /// period profit and VAT summaries and the VAT category breakdown routed first.
    /// </summary>
    private async Task<ReportResult> RunCoreAsync(ReportFilter filter, CancellationToken ct)
    {
        if (filter.Kind is ReportKind.Business or ReportKind.Vat) return await PeriodReportAsync(filter, ct);
        if (filter.Kind == ReportKind.VatCategories) return await CategoriesAsync(filter, ct);
        return await QueryAsync(filter, ct);
    }

    /// <summary>
    /// The report as the web follow-up pages build it: the same per-kind builders as RunAsync,
    /// without the activity record and notices that belong to the desktop report screen.
    /// </summary>
    public Task<ReportResult> BuildAsync(ReportFilter filter, CancellationToken ct = default) => RunCoreAsync(filter, ct);
}
