/*
 * Opens, refreshes, closes and reconciles cash-drawer shifts through the shared context db.
 * OpenAsync checks precision and permission first. It then runs the terminal, drawer-binding,
 * duplicate-shift and account checks inside one atomic write before inserting the shift, plus an
 * optional policy row and opening-count row. Cashier and manager closes both go through
 * CloseCoreAsync; the manager path passes the actor, zero cash/card/transfer figures and
 * per-account amounts instead. ReconcileAsync works only on a closed shift: it posts the shift's
 * Difference as an adjustment and marks the shift reconciled so a second call is refused.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Shifts;
using System.Data;
using SELVOBEX.POS.Domain;
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ShiftService : IShiftService
{
    public async Task<ShiftSummary> OpenAsync(Guid userId, Guid accountId, decimal openingCash, string notes, CancellationToken ct = default)
    {
        CurrencyAmount.RequirePrecision(openingCash, nameof(openingCash));
        // Permission is checked before the transaction begins, so a refused user never starts a
        // write.
        await PermissionQueries.RequirePermissionAsync(db, userId, "shifts.manage", ct);
        var transaction = await AtomicWrite.BeginAtomicAsync(db, ct);
        try
        {
            await CentralPostingGuard.RequireTerminalAsync(db, userId, ct);
            var binding = await EmployeeAccountAccess.ForActorAsync(db, userId, ct);
            // With an employee binding, the drawer must be the bound cash account. Without one, a
            // source that names a cash account must match it; otherwise any account passes here.
            // Example: bound to A, requesting B, is refused.
            if (binding is not null
                    ? binding.CashAccountId != accountId
                    : db.OperationSource?.CashAccountId is { } remoteAccount && remoteAccount != accountId)
                throw new UnauthorizedAccessException("اختر الصندوق المخصص للمستخدم / Use the assigned drawer");
            // This per-drawer check runs only for bound or sourced cashiers, so such a drawer
            // holds at most one open shift. A local unbound user skips it and is covered by the
            // per-user check below.
            if ((binding is not null || db.OperationSource is not null) && await db.CashShifts.AsNoTracking()
                    .AnyAsync(x => x.AccountId == accountId && x.Status == CashShiftStatus.Open, ct))
                throw new InvalidOperationException("توجد مناوبة مفتوحة لصندوق هذا الكاشير؛ أقفلها قبل فتح مناوبة لموظف آخر. / This cashier drawer already has an open shift; close it before starting another employee's shift.");
            db.RequireAdditionalAccountUse(userId, accountId);
            using var _ = db.SettlementIfEnded();
            // Zero is accepted; only a negative float is refused.
            if (openingCash < 0) throw new ArgumentException("رصيد بداية المناوبة لا يمكن أن يكون سالبًا.");
            // Each user may hold one open shift at a time on any drawer; the two messages differ
            // only in pointing to another cashier when a source is present.
            if (await db.CashShifts.AnyAsync(x => x.UserId == userId && x.Status == CashShiftStatus.Open, ct))
                throw new InvalidOperationException(db.OperationSource is null
                    ? "توجد مناوبة مفتوحة لهذا المستخدم."
                    : "للمستخدم مناوبة مفتوحة على كاشير آخر. استخدم موظفًا مستقلًا لهذا الكاشير أو أقفل مناوبته السابقة أولًا. / This user has an open shift on another cashier. Use a separate employee or close the earlier shift first.");
            if (!await db.FinancialAccounts.AnyAsync(x => x.Id == accountId && x.Type == FinancialAccountType.Cash && x.IsActive && !x.IsDeleted, ct))
                throw new InvalidOperationException("اختر حسابًا نقديًا فعالًا.");
            // openingBook stays null when there is neither a binding nor an account
            // opening-balance posting, and expected cash then simply starts at the counted float.
            decimal? openingBook = null;
            if (binding is not null)
            {
                var opening = await db.FinancialAccounts.Where(a => a.Id == accountId).Select(a => a.Balance).SingleAsync(ct);
                openingBook = opening;
                // A bound drawer needs either an employee cash initialization or an account
                // opening-balance posting before any shift can start on it.
                if (!await db.EmployeeCashInitializations.AnyAsync(i => i.CashAccountId == accountId, ct)
                    && !await db.OpeningBalancePostings.AnyAsync(p => p.Kind == "Account" && p.TargetId == accountId, ct))
                    throw new InvalidOperationException("اعتمد رصيد بداية الصندوق من تهيئة الحسابات أولًا / Initialize the drawer's opening book balance first");
            }
            else if (await db.OpeningBalancePostings.AnyAsync(p => p.Kind == "Account" && p.TargetId == accountId, ct))
            {
                var opening = await db.FinancialAccounts.Where(a => a.Id == accountId).Select(a => a.Balance).SingleAsync(ct);
                openingBook = opening;
            }
            var shift = new CashShift
            {
                Number = await NextNumberAsync(ct),
                UserId = userId,
                AccountId = accountId,
                OpeningCash = openingCash,
                ExpectedCash = openingCash,
                Notes = notes,
                CreatedById = userId,
            };
            db.CashShifts.Add(shift);
            // For a bound employee, expected cash comes from the book balance rather than the
            // count. A policy row snapshots the card, settlement and bank accounts, with
            // settlement falling back to the card account when unset.
            if (binding is not null)
            {
                shift.ExpectedCash = openingBook!.Value;
                db.ShiftAccountPolicies.Add(new ShiftAccountPolicy
                {
                    ShiftId = shift.Id,
                    CashOpeningBook = openingBook.Value,
                    CardAccountId = binding.CardAccountId,
                    CardSettlementAccountId = binding.CardSettlementAccountId ?? binding.CardAccountId,
                    BankAccountId = binding.BankAccountId,
                    CreatedById = userId,
                });
            }
            // Whenever a book balance exists, the count is kept as an opening count rather than a
            // difference. Example: book 500, counted 480 gives ExpectedCash 500, a row holding
            // both values, and flagged notes, with nothing posted for the 20.
            if (openingBook is not null)
            {
                var initialBook = openingBook.Value;
                shift.ExpectedCash = initialBook;
                // Record this as an opening count, not as a discovered closing shortage/overage.
                db.ShiftOpeningCounts.Add(new ShiftOpeningCount
                {
                    ShiftId = shift.Id,
                    BookBalance = initialBook,
                    Counted = openingCash,
                    CreatedById = userId,
                });
                if (openingCash != initialBook)
                    shift.Notes = notes + " | اختلاف عدّ افتتاحي محفوظ للمراجعة دون ترحيل / Opening count difference recorded for review without posting";
            }
            // The shift, policy and opening-count rows are saved together and committed once.
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
            return Map(shift);
        }
        catch
        {
            // Rollback ignores the caller's token so a cancelled request still rolls back.
            // Clearing the tracker drops the unsaved entities, so the shared context is not left
            // holding them after the failure.
            await transaction.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();
            throw;
        }
        finally
        {
            if (transaction is not null)
                await transaction.DisposeAsync();
        }
    }
    /// <summary>
    /// Reads the shift untracked and recomputes its summary through CalculateAsync without saving.
    /// </summary>
    public async Task<ShiftSummary> RefreshAsync(Guid shiftId, CancellationToken ct = default)
    {
        var s = await db.CashShifts.AsNoTracking().SingleAsync(x => x.Id == shiftId, ct);
        return await CalculateAsync(s, ct);
    }

    /// <summary>
    /// Cashier path: passes the three counted totals and no actor to the shared close logic.
    /// </summary>
    public Task<ShiftSummary> CloseAsync(Guid shiftId, decimal actualCash, decimal actualCard, decimal actualTransfer, string notes, CancellationToken ct = default, IReadOnlyDictionary<Guid, decimal>? actualAccounts = null)
        => CloseCoreAsync(shiftId, actualCash, actualCard, actualTransfer, notes, ct, actualAccounts, null);

    // تسوية إدارية لمناوبة موظف آخر: ندوّر أولًا صلاحية إقفالها قبل قراءة المناوبة/قيودها.
    public async Task<ShiftSummary> CloseAsManagerAsync(Guid shiftId, Guid actor, IReadOnlyDictionary<Guid, decimal> actualAccounts, string notes, CancellationToken ct = default, IReadOnlyDictionary<Guid, decimal>? providers = null)
    {
        // A remote source is refused before any permission or shift read. The manager must then
        // hold both the manage and closing-balances permissions.
        if (db.OperationSource is { Remote: true })
            throw new UnauthorizedAccessException("إقفال مناوبة موظف آخر من الجهاز الرئيسي / Close another employee’s shift from the main device");
        await PermissionQueries.RequirePermissionAsync(db, actor, "shifts.manage", ct);
        await PermissionQueries.RequirePermissionAsync(db, actor, "shifts.closingBalances", ct);
        return await CloseCoreAsync(shiftId, 0m, 0m, 0m, notes, ct, actualAccounts, actor, providers);
    }

    public async Task<ShiftSummary> ReconcileAsync(Guid shiftId, Guid userId, string notes, CancellationToken ct = default)
    {
        using var _ = db.SettlementIfEnded();
        // A reason is required because it is appended to the shift notes.
        if (string.IsNullOrWhiteSpace(notes)) throw new ArgumentException("اكتب سبب فرق المطابقة.");
        // The status checks, adjustment and reconciled flag run in one serializable transaction
        // and commit together.
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var shift = await db.CashShifts.SingleAsync(x => x.Id == shiftId, ct);
        if (shift.Status != CashShiftStatus.Closed) throw new InvalidOperationException("يجب إقفال المناوبة أولًا.");
        if (shift.IsReconciled) throw new InvalidOperationException("تمت مطابقة المناوبة مسبقًا.");
        // Posts the closing Difference against the shift's cash account. Setting IsReconciled
        // afterwards is what makes a repeat call fail the check above.
        await AddAdjustmentAsync(shift.AccountId, shift.Difference, shift, "النقد", ct);
        shift.IsReconciled = true;
        shift.ReconciledAtUtc = DateTime.UtcNow;
        shift.ReconciledById = userId;
        shift.Notes = shift.Notes + " | مطابقة: " + notes.Trim();
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return Map(shift);
    }
}
