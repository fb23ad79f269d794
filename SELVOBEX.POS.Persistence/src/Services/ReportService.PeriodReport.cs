/*
 * Builds one period report, either a gross-profit summary or a supporting VAT summary, from
 * completed sales, purchases, fees, returns, credit and debit notes, revisions and cost variances.
 * Each source is read with the same source filter and half-open date range and rolled into
 * ReportRow entries, mostly one per business day. The same entries feed the total: output VAT
 * minus a running input-VAT figure for VAT returns, or net sales for profit and loss. The rows are
 * re-sorted after each batch is added, the search filter runs last, and each row is added only
 * when the report kind needs it.
 */
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Identity;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using System.Globalization;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Reads every source into memory and returns the rows, the kind-dependent total and a
    /// narrative with any sales analytics warnings appended.
    /// </summary>
    private async Task<ReportResult> PeriodReportAsync(ReportFilter filter, CancellationToken ct)
    {
        var from = BusinessPeriod.Utc(filter.From.Date);
        // The upper bound is the start of the day after filter.To and every query uses "< to", so
        // the whole of the To day is included. For example, From 2024-03-01 and To 2024-03-31
        // cover up to, but not including, the start of April 1.
        var to = BusinessPeriod.Utc(filter.To.Date.AddDays(1));
        var invoiceQuery = db.SalesInvoices.FromSource(db, filter.Source).AsNoTracking().Include(x => x.Lines).Where(x => x.Status == SalesInvoiceStatus.Completed && x.InvoiceDateUtc >= from && x.InvoiceDateUtc < to);
        // Sales are credited to the sales employee when one is set, and otherwise to the user who
        // created the invoice.
        if (filter.EmployeeId is { } employee) invoiceQuery = invoiceQuery.Where(x => (x.SalesEmployeeId ?? x.CreatedById) == employee);
        var invoices = await invoiceQuery.ToListAsync(ct);
        var purchaseQuery = db.PurchaseInvoices.FromSource(db, filter.Source).AsNoTracking().Include(x => x.Supplier).Include(x => x.Lines)
            .Where(x => x.InvoiceDateUtc >= from && x.InvoiceDateUtc < to);
        if (filter.EmployeeId is { } purchaser) purchaseQuery = purchaseQuery.Where(x => x.CreatedById == purchaser);
        var purchases = await purchaseQuery.ToListAsync(ct);
        // Starts input VAT from each purchase line's recoverable tax, using the full tax amount
        // when no recoverable amount was saved. Fee and return adjustments later in the method add
        // to or subtract from this figure.
        var inputVat = purchases.Sum(p => p.Lines.Sum(l => l.RecoverableTaxAmount ?? l.TaxAmount));
        var expenses = filter.Kind is ReportKind.ProfitLoss
            ? await OperatingExpenseLedger.ReadAsync(db, from, to, filter.EmployeeId, filter.Source, ct)
            : [];
        var rows = new List<ReportRow>();
        foreach (var sale in invoices.GroupBy(x => BusinessPeriod.Local(x.InvoiceDateUtc).Date))
        {
            var net = sale.Sum(x => x.Subtotal - x.DiscountTotal);
            var tax = sale.Sum(x => x.TaxTotal);
            // Despite its name, this value is net sales minus the saved unit cost times quantity,
            // which is gross profit. It fills the last row field, which the purchase rows set to
            // 0.
            var cost = net - sale.Sum(x => x.Lines.Sum(l => l.UnitCost * l.Quantity));
            rows.Add(new(BusinessPeriod.Utc(sale.Key), sale.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "مبيعات / Sales", "—", "—", $"{sale.Count()} فاتورة / invoices", default, net + tax, "مكتملة / Completed", net, tax, cost));
        }
        foreach (var purchase in purchases.GroupBy(x => BusinessPeriod.Local(x.InvoiceDateUtc).Date))
        {
            var net = purchase.Sum(x => x.Subtotal - x.DiscountTotal);
            var tax = purchase.Sum(x => x.TaxTotal);
            rows.Add(new(BusinessPeriod.Utc(purchase.Key), purchase.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "مشتريات / Purchases", "—", "—", $"{purchase.Count()} فاتورة / invoices", default, net + tax, "مسجلة / Recorded", net, tax, 0m));
            // Flags taxed purchases whose supplier VAT identity fails TaxPolicy.ValidVat. The
            // snapshot saved on the invoice is preferred, and the supplier's current tax number is
            // used only when the snapshot is null.
            var blankSupplierVat = purchase.Where(x => x.TaxTotal != 0 && !TaxPolicy.ValidVat(x.SupplierVatSnapshot ?? x.Supplier?.TaxNumber)).ToList();
            if (filter.Kind is ReportKind.VatReturn && blankSupplierVat.Count > 0)
                rows.Add(new(BusinessPeriod.Utc(purchase.Key), purchase.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "تنبيه ضريبة المدخلات / Input VAT warning", "—", "—", $"{blankSupplierVat.Count} فاتورة بلا رقم ضريبي موثق للمورد؛ راجع أصل المستند. تسجيل رقم لاحقًا لا يعيد تصنيف الفاتورة / invoices lack documented supplier VAT identity; review the original. Later supplier edits do not reclassify the invoice", default, blankSupplierVat.Sum(x => x.TaxTotal), "للمراجعة / Review", 0, blankSupplierVat.Sum(x => x.TaxTotal), 0));
            // This row only signals that some taxed invoices on the day have no snapshot. Its
            // amounts are all zero, so it never changes a total.
            if (filter.Kind is ReportKind.VatReturn && purchase.Any(x => x.TaxTotal != 0 && x.SupplierVatSnapshot is null))
                rows.Add(new(BusinessPeriod.Utc(purchase.Key), purchase.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "تنبيه دليل ضريبي قديم / Legacy VAT evidence", "—", "—", "لا تتوفر لقطة هوية المورد وقت إصدار بعض الفواتير القديمة؛ الإجمالي حسب القيود المحفوظة ويحتاج مراجعة المستندات الأصلية / Legacy supplier identity was not captured; totals follow saved postings and require review of original evidence", default, 0, "للمراجعة / Review", 0, 0, 0));
        }
        if (filter.Kind is ReportKind.ProfitLoss) foreach (var expense in expenses.GroupBy(x => BusinessPeriod.Local(x.DateUtc).Date))
            rows.Add(new(BusinessPeriod.Utc(expense.Key), expense.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "مصروفات / Expenses", "—", "—", "مصروفات مسجلة / Recorded expenses", default, expense.Sum(x => x.Amount), "مسجلة / Recorded", 0, 0, 0));
        if (filter.Kind is ReportKind.ProfitLoss)
            foreach (var fee in (await CardFeeLedger.ReadAsync(db, from, to, filter.EmployeeId, filter.Source, ct))
                .GroupBy(x => BusinessPeriod.Local(x.DateUtc).Date))
                rows.Add(new(BusinessPeriod.Utc(fee.Key), fee.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "رسوم الشبكة / Card fees", "—", "—", "رسوم عمليات الشبكة / Card processing fees", default, fee.Sum(x => x.Amount), "مسجلة / Recorded", 0, 0, 0));
        // Purchase return rows are added for both report kinds, unlike most other sections.
        rows.AddRange(await PurchaseReturnRowsAsync(filter, true, ct));
        if (filter.Kind is ReportKind.VatReturn)
        {
            foreach (var all in purchases.GroupBy(x => BusinessPeriod.Local(x.InvoiceDateUtc).Date))
            {
                // Uses the full line tax minus the recoverable part, so a line taxed 15 with 9
                // recoverable gives 6 here and 9 below. Days where every line is fully recoverable
                // produce no rows at all.
                var nonRecoverable = all.Sum(x => x.Lines.Sum(l => l.TaxAmount - (l.RecoverableTaxAmount ?? l.TaxAmount)));
                if (nonRecoverable > 0)
                {
                    var recoverable = all.Sum(x => x.Lines.Sum(l => l.RecoverableTaxAmount ?? l.TaxAmount));
                    rows.Add(new(BusinessPeriod.Utc(all.Key), all.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "ضريبة شراء غير قابلة للخصم / Nonrecoverable VAT", "—", "—", "ضمن تكلفة الاقتناء / Included in acquisition cost", default, nonRecoverable, "معالجة المدخلات / Input VAT treatment", 0, 0, 0));
                    rows.Add(new(BusinessPeriod.Utc(all.Key), all.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "ضريبة شراء قابلة للخصم / Recoverable VAT", "—", "—", "بحسب النسبة المحفوظة / Based on saved recovery percentage", default, recoverable, "معالجة المدخلات / Input VAT treatment", 0, 0, 0));
                }
            }
        }
        if (filter.Kind is ReportKind.VatReturn)
        {
            var settlementQuery = db.InstallmentSettlements.FromSource(db, filter.Source).AsNoTracking()
                .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to && x.FeeInvoiceKey != null);
            if (filter.EmployeeId is { } feeActor)
                settlementQuery = settlementQuery.Where(x => x.CreatedById == feeActor);
            foreach (var fee in await settlementQuery.Select(x => new
                    {
                        x.CreatedAtUtc,
                        x.FeeInvoiceReference,
                        x.FeeSupplierVatNumber,
                        x.Provider.Name,
                        x.Fee,
                        x.FeeVat,
                        x.RecoverableFeeVat
                    })
                .ToListAsync(ct))
            {
                // Only the recoverable part of the fee VAT counts as input VAT. The rest is shown
                // in the description as part of the expense.
                inputVat += fee.RecoverableFeeVat;
                // The amount is the whole fee, and the net field is the fee minus its VAT.
                rows.Add(new(fee.CreatedAtUtc, fee.FeeInvoiceReference, "ضريبة رسوم التقسيط / Installment fee VAT",
                    fee.Name, "—", $"رقم المزود الضريبي {fee.FeeSupplierVatNumber} · قابل للخصم {fee.RecoverableFeeVat:N2} · ضمن المصروف {fee.FeeVat - fee.RecoverableFeeVat:N2}",
                    null, fee.Fee, "للمراجعة / Review", fee.Fee - fee.FeeVat, fee.FeeVat, 0));
            }
            var feeInvoiceQuery = db.InstallmentFeeInvoices.FromSource(db, filter.Source).AsNoTracking()
                .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to);
            if (filter.EmployeeId is { } invoiceActor) feeInvoiceQuery = feeInvoiceQuery.Where(x => x.CreatedById == invoiceActor);
            foreach (var invoice in await feeInvoiceQuery.Select(x => new
                    {
                        x.CreatedAtUtc,
                        x.InvoiceReference,
                        x.SupplierVatNumber,
                        x.Provider.Name,
                        x.FeeVat,
                        x.RecoverableVat,
                        SettlementCount = x.Settlements.Count
                    })
                .ToListAsync(ct))
            {
                // Each fee invoice adds its recoverable VAT to input VAT in the same way as the
                // settlement fees above, but its row carries the fee VAT as both amount and tax,
                // with a net of 0.
                inputVat += invoice.RecoverableVat;
                rows.Add(new(invoice.CreatedAtUtc, invoice.InvoiceReference, "ضريبة رسوم التقسيط / Installment fee VAT",
                    invoice.Name, "—", $"رقم المزود الضريبي {invoice.SupplierVatNumber} · التسويات {invoice.SettlementCount} · قابل للخصم {invoice.RecoverableVat:N2} · ضمن المصروف {invoice.FeeVat - invoice.RecoverableVat:N2}",
                    default, invoice.FeeVat, "للمراجعة / Review", 0, invoice.FeeVat, 0));
            }
            var returns = await db.PurchaseReturnRecords.FromSource(db, filter.Source).AsNoTracking()
                .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to).ToListAsync(ct);
            // Unlike the other queries, the employee filter on returns is applied in memory after
            // loading.
            if (filter.EmployeeId is { } returnActor)
                returns = returns.Where(x => x.CreatedById == returnActor).ToList();
            foreach (var recovery in returns.GroupBy(x => BusinessPeriod.Local(x.CreatedAtUtc).Date))
            {
                // Recoverable tax on returns always lowers input VAT. The two reversal rows are
                // added only when the day also has a nonzero nonrecoverable part.
                inputVat -= recovery.Sum(x => x.RecoverableTaxTotal);
                var nonrecoverable = recovery.Sum(x => x.TaxTotal - x.RecoverableTaxTotal);
                if (nonrecoverable != 0)
                {
                    rows.Add(new(BusinessPeriod.Utc(recovery.Key), recovery.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        "عكس ضريبة غير قابلة للخصم / Nonrecoverable VAT reversal", "—", "—", "مرتجع مشتريات / Supplier return",
                        default, -nonrecoverable, "معالجة المدخلات / Input VAT treatment", 0, 0, 0));
                    rows.Add(new(BusinessPeriod.Utc(recovery.Key), recovery.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        "عكس ضريبة قابلة للخصم / Recoverable VAT reversal", "—", "—", "مرتجع مشتريات / Supplier return",
                        default, -recovery.Sum(x => x.RecoverableTaxTotal), "معالجة المدخلات / Input VAT treatment", 0, 0, 0));
                }
            }
        }
        var revisions = await db.DocumentRevisions.FromSource(db, filter.Source).AsNoTracking().Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to).ToListAsync(ct);
        if (filter.EmployeeId is { } reviser) revisions = revisions.Where(x => x.CreatedById == reviser).ToList();
        foreach (var revision in revisions)
        {
            var revisionTax = RevisionTax(revision);
            // The net field holds the total change minus its tax. For example, a change of 115
            // with 15 tax is shown as 100 net and 15 tax.
            var vatEffect = revision.TotalChange - revisionTax;
            rows.Add(new(revision.CreatedAtUtc, revision.Number, revision.Purchase ? "تسوية مشتريات / Purchase adjustment" : "تسوية مبيعات / Sales adjustment", "—", "—",
                revision.Reason, default, revision.TotalChange, "مراجعة / Review", vatEffect, revisionTax, 0));
        }
        // This second pass loads every revision of the loaded sales and purchase documents, with
        // no date or source filter.
        var documentIds = invoices.Select(x => x.Id).Concat(purchases.Select(x => x.Id)).ToList();
        var documentRevisions = await db.DocumentRevisions.AsNoTracking().Where(x => documentIds.Contains(x.DocumentId)).ToListAsync(ct);
        foreach (var revision in documentRevisions)
        {
            var revisionTax = RevisionTax(revision);
            // Single requires the revision's document to be among the loaded invoices of the kind
            // named by its Purchase flag.
            var date = revision.Purchase
                ? purchases.Single(x => x.Id == revision.DocumentId).InvoiceDateUtc
                : invoices.Single(x => x.Id == revision.DocumentId).InvoiceDateUtc;
            var type = revision.Purchase ? "مشتريات / Purchases" : "مبيعات / Sales";
            // Looks for the first daily Sales or Purchases row on the document's local business
            // day. That row's amount, net and tax then have the revision's change taken back out,
            // which keeps it from repeating the separate adjustment row. For example, a change of
            // 115 with 15 tax lowers the row by 115 amount, 100 net and 15 tax. If no daily row
            // matches, nothing changes.
            var row = rows.FindIndex(x => x.Type == type && BusinessPeriod.Local(x.Date).Date == BusinessPeriod.Local(date).Date);
            if (row >= 0)
                rows[row] = rows[row] with
                {
                    Amount = rows[row].Amount - revision.TotalChange,
                    Net = rows[row].Net - revision.TotalChange + revisionTax,
                    Tax = rows[row].Tax - revisionTax
                };
        }
        rows = rows.OrderBy(x => x.Date).ToList();
        var creditNotes = await db.SalesCreditNotes.FromSource(db, filter.Source).AsNoTracking().Include(x => x.Lines).Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to && (!filter.EmployeeId.HasValue || (x.SalesInvoice.SalesEmployeeId ?? x.SalesInvoice.CreatedById) == filter.EmployeeId)).ToListAsync(ct);
        var sourceIds = creditNotes.SelectMany(x => x.Lines).Select(x => x.SourceLineId).Distinct().ToList();
        // Maps each original sales line that a credit note line refers to onto its saved unit
        // cost, for use by CreditNoteRow.
        var costs = await db.SalesInvoiceLines.AsNoTracking().Where(x => sourceIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.UnitCost, ct);
        rows.AddRange(creditNotes.Select(x => CreditNoteRow(x, costs)));
        rows = rows.OrderBy(x => x.Date).ToList();

        var debitNotes = await DebitsAsync(filter, ct);
        // Debit notes use a fixed label as the customer name when the invoice has no customer.
        // They put the net total in the last field.
        rows.AddRange(debitNotes.Select(x => new ReportRow(x.CreatedAtUtc, x.Number,
            "إشعار مدين / Sales debit note", x.SalesInvoice.Customer?.Name ?? "نقدي",
            x.SalesInvoice.SalesEmployeeName ?? "—", x.Reason, null, x.GrandTotal,
            "صادر / Issued", x.NetTotal, x.TaxTotal, x.NetTotal)));
        rows = rows.OrderBy(x => x.Date).ToList();

        string? analyticsWarning = null;
        if (filter.Kind is ReportKind.ProfitLoss)
        {
            var analyticsService = new SalesAnalyticsService(db);
            var analytics = await analyticsService.RunAsync(new SalesAnalyticsFilter(filter.From, filter.To,
                AnalyticsGroup.Month, AnalyticsSort.Date, filter.EmployeeId, default, default,
                EmployeeAttribution.SalesEmployee, default, default, false, filter.Source), ct);
            // Removes every row whose type contains "Sales". This includes the daily sales rows,
            // the sales adjustments and the debit notes. The monthly rows from
            // SalesAnalyticsService replace them, with their description noting that corrections
            // are already applied.
            rows.RemoveAll(x => x.Type.Contains("Sales"));
            // Each analytics row's Period must have a value here. A missing gross profit is stored
            // as 0, and the final argument records whether a real value was present.
            rows.AddRange(analytics.Rows.Select(x => new ReportRow(BusinessPeriod.Utc(x.Period!.Value), x.Name,
                "مبيعات / Sales", "—", "—", $"{x.Metrics.InvoiceCount} فاتورة / invoices",
                x.Metrics.Quantity, x.Metrics.Total, "بعد التصحيحات / After corrections",
                x.Metrics.NetSales, x.Metrics.Tax, x.Metrics.GrossProfit ?? 0,
                null, x.Metrics.GrossProfit.HasValue)));
            rows = rows.OrderBy(x => x.Date).ToList();
            analyticsWarning = string.Join("\n", analytics.Warnings);
        }
        // Cost variance entries are never filtered by employee, so they are skipped when an
        // employee filter is set.
        if (filter.Kind is ReportKind.ProfitLoss && filter.EmployeeId is null)
        {
            var costAdjustments = await db.AccountEntries.FromSource(db, filter.Source).AsNoTracking()
                .Where(x => x.AccountId == InventoryCostLedger.VarianceAccountId
                    && x.ReferenceType == "StockCostVariance"
                    && x.EntryDateUtc >= from && x.EntryDateUtc < to)
                .Select(x => new { x.EntryDateUtc, x.Amount }).ToListAsync(ct);
            foreach (var day in costAdjustments.GroupBy(x => BusinessPeriod.Local(x.EntryDateUtc).Date))
            {
                var adjustment = day.Sum(x => x.Amount);
                // Days whose variance entries net to zero add no row.
                if (adjustment == 0) continue;
                // The variance is negated into the last field and the amount stays 0, because the
                // row is non-cash.
                rows.Add(new(BusinessPeriod.Utc(day.Key), "COST-" + day.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    "تسوية تكلفة المخزون / Inventory cost adjustment", "—", "—",
                    "فروق تقييم غير نقدية / Non-cash valuation variance", default, 0, "مسجلة / Recorded",
                    0, 0, -adjustment));
            }
            rows = rows.OrderBy(x => x.Date).ToList();
        }
        var narrative = filter.Kind is ReportKind.VatReturn
            ? "ملخص ضريبة مساندة؛ ضريبة المشتريات ليست بالضرورة قابلة للخصم. يتطلب الإقرار تصنيف التوريدات والاستيراد والاحتساب العكسي والتسويات ومراجعة المحاسب. / Supporting VAT summary, not a filed return."
            : "الربح المعروض إجمالي قبل المصروفات، حسب تكلفة الصنف المحفوظة وقت البيع. / Gross profit before expenses, using sale-time cost.";
        // Output VAT sums the tax of every row whose type contains "Sales". For a VAT return this
        // covers daily sales, sales adjustments and debit notes, and any credit note rows whose
        // type also contains it.
        var outputVat = rows.Where(x => x.Type.Contains("Sales")).Sum(x => x.Tax);
        // Purchase adjustment rows add their tax to input VAT.
        inputVat += rows.Where(x => x.Type == "تسوية مشتريات / Purchase adjustment").Sum(x => x.Tax);
        // The total is chosen by kind: output VAT minus input VAT for a VAT return, or the net of
        // the remaining "Sales" rows (the analytics rows) for profit and loss.
        var total = filter.Kind is ReportKind.VatReturn
            ? outputVat - inputVat
            : rows.Where(x => x.Type.Contains("Sales")).Sum(x => x.Net);
        // The search is applied after the total is computed, so filtering the rows never changes
        // the total.
        if (!string.IsNullOrWhiteSpace(filter.Search)) rows = rows.Where(x => MatchesSearch(x, filter.Search)).ToList();
        return new ReportResult(rows, total, narrative +
            (!string.IsNullOrWhiteSpace(analyticsWarning) ? "\n" + analyticsWarning : ""));
    }

    /// <summary>
    /// One sales return as a report row: its amounts negated so it nets against the day's sales,
    /// and its gross profit given back at the saved unit cost of the lines it returned.
    /// </summary>
    private static ReportRow CreditNoteRow(SalesCreditNote note, IReadOnlyDictionary<Guid, decimal> costs)
    {
        var cost = note.Lines.Sum(l => costs.GetValueOrDefault(l.SourceLineId) * l.Quantity);
        return new ReportRow(note.CreatedAtUtc, note.Number, "مرتجع مبيعات / Sales return", "—", "—", note.Reason, null,
            -note.GrandTotal, "صادر / Issued", -note.NetTotal, -note.TaxTotal, -(note.NetTotal - cost))
        { DocumentId = note.Id, DocumentKind = "SALE_RETURN" };
    }

    /// <summary>The search text, trimmed, found in any text column of the row, ignoring case.</summary>
    private static bool MatchesSearch(ReportRow row, string search) =>
        $"{row.Number} {row.Type} {row.Party} {row.Employee} {row.Description} {row.Status}"
            .Contains(search.Trim(), StringComparison.OrdinalIgnoreCase);
}
