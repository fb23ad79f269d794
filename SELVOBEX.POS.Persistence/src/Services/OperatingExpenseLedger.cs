/*
 * Reads the journal lines dated in a range whose entry refers to a voucher, a voucher reversal, or
 * a cash-shift or shift-variance record, and turns each line into a movement with its document
 * number. Lines are fetched first. Their reference ids are then grouped by kind, so each source
 * table is queried once. The numbers are joined in memory, and the result is sorted by date.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Shifts;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>One cash movement of the operating-expense ledger.</summary>
public sealed record OperatingExpenseMovement(
    DateTime DateUtc, string Number, string Description, decimal Amount);

/// <summary>
/// The operating-expense ledger: the vouchers, their reversals, and the
/// cash-shift entries, ordered by date.
/// </summary>
public static class OperatingExpenseLedger
{
    public static async Task<IReadOnlyList<OperatingExpenseMovement>> ReadAsync(
        PosDbContext db, DateTime from, DateTime to, Guid? employee = null,
        OperationSourceFilter? source = null, CancellationToken ct = default)
    {
        // Both date bounds are inclusive. Each ledger entry on an expense account becomes its own
        // movement, so a document that posts to two expense accounts appears twice; the amount
        // keeps the entry's sign, so an expense of 50 gives 50 and its reversal -50.
        var query = db.AccountEntries.FromSource(db, source).AsNoTracking()
            .Where(l => l.Account.Type == AccountType.Expense
                        && l.EntryDateUtc >= from && l.EntryDateUtc <= to
                        && (l.ReferenceType == "Voucher"
                            || l.ReferenceType == "VoucherReversal"
                            || l.ReferenceType.StartsWith("CashShift")
                            || l.ReferenceType.StartsWith("ShiftVariance")));
        if (employee is { } actor) query = query.Where(l => l.CreatedById == actor);
        var lines = await query
            .Select(l => new
            {
                l.EntryDateUtc, l.ReferenceType, l.ReferenceId,
                l.Description,
                l.Amount,
            })
            .ToListAsync(ct);
        var voucherIds = lines.Where(e => e.ReferenceType == "Voucher").Select(e => e.ReferenceId).Distinct().ToArray();
        var reversalIds = lines.Where(e => e.ReferenceType == "VoucherReversal").Select(e => e.ReferenceId).Distinct().ToArray();
        // Uses the same prefixes as the query, with ordinal comparison because this filter runs in
        // memory.
        var shiftIds = lines.Where(e => e.ReferenceType.StartsWith("CashShift", StringComparison.Ordinal)
                                        || e.ReferenceType.StartsWith("ShiftVariance", StringComparison.Ordinal))
            .Select(e => e.ReferenceId).Distinct().ToArray();
        // Each lookup maps id to number for one reference kind, querying only the ids collected
        // above.
        var vouchers = await db.Vouchers.AsNoTracking().Where(v => voucherIds.Contains(v.Id))
            .ToDictionaryAsync(v => v.Id, v => v.Number, ct);
        var reversals = await db.VoucherReversals.AsNoTracking().Where(v => reversalIds.Contains(v.Id))
            .ToDictionaryAsync(v => v.Id, v => v.Number, ct);
        var shifts = await db.CashShifts.AsNoTracking().Where(s => shiftIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Number, ct);
        // A voucher or reversal with no match shows "—". A shift with no match shows the first
        // eight characters of its id. A null description falls back to the reference type.
        return lines
            .Select(e => new OperatingExpenseMovement(
                e.EntryDateUtc,
                e.ReferenceType == "Voucher" ? vouchers.GetValueOrDefault(e.ReferenceId, "—")
                    : e.ReferenceType == "VoucherReversal" ? reversals.GetValueOrDefault(e.ReferenceId, "—")
                    : shifts.GetValueOrDefault(e.ReferenceId, e.ReferenceId.ToString()[..8]),
                e.Description ?? e.ReferenceType, e.Amount))
            .OrderBy(x => x.DateUtc)
            .ToList();
    }
}
