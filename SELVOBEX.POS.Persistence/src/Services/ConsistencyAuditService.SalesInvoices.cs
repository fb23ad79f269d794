/*
 * Audits every final sales invoice by loading header totals, line amounts and payments in three
 * queries, then grouping lines and payments per invoice in memory. Each invoice runs six
 * independent checks, and every mismatch adds matching Arabic and English messages. An invoice
 * with at least one mismatch produces one blocking finding. The checked count and the findings are
 * then handed to the collector under a single check code.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

// Consistency sweep over finalised sales invoices: cross-checks every invoice three ways —
// header totals = the sum of its lines = the sum of its payments — and reports each
// mismatch as a blocking finding.
public sealed partial class ConsistencyAuditService
{
    private async Task CheckSalesInvoiceTotals(CancellationToken ct, Collector result)
    {
        // — sales invoice triple-entry: header ⇄ lines ⇄ payments —-
        var invoices = await db.SalesInvoices.AsNoTracking()
            .Where(x => x.Status == SalesInvoiceStatus.Completed)
            .Select(x => new
            {
                x.Id,
                x.InvoiceNumber,
                x.InvoiceDateUtc,
                x.Subtotal,
                x.DiscountTotal,
                x.TaxTotal,
                x.GrandTotal,
                x.PaidTotal,
                x.DueTotal,
            })
            .ToListAsync(ct);

        // Lines are fetched for every invoice regardless of status and then grouped. The lookup
        // yields an empty sequence for an invoice with no lines, so its sum is 0 and it is flagged
        // whenever its grand total is not zero.
        var lines = await db.SalesInvoiceLines.AsNoTracking()
            .Select(x => new { x.SalesInvoiceId, x.LineTotal, x.TaxAmount })
            .ToListAsync(ct);
        var linesByInvoice = lines.ToLookup(x => x.SalesInvoiceId);

        // Payments are loaded and grouped the same way, so an invoice without payments also sums
        // to 0.
        var payments = await db.SalesPayments.AsNoTracking()
            .Select(x => new { x.SalesInvoiceId, x.Method, x.Amount })
            .ToListAsync(ct);
        var paymentsByInvoice = payments.ToLookup(x => x.SalesInvoiceId);

        var findings = new List<ConsistencyFinding>();

        foreach (var inv in invoices)
        {
            // Both lists are filled only through Issue, which keeps the two languages in step and
            // in the same order.
            var arabic = new List<string>();
            var english = new List<string>();
            void Issue(string bi, string en)
            {
                arabic.Add(bi);
                english.Add(en);
            }

            var label = Money(inv.GrandTotal);

            // Amounts are compared exactly. For example, subtotal 100 − discount 10 + tax 13.5 =
            // 103.5 must equal the grand total 103.5.
            if (inv.Subtotal - inv.DiscountTotal + inv.TaxTotal != inv.GrandTotal)
            {
                var formed = Money(inv.Subtotal - inv.DiscountTotal + inv.TaxTotal);
                Issue(
                    bi: $"المجموع − الخصم + الضريبة = {formed} والإجمالي {label}",
                    en: $"subtotal − discount + tax = {formed}, total {label}");
            }

            var headerLines = linesByInvoice[inv.Id].ToList();
            var lineSum = headerLines.Sum(x => x.LineTotal);
            // The line totals are set against the grand total, so each LineTotal is expected to
            // already include its discount and tax.
            if (lineSum != inv.GrandTotal)
            {
                var formed = Money(lineSum);
                Issue(
                    bi: $"مجموع السطور {formed} والإجمالي {label}",
                    en: $"lines {formed}, total {label}");
            }

            var vatLines = headerLines.Sum(x => x.TaxAmount);
            if (vatLines != inv.TaxTotal)
            {
                var formed = Money(vatLines);
                Issue(
                    bi: $"ضريبة السطور {formed} وضريبة الفاتورة {Money(inv.TaxTotal)}",
                    en: $"line VAT {formed}, invoice VAT {Money(inv.TaxTotal)}");
            }

            if (inv.PaidTotal + inv.DueTotal != inv.GrandTotal)
            {
                var formed = Money(inv.PaidTotal + inv.DueTotal);
                Issue(
                    bi: $"المدفوع + الآجل = {formed} والإجمالي {label}",
                    en: $"paid + due = {formed}, total {label}");
            }

            var headerPayments = paymentsByInvoice[inv.Id].ToList();
            var paymentSum = headerPayments.Sum(x => x.Amount);
            // This sum includes credit payments, so the unpaid part must also be recorded as a
            // payment row.
            if (paymentSum != inv.GrandTotal)
            {
                var formed = Money(paymentSum);
                Issue(
                    bi: $"طرق الدفع {formed} والإجمالي {label}",
                    en: $"payments {formed}, total {label}");
            }

            // Only Credit payments count here. For example, a total of 200 paid as 150 cash and 50
            // credit needs a due total of 50.
            var creditPaid = headerPayments
                .Where(x => x.Method == PaymentMethod.Credit)
                .Sum(x => x.Amount);
            if (creditPaid != inv.DueTotal)
            {
                Issue(
                    bi: $"الدفع الآجل {Money(creditPaid)} والمتبقي {Money(inv.DueTotal)}",
                    en: $"credit payment {Money(creditPaid)}, due {Money(inv.DueTotal)}");
            }

            // Invoices that pass every check add nothing.
            if (arabic.Count == 0) continue;

            // The detail joins the Arabic messages with the Arabic semicolon and the English ones
            // with "; ", and a " / " separates the two halves.
            findings.Add(new ConsistencyFinding(
                Code: "SALES-TOTALS",
                Severity: ConsistencySeverity.Error,
                Kind: DocumentKind("SalesInvoice"),
                Subject: inv.InvoiceNumber,
                Detail: string.Join("؛ ", arabic) + " / " + string.Join("; ", english),
                DateUtc: inv.InvoiceDateUtc));
        }

        // The record count covers every final invoice examined, not only the failing ones. The
        // result is added even when the findings list is empty.
        result.Add(
            code: "SALES-TOTALS",
            title: "مجاميع فواتير البيع / Sales invoice totals",
            rule: "رأس الفاتورة = سطورها = طرق دفعها، والمدفوع + الآجل = الإجمالي / " +
                   "Header = lines = payments; paid + due = total",
            examined: invoices.Count,
            severity: ConsistencySeverity.Error,
            findings);
    }
}
