/*
 * Computes the sales report on demand by loading completed invoices and their credit and debit
 * notes into memory, then turning every line into a signed event and every payment into a signed
 * payment event. RunAsync first collects documents by date, widening the set to older invoices
 * that have notes in range. It then builds events for each invoice,
 * optionally keeps only those with a matching terminal origin, and applies the shift, employee,
 * product, category and search filters before grouping. Summarize produces both each row's figures
 * and the grand summary, so both follow the same rules.
 */
using Microsoft.EntityFrameworkCore;

using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Sales;
namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Real-time sales report. Every figure is computed from posted invoices; nothing is stored separately.</summary>
public sealed class SalesAnalyticsService(PosDbContext db) : ISalesAnalyticsService
{
    private PosDbContext db = db;

    /// <summary>Money is rounded to two places, half away from zero.</summary>
    private static decimal Money(decimal x) => decimal.Round(x, 2, MidpointRounding.AwayFromZero);

    public async Task<SalesAnalyticsResult> RunAsync(SalesAnalyticsFilter filter, CancellationToken ct = default)
    {
        // The bounds are the local business days From through To, as a half-open UTC window
        // (at >= from && at < until).
        var from = BusinessPeriod.Utc(filter.From.Date);
        var until = BusinessPeriod.Utc(filter.To.Date.AddDays(1));
        var originFilter = filter.Source ?? OperationSourceFilter.All;

        // && binds tighter than ||, so a note qualifies when it was created in range.
        var creditNotes = await db.SalesCreditNotes.AsNoTracking().Include(x => x.Lines).Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < until).ToListAsync(ct);
        var debitNotes = await db.SalesDebitNotes.AsNoTracking().Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < until).ToListAsync(ct);
        // The parent invoices of the notes load even when they fall outside the range, so the
        // notes keep their invoice's employee. Duplicate ids are harmless because the list is only
        // used with Contains.
        var extraIds = creditNotes.Select(x => x.SalesInvoiceId).Concat(debitNotes.Select(x => x.SalesInvoiceId)).Distinct().ToList();

        // Held and voided invoices are always skipped, even when they have notes, so their notes
        // produce no events.
        var sales = await db.SalesInvoices.AsNoTracking().Include(x => x.Lines).Include(x => x.Payments)
            .Where(x => x.Status == SalesInvoiceStatus.Completed && (x.InvoiceDateUtc >= from && x.InvoiceDateUtc < until || extraIds.Contains(x.Id))).ToListAsync(ct);
        var parentIds = sales.Select(x => x.Id).ToArray();
        // The installment promise of an invoice (its receivable with no credit note) is money the
        // provider owes for the sale, reported as an Installment payment.
        var installmentAmounts = await db.Set<InstallmentReceivable>().AsNoTracking()
            .Where(x => parentIds.Contains(x.InvoiceId) && x.CreditNoteId == null)
            .ToDictionaryAsync(x => x.InvoiceId, x => x.Gross, ct);
        // Credit-note lines name the invoice line they return, which carries the product.
        var sourceLines = sales.SelectMany(x => x.Lines).ToDictionary(x => x.Id);

        // These lookups hold only rows that are not deleted, so a deleted product, user or
        // category falls back to null or "—" later.
        var products = await db.Products.AsNoTracking().Where(x => !x.IsDeleted).ToDictionaryAsync(x => x.Id, ct);
        var users = await db.Users.AsNoTracking().Where(x => !x.IsDeleted).ToDictionaryAsync(x => x.Id, x => x.DisplayName, ct);
        var categories = await db.Categories.AsNoTracking().Where(x => !x.IsDeleted).ToDictionaryAsync(x => x.Id, x => x.NameAr, ct);

        // The ordinal set keeps each warning message once, however many lines trigger it.
        var warnings = new HashSet<string>(StringComparer.Ordinal);

        (Guid Id, string Name) EmployeeFor(SalesInvoice sale) => filter.Attribution == EmployeeAttribution.CreatedBy
            ? (sale.CreatedById ?? Guid.Empty, users.GetValueOrDefault(sale.CreatedById ?? Guid.Empty, "—"))
            : ((sale.SalesEmployeeId ?? sale.CreatedById ?? Guid.Empty), sale.SalesEmployeeName ?? users.GetValueOrDefault(sale.SalesEmployeeId ?? sale.CreatedById ?? Guid.Empty, "—"));

        var events = new List<Event>();
        var payments = new List<PaymentEvent>();

        foreach (var sale in sales)
        {
            // The employee is resolved once per invoice and stamped on all its lines, notes and
            // payments. CreatedBy attribution uses the creator. Otherwise the sales employee is
            // used, falling back to the creator, then to Guid.Empty and "—".
            var employee = EmployeeFor(sale);

            // Builds a line event whose quantity is converted to base units while its sign is
            // kept. For example, -3 becomes ToBaseQuantity(3) * -1. Cost uses the quantity as
            // issued times UnitCost. A default sourceId means the invoice itself is the source.
            Event LineEvent(SalesInvoiceLine line, DateTime at, string kind, decimal quantity, decimal gross, decimal discount, decimal net, decimal tax, bool known, Guid? shift, Guid sourceId = default, string sourceType = nameof(SalesInvoice))
            {
                var unit = ProductUnitService.ReadSnapshot(line.UnitSnapshotJson, line.ProductId);
                var quantityBase = unit == null ? quantity : unit.ToBaseQuantity(Math.Abs(quantity)) * (quantity < 0 ? -1 : 1);
                if (unit != null && unit.BaseFactor != 1m)
                    warnings.Add("الكميات معروضة بمكافئ الوحدة الأساسية لكل صنف من لقطة الفاتورة؛ لا تعني قياسًا موحدًا بين أصناف ذات وحدات مختلفة. / Quantities use each item's issued base-unit equivalent, not one shared measurement across different items.");
                return new(sale.Id, line.ProductId, line.ProductName, line.CategoryId, employee.Id, employee.Name, at, shift, kind, quantityBase, gross, discount, net, tax, line.UnitCost * quantity, known, sourceId == Guid.Empty ? sale.Id : sourceId, sourceType);
            }

            foreach (var line in sale.Lines)
            {
                // Gross, discount, net and tax come from the stored line values; net is the line
                // total less its tax, and cost is marked known.
                events.Add(LineEvent(line, sale.InvoiceDateUtc, "sale", line.Quantity, line.Quantity * line.UnitPrice, line.DiscountAmount, line.LineTotal - line.TaxAmount, line.TaxAmount, true, sale.CashShiftId));
            }

            // Invoice payments are dated at the invoice date, so they fall into the invoice's
            // period; an installment promise counts as an Installment payment.
            foreach (var payment in sale.Payments)
                payments.Add(new(sale.InvoiceDateUtc, sale.CashShiftId, employee.Id, payment.Method, payment.Amount, sale.Id, nameof(SalesInvoice)));
            if (installmentAmounts.TryGetValue(sale.Id, out var installment) && installment != 0)
                payments.Add(new(sale.InvoiceDateUtc, sale.CashShiftId, employee.Id, PaymentMethod.Installment, installment, sale.Id, nameof(SalesInvoice)));

            // Notes honour the same origin filter and are counted once.
            foreach (var note in creditNotes.Where(x => x.SalesInvoiceId == sale.Id))
            {
                // Credit-note lines become negative "return" events with zero cost and CostKnown
                // false, reading product, name and category from the invoice line they return.
                // Any non-zero quantity or net therefore makes the cost of the group unknown.
                foreach (var line in note.Lines)
                {
                    var source = sourceLines.GetValueOrDefault(line.SourceLineId);
                    events.Add(new(sale.Id, source?.ProductId ?? Guid.Empty, source?.ProductName ?? "—", source?.CategoryId ?? Guid.Empty, employee.Id, employee.Name, note.CreatedAtUtc, note.CashShiftId, "return", -line.Quantity, -(line.NetAmount + line.TaxAmount), 0m, -line.NetAmount, -line.TaxAmount, 0, false, note.Id, nameof(SalesCreditNote)));
                }
                // Credit-note payments are refunds, so they are negated.
                foreach (var payment in System.Text.Json.JsonSerializer.Deserialize<List<SalePaymentInput>>(note.RefundPaymentsJson) ?? [])
                    payments.Add(new(note.CreatedAtUtc, note.CashShiftId, employee.Id, payment.Method, -payment.Amount, note.Id, nameof(SalesCreditNote)));
            }
            foreach (var note in debitNotes.Where(x => x.SalesInvoiceId == sale.Id))
            {
                // A debit note raises the invoice's amounts without new goods: one positive
                // "increase" event with no product and an unknown cost, like credit notes.
                events.Add(new(sale.Id, Guid.Empty, "—", Guid.Empty, employee.Id, employee.Name, note.CreatedAtUtc, note.CashShiftId, "increase", 0m, note.GrandTotal, 0m, note.NetTotal, note.TaxTotal, 0, false, note.Id, nameof(SalesDebitNote)));
                foreach (var payment in System.Text.Json.JsonSerializer.Deserialize<List<SalePaymentInput>>(note.PaymentsJson) ?? [])
                    payments.Add(new(note.CreatedAtUtc, note.CashShiftId, employee.Id, payment.Method, payment.Amount, note.Id, nameof(SalesDebitNote)));
            }
        }

        // No origin record means no terminal evidence: it is unattributed, and it must never match a
        // branch/terminal filter nor be double-reported by an unattributed-origins filter.
        if (originFilter.Active)
        {
            // Origins are looked up for every source id that produced an event or a payment.
            var ids = events.Select(x => x.SourceId).Concat(payments.Select(x => x.SourceId)).Distinct().ToArray();
            var origins = await db.OperationOrigins.AsNoTracking().Where(x => ids.Contains(x.EntityId) && (x.EntityType == nameof(SalesInvoice) || x.EntityType == nameof(SalesCreditNote) || x.EntityType == nameof(SalesDebitNote))).ToListAsync(ct);
            var knownOrigins = origins.Select(x => (x.EntityType, x.EntityId)).ToHashSet();
            // A null branch or terminal in the filter matches any origin.
            var selectedOrigins = origins.Where(x => (originFilter.BranchId is null || x.BranchId == originFilter.BranchId)
                && (originFilter.TerminalId is null || x.TerminalId == originFilter.TerminalId))
                .Select(x => (x.EntityType, x.EntityId)).ToHashSet();
            // With UnattributedOnly, only sources that have no origin record are kept. Otherwise a
            // source must have an origin matching the filter, so sources without an origin are
            // dropped.
            bool OriginIncluded(string type, Guid id) => originFilter.UnattributedOnly ? !knownOrigins.Contains((type, id)) : selectedOrigins.Contains((type, id));
            events.RemoveAll(x => !OriginIncluded(x.SourceType, x.SourceId));
            payments.RemoveAll(x => !OriginIncluded(x.SourceType, x.SourceId));
        }

        // Every filter (branch/terminal, product/category/employee, payments) is applied regardless
        // of whether a search string is supplied; the free-text search only adds further narrowing.
        var included = events.Where(x => x.At >= from && x.At < until
            && (filter.ShiftId == null || x.ShiftId == filter.ShiftId) && (filter.EmployeeId == null || x.EmployeeId == filter.EmployeeId)
            && (filter.ProductId == null || x.ProductId == filter.ProductId) && (filter.CategoryId == null || x.CategoryId == filter.CategoryId)).ToList();
        // The trimmed search text is matched case-insensitively as a substring of the product
        // name, employee, product number and barcode joined by spaces. A missing product adds
        // empty text.
        if (!string.IsNullOrWhiteSpace(filter.Search))
            included = included.Where(x => (x.Product + " " + x.Employee + " " + products.GetValueOrDefault(x.ProductId)?.ProductNumber + " " + products.GetValueOrDefault(x.ProductId)?.Barcode).Contains(filter.Search.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        // Periods use the local business day. Weekly grouping steps back to Monday: (DayOfWeek +
        // 6) % 7 is 0 for Monday and 6 for Sunday, so a Sunday moves back six days. Monthly
        // grouping uses the first of the month.
        DateTime Period(Event x) { var day = BusinessPeriod.Local(x.At).Date; return filter.Group switch { AnalyticsGroup.Weekly => day.AddDays(-((((int)day.DayOfWeek) + 6) % 7)), AnalyticsGroup.Monthly => new(day.Year, day.Month, 1), _ => day }; }
        // Time groupings key on the invariant yyyy-MM-dd date, which also serves as their label.
        // Rows with unknown profit sort first, and the rest sort by net sales in descending order.
        IOrderedEnumerable<SalesAnalyticsRow> rows = included.GroupBy(x => filter.Group switch { AnalyticsGroup.ByEmployee => x.EmployeeId.ToString(), AnalyticsGroup.ByProduct => x.ProductId.ToString(), AnalyticsGroup.ByProductEmployee => $"{x.ProductId}:{x.EmployeeId}", AnalyticsGroup.ByCategory => x.CategoryId.ToString(), _ => Period(x).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) }).Select(g =>
        {
            // The first event of a group supplies the ids and names, since all of its events share
            // the grouped key.
            var first = g.First(); var product = products.GetValueOrDefault(first.ProductId);
            var productRow = filter.Group is AnalyticsGroup.ByProduct or AnalyticsGroup.ByProductEmployee;
            var employeeRow = filter.Group is AnalyticsGroup.ByEmployee or AnalyticsGroup.ByProductEmployee;
            var label = filter.Group switch { AnalyticsGroup.ByEmployee => first.Employee, AnalyticsGroup.ByProduct or AnalyticsGroup.ByProductEmployee => first.Product, AnalyticsGroup.ByCategory => categories.GetValueOrDefault(first.CategoryId, "—"), _ => g.Key };
            // Product number and barcode are filled only for product groupings. Category is filled
            // for category and product groupings, and the period only for daily, weekly and
            // monthly groupings.
            return new SalesAnalyticsRow(g.Key, label, productRow ? first.ProductId : null, productRow ? product?.ProductNumber : null, productRow ? product?.Barcode : null, filter.Group == AnalyticsGroup.ByCategory ? first.CategoryId : productRow ? first.CategoryId : null, employeeRow ? first.EmployeeId : null, employeeRow ? first.Employee : "—", filter.Group is AnalyticsGroup.Daily or AnalyticsGroup.Weekly or AnalyticsGroup.Monthly ? Period(first) : null, SalesAnalyticsService.Summarize(g));
        }).OrderByDescending(x => x.Metrics.GrossProfit is null).ThenByDescending(x => x.Metrics.NetSales);
        // The summary covers all included events, regardless of grouping.
        var summary = SalesAnalyticsService.Summarize(included);

        // Payments honour only the date, shift and employee filters, not product, category or
        // search. For each method, inflows, outflows as a positive figure, and the net are
        // reported: 100 and -30 give 100, 30 and 70.
        var methods = payments.Where(x => x.At >= from && x.At < until
            && (filter.ShiftId == null || x.ShiftId == filter.ShiftId) && (filter.EmployeeId == null || x.EmployeeId == filter.EmployeeId))
            .GroupBy(x => x.Method).Select(g => new AnalyticsPayment(g.Key.ToString(), g.Where(x => x.Amount > 0).Sum(x => x.Amount),
                -g.Where(x => x.Amount < 0).Sum(x => x.Amount), g.Sum(x => x.Amount))).ToList();

        // Detail events are listed newest first.
        return new(filter, summary, rows.ToList(), methods, warnings.ToList());
    }

    /// <summary>
    /// A zero quantity returns zeros without calculating. Otherwise the taxable net is the line
    /// total minus its tax.
    /// </summary>
    private static (decimal TaxableNet, decimal Tax, decimal Discount) Calculate(decimal quantity, decimal price, decimal discount, decimal rate)
    {
        if (quantity == 0)
            return (0, 0, 0);
        var line = InvoiceCalculator.CalculateLine(quantity, price, discount, rate);
        return (line.Total - line.Tax, line.Tax, line.Discount);
    }

    private static SalesMetrics Summarize(IEnumerable<Event> source)
    {
        // A cost counts as unknown only for events that carry a quantity or a net amount.
        // Zero-amount lines without a known cost therefore do not hide profit.
        var x = source.ToList(); var net = x.Sum(y => y.Net); var tax = x.Sum(y => y.Tax); var unknown = x.Count(y => !y.CostKnown && (y.Quantity != 0 || y.Net != 0));
        // A single unknown cost makes the total cost and the profit null.
        var cost = unknown == 0 ? x.Sum(y => y.Cost) : (decimal?)null; var profit = cost is null ? null : net - cost;
        // The invoice count is taken from distinct invoice ids of "sale" events only. Returns are
        // reported as a positive gross figure. The margin is profit / net * 100, rounded, and is
        // null when net is zero or negative: a net of 200 with a profit of 50 gives 25.00.
        return new(x.Where(y => y.Kind == "sale").Select(y => y.InvoiceId).Distinct().Count(), x.Sum(y => y.Quantity),
            x.Where(y => y.Kind == "sale").Sum(y => y.Gross), x.Sum(y => y.Discount), -x.Where(y => y.Kind == "return").Sum(y => y.Net + y.Tax),
            net, tax, net + tax, cost, profit, profit is null || net <= 0 ? null : Money(profit.Value / net * 100), unknown,
            x.Where(y => y.Kind == "increase").Sum(y => y.Net + y.Tax));
    }

    /// <summary>
    /// Sales and increases carry positive amounts, and returns carry negative ones, so plain sums
    /// yield net figures. SourceType and SourceId name the document used for origin matching.
    /// </summary>
    private sealed record Event(Guid InvoiceId, Guid ProductId, string Product, Guid CategoryId, Guid EmployeeId,
        string Employee, DateTime At, Guid? ShiftId, string Kind, decimal Quantity, decimal Gross, decimal Discount,
        decimal Net, decimal Tax, decimal Cost, bool CostKnown, Guid SourceId, string SourceType);

    /// <summary>
    /// Amount is positive for money received and negative for money paid out, which is how the
    /// per-method totals split inflows and outflows.
    /// </summary>
    private sealed record PaymentEvent(DateTime At, Guid? ShiftId, Guid EmployeeId, PaymentMethod Method, decimal Amount, Guid SourceId, string SourceType);
}
