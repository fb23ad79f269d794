/*
 * Audits stored purchase invoices and purchase returns by recomputing their totals and flagging
 * any mismatch as a notice-level finding. Invoices and their lines are loaded in two flat queries
 * and joined in memory. Each document's problems are gathered as paired Arabic and English texts
 * and joined into one finding message. Return records are checked on their own, then grouped by
 * invoice to catch returns that add up to more than the invoice. Each of the two checks is
 * reported to the collector along with how many records it examined.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Purchases;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ConsistencyAuditService
{
    /// <summary>
    /// Checks purchase invoices against their own lines and payment split, and
    /// purchase returns against their saved lines and the invoice they return.
    /// </summary>
    private async Task AuditPurchases(Collector result, CancellationToken ct)
    {
        var invoices = await db.PurchaseInvoices.AsNoTracking()
            .Select(x => new
            {
                x.Id, x.InvoiceNumber, x.InvoiceDateUtc, x.Subtotal, x.DiscountTotal, x.TaxTotal, x.GrandTotal, x.PaidTotal, x.DueTotal,
            })
            .ToListAsync(ct);

        // All lines are fetched in one query rather than per invoice, then grouped in memory by
        // the lookup below.
        var lines = await db.PurchaseInvoiceLines.AsNoTracking()
            .Select(x => new { x.PurchaseInvoiceId, x.ProductName, x.LineTotal, x.TaxAmount, x.InventoryCostAmount, x.RecoverableTaxAmount })
            .ToListAsync(ct);

        var linesByInvoice = lines.ToLookup(x => x.PurchaseInvoiceId);

        var invoiceFindings = new List<ConsistencyFinding>();

        foreach (var invoice in invoices)
        {
            var issues = new List<string>();
            var english = new List<string>();

            // Keeps the Arabic and English lists in step, so the message built below can join each
            // language half in the same order.
            void Emit(string arabicText, string englishText)
            {
                issues.Add(arabicText);
                english.Add(englishText);
            }

            var total = Money(invoice.GrandTotal);
            // Equality is exact, with no rounding tolerance. Example: subtotal 100, discount 10
            // and tax 15 give 105, so a stored grand total of 106 produces a notice.
            if (invoice.Subtotal - invoice.DiscountTotal + invoice.TaxTotal != invoice.GrandTotal)
            {
                var net = Money(invoice.Subtotal - invoice.DiscountTotal + invoice.TaxTotal);
                Emit(
                    $"المجموع − الخصم + الضريبة = {net} والإجمالي {total}",
                    $"subtotal − discount + tax = {net}, total {total}");
            }

            // A lookup returns an empty sequence for an invoice with no lines, so its line sum is
            // 0 and is flagged unless the grand total is also 0.
            var invoiceLines = linesByInvoice[invoice.Id].ToList();
            // Line totals are compared with the grand total, so each line total is expected to
            // already include tax and discount.
            if (invoiceLines.Sum(x => x.LineTotal) != invoice.GrandTotal)
            {
                var sum = Money(invoiceLines.Sum(x => x.LineTotal));
                Emit($"مجموع السطور {sum} والإجمالي {total}", $"lines {sum}, total {total}");
            }

            if (invoiceLines.Sum(x => x.TaxAmount) != invoice.TaxTotal)
            {
                var tax = Money(invoiceLines.Sum(x => x.TaxAmount));
                Emit(
                    $"ضريبة السطور {tax} وضريبة الفاتورة {Money(invoice.TaxTotal)}",
                    $"line VAT {tax}, invoice VAT {Money(invoice.TaxTotal)}");
            }

            // A negative part is flagged even when the sum matches. For example, paid 120 plus due
            // −20 equals a total of 100 but is still reported.
            if (invoice.PaidTotal + invoice.DueTotal != invoice.GrandTotal || invoice.PaidTotal < 0 || invoice.DueTotal < 0)
            {
                var split = Money(invoice.PaidTotal + invoice.DueTotal);
                Emit(
                    $"المدفوع {Money(invoice.PaidTotal)} + الآجل {Money(invoice.DueTotal)} = {split} والإجمالي {total}",
                    $"paid {Money(invoice.PaidTotal)} + due {Money(invoice.DueTotal)} = {split}, total {total}");
            }

            // Lines missing either cost or recoverable tax are skipped, so the null-forgiving
            // reads inside the loop only see lines that have both values.
            foreach (var line in invoiceLines.Where(x => x.InventoryCostAmount != null && x.RecoverableTaxAmount != null
                && x.InventoryCostAmount + x.RecoverableTaxAmount != x.LineTotal))
            {
                // Replacing " / " in the product name keeps it from looking like the " / " that
                // separates the Arabic and English halves of the message.
                Emit(
                    $"{line.ProductName.Replace(" / ", "/")}: التكلفة {Money(line.InventoryCostAmount!.Value)} + الضريبة المستردة {Money(line.RecoverableTaxAmount!.Value)} ≠ السطر {Money(line.LineTotal)}",
                    $"{line.ProductName.Replace(" / ", "/")}: cost {Money(line.InventoryCostAmount!.Value)} + recoverable VAT {Money(line.RecoverableTaxAmount!.Value)} ≠ line {Money(line.LineTotal)}");
            }

            // A clean invoice adds no finding. It still counts toward the invoice total passed to
            // the collector.
            if (issues.Count > 0)
            {
                invoiceFindings.Add(new ConsistencyFinding(
                    "PURCHASE-TOTALS",
                    ConsistencySeverity.Warning,
                    DocumentKind("PurchaseInvoice"),
                    invoice.InvoiceNumber,
                    string.Join("؛ ", issues) + " / " + string.Join("; ", english),
                    invoice.InvoiceDateUtc));
            }
        }

        // The examined count is every loaded invoice, not only the ones with findings.
        result.Add(
            "PURCHASE-TOTALS",
            "مجاميع فواتير الشراء / Purchase invoice totals",
            "رأس الفاتورة = سطورها، والمدفوع + الآجل = الإجمالي، وتكلفة السطر + ضريبته المستردة = قيمته / Header = lines; paid + due = total; line cost + recoverable VAT = line",
            invoices.Count,
            ConsistencySeverity.Warning,
            invoiceFindings);

        var rawReturns = await db.PurchaseReturnRecords.AsNoTracking()
            .Select(x => new
            {
                x.PurchaseInvoiceId,
                x.Number,
                x.CreatedAtUtc,
                x.LinesJson,
                x.NetTotal,
                x.TaxTotal,
                x.RecoverableTaxTotal,
                x.InventoryCostTotal,
                x.GrandTotal,
                x.RefundTotal,
                x.DueReduction,
            })
            .ToListAsync(ct);

        // Query filters are ignored here so that returns against invoices the filtered query at
        // the top would hide can still be compared with their invoice's total.
        var grand = await db.PurchaseInvoices.AsNoTracking().IgnoreQueryFilters().ToDictionaryAsync(x => x.Id, x => x.GrandTotal, ct);

        var returnFindings = new List<ConsistencyFinding>();
        foreach (var row in rawReturns)
        {
            var issues = new List<string>();
            var english = new List<string>();

            void Emit(string arabicText, string englishText)
            {
                issues.Add(arabicText);
                english.Add(englishText);
            }

            if (row.NetTotal + row.TaxTotal != row.GrandTotal)
            {
                Emit(
                    $"الصافي + الضريبة = {Money(row.NetTotal + row.TaxTotal)} والإجمالي {Money(row.GrandTotal)}",
                    $"net + VAT = {Money(row.NetTotal + row.TaxTotal)}, total {Money(row.GrandTotal)}");
            }

            if (row.RefundTotal + row.DueReduction != row.GrandTotal || row.RefundTotal < 0 || row.DueReduction < 0)
            {
                Emit(
                    $"المسترد {Money(row.RefundTotal)} + تخفيض الآجل {Money(row.DueReduction)} والإجمالي {Money(row.GrandTotal)}",
                    $"refund {Money(row.RefundTotal)} + due reduction {Money(row.DueReduction)}, total {Money(row.GrandTotal)}");
            }

            if (row.InventoryCostTotal + row.RecoverableTaxTotal != row.GrandTotal)
            {
                Emit(
                    $"التكلفة {Money(row.InventoryCostTotal)} + الضريبة المستردة {Money(row.RecoverableTaxTotal)} والإجمالي {Money(row.GrandTotal)}",
                    $"cost {Money(row.InventoryCostTotal)} + recoverable VAT {Money(row.RecoverableTaxTotal)}, total {Money(row.GrandTotal)}");
            }

            // Starting from an empty list means a JSON failure leaves it empty. A corrupt record
            // then gets both the "cannot be read" and the "missing" messages.
            var snapshot = new List<PurchaseReturnLineSnapshot>();
            try
            {
                // A JSON literal null deserializes to null, which is turned into an empty list and
                // so reported as missing.
                snapshot = JsonSerializer.Deserialize<List<PurchaseReturnLineSnapshot>>(row.LinesJson) ?? [];
            }
            catch (JsonException)
            {
                Emit("تعذرت قراءة أسطر المرتجع المحفوظة", "the saved return lines cannot be read");
            }

            if (snapshot.Count == 0)
            {
                Emit("أسطر مرتجع الشراء المحفوظة مفقودة", "the saved purchase return lines are missing");
            }

            // This is guarded by the count, so a record already reported as missing is not also
            // reported for sums that do not match.
            if (snapshot.Count > 0
                && (snapshot.Sum(x => x.Net) != row.NetTotal
                    || snapshot.Sum(x => x.Tax) != row.TaxTotal
                    || snapshot.Sum(x => x.RecoverableTax) != row.RecoverableTaxTotal
                    || snapshot.Sum(x => x.InventoryCost) != row.InventoryCostTotal))
            {
                Emit("مجاميع أسطر المرتجع لا تطابق رأسه", "return lines do not add up to its header");
            }

            if (issues.Count > 0)
            {
                returnFindings.Add(new ConsistencyFinding("PURCHASE-RETURNS", ConsistencySeverity.Warning, DocumentKind("PurchaseReturn"), row.Number, string.Join("؛ ", issues) + " / " + string.Join("; ", english), row.CreatedAtUtc));
            }
        }

        // Returns are grouped per invoice and their grand totals added up. For example, an invoice
        // of 100 with returns of 60 and 50 sums to 110 and is flagged. A return whose invoice is
        // absent from the dictionary is compared against 0, so any positive total is flagged.
        foreach (var invoice in rawReturns.GroupBy(x => x.PurchaseInvoiceId).Where(x => x.Sum(y => y.GrandTotal) > grand.GetValueOrDefault(x.Key)))
        {
            returnFindings.Add(new ConsistencyFinding(
                "PURCHASE-RETURNS",
                ConsistencySeverity.Warning,
                DocumentKind("PurchaseInvoice"),
                invoices.FirstOrDefault(x => x.Id == invoice.Key)?.InvoiceNumber ?? invoice.Key.ToString()[..8],
                $"مجموع مرتجعاتها {Money(invoice.Sum(x => x.GrandTotal))} يتجاوز إجماليها {Money(grand.GetValueOrDefault(invoice.Key))} / Its returns total {Money(invoice.Sum(x => x.GrandTotal))}, more than the invoice {Money(grand.GetValueOrDefault(invoice.Key))}",
                invoice.Max(x => x.CreatedAtUtc)));
        }

        // The examined count is the number of return records, although the findings may also
        // include the invoice-level over-return entries.
        result.Add(
            "PURCHASE-RETURNS",
            "مرتجعات المشتريات / Purchase returns",
            "الصافي + الضريبة = الإجمالي = المسترد + تخفيض الآجل = التكلفة + الضريبة المستردة، والأسطر = الرأس، ولا تتجاوز المرتجعات الفاتورة / Net + VAT = total = refund + due reduction = cost + recoverable VAT; lines = header; returns never exceed the invoice",
            rawReturns.Count,
            ConsistencySeverity.Warning,
            returnFindings);
    }
}
