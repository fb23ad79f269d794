/*
 * The ledger entries that make up a cash shift's movement: entries dated from the shift's opening
 * up to a cut-off. A shift taken on its own terminal counts only its cashier's postings; a central
 * shift (or one read with its completed postings) counts every posting in the window. When card
 * takings are swept from a card account to a separate settlement account, the sweep out of that
 * card account is not a shift movement and is left out.
 */
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

internal static class ShiftMovement
{
    internal static IQueryable<AccountEntry> Query(PosDbContext db, CashShift shift, DateTime to,
        bool includeCompleted, Guid? cardTransferFilter = null)
    {
        var from = shift.OpenedAtUtc;
        var entries = db.AccountEntries.Where(e => e.EntryDateUtc >= from && e.EntryDateUtc <= to);
        if (!includeCompleted) entries = entries.Where(e => e.CreatedById == shift.UserId);
        if (cardTransferFilter is { } card)
            entries = entries.Where(e => !(e.AccountId == card && e.ReferenceType == nameof(AccountTransfer) && e.Amount < 0));
        return entries;
    }
}
