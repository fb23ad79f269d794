/*
 * Reads cash shifts from the db context, posts reconciliation adjustments and issues shift
 * numbers. Listing queries share one clamp of 1 to 200 rows, newest opening first. The label
 * methods check the "shifts.manage" permission before reading anything. An adjustment first looks
 * up the active account of a type, then posts through CashOverShort.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ShiftService : IShiftService
{
    /// <summary>
    /// Filters the shared recent query to closed shifts before ordering and taking. A count of 0
    /// becomes 1, and 500 becomes 200.
    /// </summary>
    public Task<IReadOnlyList<ShiftSummary>> GetRecentClosedAsync(int count = 50, CancellationToken ct = default)
        => ReadRecentAsync(RecentQuery()
            .Where(x => x.Status == CashShiftStatus.Closed), count, ct);

    /// <summary>
    /// The projection runs in the database. Number is passed through unchanged, whereas Map
    /// shortens it with ShiftNumberDisplay.Short.
    /// </summary>
    private static async Task<IReadOnlyList<ShiftSummary>> ReadRecentAsync(
        IQueryable<CashShift> source, int count, CancellationToken ct)
        => await source
            .OrderByDescending(x => x.OpenedAtUtc)
            .Take(Math.Clamp(count, 1, 200))
            .Select(x => new ShiftSummary(
                x.Id, x.Number, x.OpenedAtUtc, x.ClosedAtUtc,
                x.Status == CashShiftStatus.Open,
                x.OpeningCash, x.CashSales, x.CardSales, x.TransferSales, x.Receipts,
                x.Payments, x.Expenses, x.CashPurchases,
                x.ExpectedCash, x.ActualCash, x.Difference,
                x.ExpectedCard, x.ActualCard, x.CardDifference,
                x.ExpectedTransfer, x.ActualTransfer, x.TransferDifference,
                x.IsReconciled, x.ReconciledAtUtc, x.Notes))
            .ToListAsync(ct);

    public async Task<IReadOnlyDictionary<Guid, string[]>> GetHistoryLabelsAsync(
        Guid userId, int count = 50, CancellationToken ct = default)
    {
        // الرقم داخل سياج الإدارة لكل قارئ.
        await PermissionQueries.RequirePermissionAsync(db, userId, "shifts.manage", ct);
        // Ordering and taking happen before labels are read, so the labels cover the same clamped
        // window of newest shifts.
        var source = RecentQuery()
            .OrderByDescending(x => x.OpenedAtUtc)
            .Take(Math.Clamp(count, 1, 200));
        return await ReadHistoryLabelsAsync(source, ct);
    }

    /// <summary>شاشة العهدة — مجلوبة مباشرة بالمعرّفات، لا تعتمد على
    /// أي صفحة أو حجم سجل.</summary>
    public async Task<IReadOnlyDictionary<Guid, string[]>> GetRegisterLabelsAsync(
        Guid userId, Guid[] shiftIds, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, userId, "shifts.manage", ct);
        // Bypasses RecentQuery, so there is no ordering or row limit; only the given ids decide
        // which shifts are read. An empty id array matches no shift.
        var source = db.CashShifts.AsNoTracking()
            .Where(x => shiftIds.Contains(x.Id));
        return await ReadHistoryLabelsAsync(source, ct);
    }

    /// <summary>
    /// True when any origin row records this shift's id under the entity type "CashShift".
    /// </summary>
    private Task<bool> IsCentralShiftAsync(Guid id, CancellationToken ct)
        => db.OperationOrigins.AsNoTracking()
            .AnyAsync(x => x.EntityType == "CashShift" && x.EntityId == id, ct);

    /// <summary>
    /// Picks the lowest-numbered account of the type that is active and not deleted. Returns null
    /// when none exists.
    /// </summary>
    private async Task<Guid?> AccountIdAsync(AccountType type, CancellationToken ct)
        => await db.FinancialAccounts
            .Where(x => x.Type == type && x.IsActive && !x.IsDeleted)
            .OrderBy(x => x.Number)
            .Select(x => (Guid?)x.Id)
            .FirstOrDefaultAsync(ct);

    private async Task AddTypeAdjustmentAsync(
        AccountType type, decimal amount, CashShift shift, string label, CancellationToken ct)
    {
        var accountId = await AccountIdAsync(type, ct);
        // With no account, a zero amount is skipped quietly, while a nonzero amount such as 2.50
        // throws and names the label.
        if (accountId is { } id)
            await AddAdjustmentAsync(id, amount, shift, label, ct);
        else if (amount != 0m)
            throw new InvalidOperationException("لا يوجد حساب فعال لـ " + label + ".");
    }

    /// <summary>
    /// Tags the entry "CashShiftReconciliation" with the shift id, builds its text from the label
    /// and the shift number, and attributes it to the shift's user.
    /// </summary>
    private Task AddAdjustmentAsync(
        Guid accountId, decimal amount, CashShift shift, string label, CancellationToken ct)
        => CashOverShort.PostAsync(db, accountId, amount, "CashShiftReconciliation", shift.Id,
            "مطابقة " + label + " للمناوبة " + shift.Number, shift.UserId, ct);

    /// <summary>
    /// In-memory counterpart of the ReadRecentAsync projection for an entity that is already
    /// loaded.
    /// </summary>
    internal static ShiftSummary Map(CashShift x)
        => new ShiftSummary(
            x.Id, ShiftNumberDisplay.Short(x.Number), x.OpenedAtUtc, x.ClosedAtUtc,
            x.Status == CashShiftStatus.Open,
            x.OpeningCash, x.CashSales, x.CardSales, x.TransferSales, x.Receipts,
            x.Payments, x.Expenses, x.CashPurchases,
            x.ExpectedCash, x.ActualCash, x.Difference,
            x.ExpectedCard, x.ActualCard, x.CardDifference,
            x.ExpectedTransfer, x.ActualTransfer, x.TransferDifference,
            x.IsReconciled, x.ReconciledAtUtc, x.Notes);

    /// <summary>
    /// IgnoreQueryFilters lets numbers on rows hidden by global filters still count toward the
    /// "SHF-" sequence.
    /// </summary>
    private Task<string> NextNumberAsync(CancellationToken ct)
        => SequentialDocumentNumbers.NextAsync(db, "CashShift", "SHF-",
            db.CashShifts.IgnoreQueryFilters().Select(s => s.Number), ct, 0L);
}
