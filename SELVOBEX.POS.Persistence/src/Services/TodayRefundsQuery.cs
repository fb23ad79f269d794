/*
 * Computes the current business day's shift figures by reading sales payments, debit notes and
 * credit notes without tracking and summing them in memory. Each method reads the clock and builds
 * its own day window, so two calls made either side of midnight can cover different days. Payment
 * lists stored as JSON are deserialized and then filtered by method.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;
using System.Text.Json;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// The shift "today refunds" figure. Counts every credit note created in the business day,
/// split by the method of its refund payments.
/// </summary>
public sealed record TodayRefunds(decimal Returns, decimal Cash, decimal Card, decimal Transfer);

public static class TodayRefundsQuery
{
    /// <summary>
    /// Transfer takings: approved transfer sales in the business day plus transfer-paid debit
    /// notes of that day. Transfer refunds are reported by <see cref="ReadAsync"/> (they
    /// nest inside <c>CreditNote.RefundPaymentsJson</c>).
    /// </summary>
    public static async Task<decimal> TransferSalesAsync(PosDbContext db, CancellationToken ct = default)
    {
        // The local date of now is mapped back through BusinessPeriod.Utc to a half-open window,
        // so a record stamped exactly at end counts for the next day.
        var localNow = BusinessPeriod.Local(DateTime.UtcNow);
        var day = localNow.Date;
        var start = BusinessPeriod.Utc(day);
        var end = BusinessPeriod.Utc(day.AddDays(1));

        // The filter is on the invoice's date and approved status, not on when the payment was
        // recorded.
        var payments = await db.SalesPayments.AsNoTracking()
            .Where(x => x.Method == PaymentMethod.Transfer
                     && x.SalesInvoice.Status == SalesInvoiceStatus.Completed
                     && x.SalesInvoice.InvoiceDateUtc >= start && x.SalesInvoice.InvoiceDateUtc < end)
            .Select(x => x.Amount).ToListAsync(ct);

        var debitNotes = await db.SalesDebitNotes.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= start && x.CreatedAtUtc < end).Select(x => x.PaymentsJson).ToListAsync(ct);

        // If sales give 50 and a debit note holds transfer 20 plus cash 10, the result is 70.
        return payments.Sum()
             + debitNotes.SelectMany(x => JsonSerializer.Deserialize<List<SalePaymentInput>>(x)
                 ?? new List<SalePaymentInput>()).Where(x => x.Method == PaymentMethod.Transfer).Sum(x => x.Amount);
    }

    public static async Task<TodayRefunds> ReadAsync(PosDbContext db, CancellationToken ct = default)
    {
        var localNow = BusinessPeriod.Local(DateTime.UtcNow);
        var day = localNow.Date;
        var start = BusinessPeriod.Utc(day);
        var end = BusinessPeriod.Utc(day.AddDays(1));
        var notes = await db.SalesCreditNotes.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= start && x.CreatedAtUtc < end)
            .Select(x => new { x.GrandTotal, x.RefundPaymentsJson }).ToListAsync(ct);

        // A missing refund list counts as empty, so that note adds to Returns but to no method.
        var refunds = notes.SelectMany(n => JsonSerializer.Deserialize<List<SalePaymentInput>>(n.RefundPaymentsJson ?? "[]")
            ?? new List<SalePaymentInput>()).ToList();

        decimal Sum(PaymentMethod method) => refunds.Where(r => r.Method == method).Sum(r => r.Amount);

        // Returns sums GrandTotal rather than the refund payments, so Cash, Card and Transfer need
        // not add up to it.
        return new TodayRefunds(notes.Sum(n => n.GrandTotal), Sum(PaymentMethod.Cash), Sum(PaymentMethod.Card), Sum(PaymentMethod.Transfer));
    }
}
