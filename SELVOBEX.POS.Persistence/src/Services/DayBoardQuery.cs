/*
 * Builds the sales dashboard for a date range by loading posted invoices, debit notes and credit
 * notes in one shared window. It resolves each document's recording terminal and branch through
 * its OperationOrigin record and its user through the related invoice. Each document becomes one
 * flat row, the filters are applied to those rows, and Make sums the rows per terminal, per user
 * and overall.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Net-by-terminal and net-by-user maps. Terminal and branch come from where each operation was
/// recorded (OperationOrigin), not from the entity's own BranchId column. All reads share the BusinessPeriod window.</summary>
public static class DayBoardQuery
{
    /// <summary>
    /// Key for rows whose document has no origin record; it also keys the user group with no
    /// employee.
    /// </summary>
    private const string NoDevice = "—";

    public static async Task<DayBoard> ReadAsync(PosDbContext db, DayBoardFilter filter, CancellationToken ct = default)
    {
        // The window is half-open and ends the day after ToLocal, so the last chosen day is
        // counted in full; for example, From and To on the same date cover exactly that one day.
        var start = BusinessPeriod.Utc(filter.FromLocal.Date); var end = BusinessPeriod.Utc(filter.ToLocal.Date.AddDays(1));
        // Only completed invoices (status 1) are read, and the user falls back to the creator when no
        // sales employee is set.
        var invoices = await db.SalesInvoices.AsNoTracking()
            .Where(x => x.Status == SalesInvoiceStatus.Completed && x.InvoiceDateUtc >= start && x.InvoiceDateUtc < end)
            .Select(x => new { x.Id, x.GrandTotal, User = x.SalesEmployeeId ?? x.CreatedById,
                Payments = x.Payments.Select(p => new { p.Method, p.Amount }).ToList() }).ToListAsync(ct);
        // Notes are windowed by creation time and take their user from the linked invoice.
        var notes = await db.SalesDebitNotes.AsNoTracking().Where(x => x.CreatedAtUtc >= start && x.CreatedAtUtc < end)
            .Select(x => new { x.Id, x.GrandTotal, User = x.SalesInvoice.SalesEmployeeId ?? x.SalesInvoice.CreatedById, x.PaymentsJson }).ToListAsync(ct);
        var credits = await db.SalesCreditNotes.AsNoTracking().Where(x => x.CreatedAtUtc >= start && x.CreatedAtUtc < end)
            .Select(x => new { x.Id, x.GrandTotal, User = x.SalesInvoice.SalesEmployeeId ?? x.SalesInvoice.CreatedById, x.RefundPaymentsJson }).ToListAsync(ct);
        // Ids from all three kinds are looked up in one query; the EntityType test keeps out
        // origins of other entities.
        var ids = invoices.Select(x => x.Id).Concat(credits.Select(x => x.Id)).Concat(notes.Select(x => x.Id)).ToList();
        var origins = await db.OperationOrigins.AsNoTracking()
            .Where(x => (x.EntityType == "SalesInvoice" || x.EntityType == "SalesCreditNote" || x.EntityType == "SalesDebitNote") && ids.Contains(x.EntityId))
            .Select(x => new { x.EntityId, x.TerminalId, x.BranchId, x.TerminalName, x.BranchName }).ToListAsync(ct);
        // If an entity has several origin records, only the first one read is used.
        var byEntity = origins.GroupBy(x => x.EntityId).ToDictionary(x => x.Key, x => x.First());
        // All users are loaded so that per-user rows can be given a display name.
        var users = await db.Users.AsNoTracking().Select(x => new { x.Id, x.DisplayName }).ToDictionaryAsync(x => x.Id, x => x.DisplayName, ct);

        // Only invoices add to the bill count, so notes change amounts without changing it.
        var rows = new List<(string Key, string Name, string Branch, Guid? BranchId, Guid? TerminalId, Guid? Employee, int bills, decimal net, decimal gross, decimal ret, decimal cash, decimal card, decimal credit)>();
        foreach (var i in invoices)
        {
            // With no origin, the row gets the NoDevice key, empty names and null terminal and
            // branch ids.
            var o = byEntity.GetValueOrDefault(i.Id);
            var paid = i.Payments.Sum(p => p.Amount);
            decimal Pay(PaymentMethod m) => i.Payments.Where(x => x.Method == m).Sum(x => x.Amount);
            // The last value adds on-account payments to any unpaid balance, floored at zero: a
            // total of 100 with 70 paid adds 30.
            rows.Add((o?.TerminalId.ToString() ?? NoDevice, o?.TerminalName ?? "", o?.BranchName ?? "", o?.BranchId, o?.TerminalId, i.User, 1, i.GrandTotal, 0m,
                Pay(PaymentMethod.Cash), Pay(PaymentMethod.Card), Pay(PaymentMethod.Transfer),
                Pay(PaymentMethod.Credit) + Math.Max(0m, i.GrandTotal - paid)));
        }
        foreach (var note in notes)
        {
            var o = byEntity.GetValueOrDefault(note.Id);
            // A null deserialization result becomes an empty list.
            var pays = JsonSerializer.Deserialize<List<SalePaymentInput>>(note.PaymentsJson) ?? [];
            rows.Add((o?.TerminalId.ToString() ?? NoDevice, o?.TerminalName ?? "", o?.BranchName ?? "", o?.BranchId, o?.TerminalId, note.User, 0, note.GrandTotal, 0m,
                PayN(pays, PaymentMethod.Cash), PayN(pays, PaymentMethod.Card), PayN(pays, PaymentMethod.Transfer),
                PayN(pays, PaymentMethod.Credit) + Math.Max(0m, note.GrandTotal - pays.Sum(p => p.Amount))));
        }
        foreach (var c in credits)
        {
            var o = byEntity.GetValueOrDefault(c.Id);
            // A null refund JSON is read as an empty list, and the refund amounts are negated.
            var pays = JsonSerializer.Deserialize<List<SalePaymentInput>>(c.RefundPaymentsJson ?? "[]") ?? [];
            rows.Add((o?.TerminalId.ToString() ?? NoDevice, o?.TerminalName ?? "", o?.BranchName ?? "", o?.BranchId, o?.TerminalId, c.User, 0, 0m, c.GrandTotal,
                -PayN(pays, PaymentMethod.Cash), -PayN(pays, PaymentMethod.Card), -PayN(pays, PaymentMethod.Transfer),
                -(c.GrandTotal - pays.Sum(r => r.Amount))));
        }

        // Filters run after origins are resolved, so branch and terminal come from where the
        // document was recorded, and rows without an origin drop out when either filter is set.
        rows = rows.Where(r => (filter.BranchId is null || r.BranchId == filter.BranchId)
                            && (filter.TerminalId is null || r.TerminalId == filter.TerminalId)
                            && (filter.EmployeeId is null || r.Employee == filter.EmployeeId)).ToList();

        // The terminal name is the first non-empty one in the group, and the groups are sorted by
        // net, highest first.
        var byTerminal = rows.GroupBy(r => r.Key).Select(g => Make(g.Key,
                g.Key == NoDevice ? "" : g.Select(x => x.Name).FirstOrDefault(n => n.Length > 0) ?? "",
                g.Select(x => x.Branch).FirstOrDefault(n => n.Length > 0) ?? "", g))
            .OrderByDescending(x => x.Net).ToList();
        // Employee ids that are not in the users map get an empty name.
        var byUser = rows.GroupBy(r => r.Employee).Select(g => Make(
                g.Key?.ToString() ?? NoDevice,
                g.Key is Guid u && users.TryGetValue(u, out var n) ? n : "", "", g))
            .OrderByDescending(x => x.Net).ToList();
        // The total covers all filtered rows.
        return new DayBoard(byTerminal, byUser, Make("total", "", "", rows));
    }

    private static decimal PayN(List<SalePaymentInput> p, PaymentMethod m) => p.Where(x => x.Method == m).Sum(x => x.Amount);
    /// <summary>
    /// Rows are materialized once so that each column is summed over the same list.
    /// </summary>
    internal static DayBoardRow Make(string key, string name, string branch, IEnumerable<(string, string, string, Guid?, Guid?, Guid?, int bills, decimal net, decimal gross, decimal ret, decimal cash, decimal card, decimal credit)> rows)
    {
        var list = rows.ToList();
        return new DayBoardRow(key, name, branch, list.Sum(x => x.bills), list.Sum(x => x.net), list.Sum(x => x.gross), list.Sum(x => x.ret), list.Sum(x => x.cash), list.Sum(x => x.card), list.Sum(x => x.credit));
    }
}
