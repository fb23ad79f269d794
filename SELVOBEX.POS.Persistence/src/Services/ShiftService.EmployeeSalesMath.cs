/*
 * Computes one employee's sales figures for a shift from invoices, credit notes and debit notes
 * that the caller has already loaded. Each note is matched to the employee through its linked
 * SalesInvoice, so that navigation must be loaded. Nothing is queried or saved here.
 */
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ShiftService : IShiftService
{
    /// <summary>مبيعات موظّف في الشفت من ثلاث لقطات مُحمَّلة: تُنسب الفاتورة لموظّف البيع
    /// إن وُجد، وإلّا لمنشئها.</summary>
    private ShiftEmployeeSales CalculateEmployeeSales(
        Guid id, List<SalesInvoice> sales, List<SalesCreditNote> returns, List<SalesDebitNote> increases,
        IReadOnlyDictionary<Guid, string> users)
    {
        List<SalesInvoice> documents = sales.Where(x => (x.SalesEmployeeId ?? x.CreatedById ?? Guid.Empty) == id).ToList();

        // A note counts for the seller of the invoice it refers to. A document with neither id set
        // matches only when id is Guid.Empty.
        List<SalesCreditNote> credits = returns
            .Where(x => (x.SalesInvoice.SalesEmployeeId ?? x.SalesInvoice.CreatedById ?? Guid.Empty) == id).ToList();

        List<SalesDebitNote> charges = increases
            .Where(x => (x.SalesInvoice.SalesEmployeeId ?? x.SalesInvoice.CreatedById ?? Guid.Empty) == id).ToList();

        decimal increaseTotal = charges.Sum(x => x.GrandTotal);
        decimal gross = documents.Sum(x => x.GrandTotal);
        decimal returned = credits.Sum(x => x.GrandTotal);
        decimal discount = documents.Sum(x => x.DiscountTotal);
        // Debit notes are never used for the name. If no document gives a name, it comes from
        // users, and then from a dash.
        string name = documents.FirstOrDefault()?.SalesEmployeeName
            ?? credits.FirstOrDefault()?.SalesInvoice.SalesEmployeeName
            ?? users.GetValueOrDefault(id, "—");

        // For one payment method: debit-note payments plus invoice payments minus refunds. A null
        // JSON result counts as empty. Cash 100 + 20 − 30 gives 90.
        decimal Cash(PaymentMethod method) =>
            charges.SelectMany(x => System.Text.Json.JsonSerializer.Deserialize<List<SalePaymentInput>>(x.PaymentsJson) ?? new()).Where(x => x.Method == method).Sum(x => x.Amount)
            + documents.SelectMany(x => x.Payments).Where(x => x.Method == method).Sum(x => x.Amount)
            - credits.SelectMany(x => System.Text.Json.JsonSerializer.Deserialize<List<SalePaymentInput>>(x.RefundPaymentsJson) ?? new()).Where(x => x.Method == method).Sum(x => x.Amount);

        // Invoice 300 due, minus 50 reduced by returns, plus 20 due on charges, gives 270.
        decimal receivable = documents.Sum(x => x.DueTotal) - credits.Sum(x => x.DueReduction)
            + charges.Sum(x => x.DueTotal);

        // Net is gross plus charges minus returns: 500 + 50 − 80 gives 470.
        return new ShiftEmployeeSales(
            id,
            name,
            documents.Count,
            gross,
            returned,
            gross + increaseTotal - returned,
            Cash(PaymentMethod.Cash),
            Cash(PaymentMethod.Card),
            Cash(PaymentMethod.Installment),
            receivable,
            increaseTotal,
            discount);
    }
}
