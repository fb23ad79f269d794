/*
 * Reads the home dashboard's pulse card: today's net sales (invoices and debit notes less
 * returns) against yesterday up to the same clock time, the invoice count and average, hourly
 * nets, the last seven business days (today first) and today's best sellers in base units after
 * returns. Days follow the local business day, as the other figures of TodayPulseQuery do.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

public static partial class TodayPulseQuery
{
    public static async Task<TodayPulse> ReadAsync(PosDbContext db, CancellationToken ct = default)
    {
        var nowLocal = BusinessPeriod.Local(DateTime.UtcNow);
        var today = nowLocal.Date;
        var start = BusinessPeriod.Utc(today.AddDays(-6));
        var end = BusinessPeriod.Utc(today.AddDays(1));
        // One row per document: credit notes are negative, and only invoices count as sales.
        var rows = (await db.SalesInvoices.AsNoTracking()
                .Where(x => x.Status == SalesInvoiceStatus.Completed && x.InvoiceDateUtc >= start && x.InvoiceDateUtc < end)
                .Select(x => new { At = x.InvoiceDateUtc, Amount = x.GrandTotal, Invoice = true }).ToListAsync(ct))
            .Concat(await db.SalesDebitNotes.AsNoTracking().Where(x => x.CreatedAtUtc >= start && x.CreatedAtUtc < end)
                .Select(x => new { At = x.CreatedAtUtc, Amount = x.GrandTotal, Invoice = false }).ToListAsync(ct))
            .Concat(await db.SalesCreditNotes.AsNoTracking().Where(x => x.CreatedAtUtc >= start && x.CreatedAtUtc < end)
                .Select(x => new { At = x.CreatedAtUtc, Amount = -x.GrandTotal, Invoice = false }).ToListAsync(ct))
            .Select(x => (Local: BusinessPeriod.Local(x.At), x.Amount, x.Invoice)).ToList();
        var todayRows = rows.Where(x => x.Local.Date == today).ToList();
        var yesterday = rows.Where(x => x.Local.Date == today.AddDays(-1)).ToList();
        var net = todayRows.Sum(x => x.Amount);
        var invoices = todayRows.Count(x => x.Invoice);
        decimal[] Hourly(IEnumerable<(DateTime Local, decimal Amount, bool Invoice)> day)
        {
            var hours = new decimal[24];
            foreach (var row in day) hours[row.Local.Hour] += row.Amount;
            return hours;
        }
        var days = Enumerable.Range(0, 7).Select(i => today.AddDays(-i))
            .Select(day => new PulseDay(day, rows.Where(x => x.Local.Date == day).Sum(x => x.Amount), rows.Count(x => x.Local.Date == day && x.Invoice)))
            .ToList();

        // Best sellers: today's invoice lines less today's returned quantities of those lines.
        var (todayStart, todayEnd) = (BusinessPeriod.Utc(today), end);
        var sold = await db.SalesInvoiceLines.AsNoTracking()
            .Where(x => x.SalesInvoice.Status == SalesInvoiceStatus.Completed && x.SalesInvoice.InvoiceDateUtc >= todayStart && x.SalesInvoice.InvoiceDateUtc < todayEnd)
            .Select(x => new { x.ProductId, x.ProductName, x.Quantity, x.LineTotal, x.UnitSnapshotJson }).ToListAsync(ct);
        var returned = await db.SalesCreditNoteLines.AsNoTracking()
            .Where(x => x.CreditNote.CreatedAtUtc >= todayStart && x.CreditNote.CreatedAtUtc < todayEnd)
            .Join(db.SalesInvoiceLines, r => r.SourceLineId, l => l.Id, (r, l) => new { l.ProductId, l.ProductName, r.Quantity, r.NetAmount, r.TaxAmount, l.UnitSnapshotJson })
            .ToListAsync(ct);
        // Decimal arithmetic stays in memory (SQLite stores decimals as text).
        var returnedLines = returned.Select(x => new { x.ProductId, x.ProductName, Quantity = -x.Quantity, LineTotal = -(x.NetAmount + x.TaxAmount), x.UnitSnapshotJson });
        var top = sold.Concat(returnedLines)
            .GroupBy(x => x.ProductId)
            .Select(g => new PulseTopItem(g.Key, g.First().ProductName, g.Sum(x => BaseQuantity(x.Quantity, x.UnitSnapshotJson)), g.Sum(x => x.LineTotal)))
            .Where(x => x.Quantity > 0 || x.Total > 0)
            .OrderByDescending(x => x.Total).Take(5).ToList();
        var sameTime = yesterday.Where(x => x.Local.TimeOfDay <= nowLocal.TimeOfDay).Sum(x => x.Amount);
        return new TodayPulse(net, sameTime, invoices, invoices == 0 ? 0 : Math.Round(net / invoices, 2),
            Hourly(todayRows), Hourly(yesterday), top.FirstOrDefault()?.Name, top.FirstOrDefault()?.Quantity ?? 0)
        { Days = days, TopItems = top };
    }

    /// <summary>A line's quantity in the product's base unit, from the unit stored with the line (as sold when none is stored).</summary>
    private static decimal BaseQuantity(decimal quantity, string? snapshot)
    {
        if (string.IsNullOrWhiteSpace(snapshot)) return quantity;
        try { return quantity * (JsonSerializer.Deserialize<ProductUnitSnapshot>(snapshot)?.BaseFactor ?? 1m); }
        catch (JsonException) { return quantity; }
    }
}
