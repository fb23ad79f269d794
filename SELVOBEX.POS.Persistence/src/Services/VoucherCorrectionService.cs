/*
 * Reviews and reverses vouchers whose date falls inside a closed cashier shift. CoveredShiftsAsync
 * finds the shifts that match the voucher's date and account. ReviewAsync requires exactly one
 * closed match and works out the channel, the expected and actual closing figures, and whether an
 * opposite variance can absorb the voucher. ClosingPlanAsync turns that review into a plan for the
 * chosen treatment. Public closing operations check permissions with RequireClosingCorrectionAsync
 * before doing anything else.
 */
using System.Text.Json;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Shifts;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class VoucherCorrectionService(PosDbContext db, ICurrentUser current) : IVoucherCorrectionService
{
    /// <summary>
    /// Returns the reversal number recorded for the voucher, or null when none exists;
    /// SingleOrDefaultAsync throws if more than one reversal row exists for it.
    /// </summary>
    public async Task<string?> GetReversalNumberAsync(Guid voucherId, CancellationToken ct = default)
    {
        // The result is discarded, so the query below runs only if this call completes without
        // throwing.
        await new DocumentService(db, current, null).GetVoucherAsync(voucherId);
        return await db.VoucherReversals.AsNoTracking().Where(x => x.VoucherId == voucherId).Select(x => x.Number).SingleOrDefaultAsync(ct);
    }

    /// <summary>
    /// A null treatment marks an ordinary reversal that needs no closing plan.
    /// </summary>
    public Task<string> ReverseAsync(Guid voucherId, string reason, Guid userId, CancellationToken ct = default)
        => ReverseCoreAsync(voucherId, reason, userId, treatment: null, ct);

    /// <summary>
    /// Same path as ReverseAsync with no treatment, but flags the reversal as part of an edit.
    /// </summary>
    internal Task<string> CancelForEditAsync(Guid id, string reason, Guid actor, CancellationToken ct)
        => ReverseCoreAsync(id, reason, actor, null, ct, editing: true);

    /// <summary>
    /// Returns null when no closed shift covers the voucher; open-only coverage is not a closing
    /// case.
    /// </summary>
    public async Task<VoucherClosingReview?> GetClosingReviewAsync(Guid voucherId, Guid userId, CancellationToken ct = default)
    {
        await RequireClosingCorrectionAsync(userId, ct);
        await new DocumentService(db, current, null).GetVoucherAsync(voucherId);
        var voucher = await db.Vouchers.AsNoTracking().SingleAsync(v => v.Id == voucherId, ct);
        // Only checks that a closed shift exists; ReviewAsync repeats the search and requires
        // exactly one.
        var covered = await CoveredShiftsAsync(voucher, ct);
        if (!covered.Any(s => s.Status == CashShiftStatus.Closed)) return null;
        var r = await ReviewAsync(voucher, ct);
        // The custody name comes from the effective account, so a card settled elsewhere shows the
        // settlement account's name.
        var custody = await db.FinancialAccounts.IgnoreQueryFilters().Where(a => a.Id == r.EffectiveAccountId).Select(a => a.Name).SingleAsync(ct);
        return new(r.Shift.Id, r.Shift.Number, r.Channel, r.Expected, r.Actual, r.Variance, r.HasOpposite, custody);
    }

    public async Task<string> ReverseClosedAsync(Guid voucherId, string? treatment, string reason, Guid userId, CancellationToken ct = default)
    {
        await RequireClosingCorrectionAsync(userId, ct);
        // Only these two treatment strings are accepted here; any other value, including null, is
        // rejected.
        if (treatment is not ("COUNT_CORRECTION" or "MONEY_NOW")) throw new ArgumentException("اختر نوع التصحيح / Select a correction treatment");
        return await ReverseCoreAsync(voucherId, reason, userId, treatment, ct);
    }

    private async Task RequireClosingCorrectionAsync(Guid actor, CancellationToken ct)
    {
        // The caller must be the acting user, hold both permissions in the current session, and
        // the operation must not come from a remote source. The database checks below then confirm
        // the same permissions for the actor.
        if (current.UserId != actor || !current.HasPermission("vouchers.correctClosing") || !current.HasPermission("shifts.closingBalances")
            || db.OperationSource?.Remote == true)
            throw new UnauthorizedAccessException("تصحيح الإقفال يحتاج صلاحية مستقلة وعرض أرصدة الإقفال على الرئيسي / Closing correction requires primary administration and closing-balance permissions");
        await PermissionQueries.RequirePermissionAsync(db, actor, "vouchers.correctClosing", ct);
        await PermissionQueries.RequirePermissionAsync(db, actor, "shifts.closingBalances", ct);
    }

    /// <summary>
    /// OpenShiftId is set only for MONEY_NOW; PostedVarianceAccountId is null for card vouchers
    /// under a shift policy.
    /// </summary>
    private sealed record ClosingPlan(CashShift Shift, string Channel, string Treatment, Guid EffectiveAccountId, Guid? PostedVarianceAccountId, Guid? OpenShiftId);

    /// <summary>
    /// A shift covers the voucher when it opened at or before the voucher date and is still open or
    /// closed at or after that date. Cash accounts must match the shift's own account. Other
    /// accounts match through a card policy whose card account differs from its settlement account,
    /// or through a shift opened by the voucher's creator that has no policy or names this account
    /// as its card or bank account.
    /// </summary>
    private async Task<List<CashShift>> CoveredShiftsAsync(Voucher voucher, CancellationToken ct)
    {
        var type = await db.FinancialAccounts.IgnoreQueryFilters().Where(a => a.Id == voucher.AccountId).Select(a => a.Type).SingleAsync(ct);
        return await db.CashShifts.AsNoTracking()
            .Where(s => s.OpenedAtUtc <= voucher.VoucherDateUtc
                && (s.Status == CashShiftStatus.Open || s.ClosedAtUtc >= voucher.VoucherDateUtc)
                && (type == AccountType.Cash
                    ? s.AccountId == voucher.AccountId
                        && (s.UserId == voucher.CreatedById
                            || db.OperationOrigins.Any(o => o.EntityType == nameof(CashShift) && o.EntityId == s.Id)
                            || db.ShiftAccountPolicies.Any(p => p.ShiftId == s.Id))
                    : db.ShiftAccountPolicies.Any(p => p.ShiftId == s.Id && p.CardAccountId == voucher.AccountId && p.CardAccountId != p.CardSettlementAccountId)
                        || s.UserId == voucher.CreatedById
                            && (!db.ShiftAccountPolicies.Any(p => p.ShiftId == s.Id)
                                || db.ShiftAccountPolicies.Any(p => p.ShiftId == s.Id && (p.CardAccountId == voucher.AccountId || p.BankAccountId == voucher.AccountId)))))
            .ToListAsync(ct);
    }

    private async Task<(CashShift Shift, string Channel, Guid EffectiveAccountId, Guid? PostedVarianceAccountId, decimal Expected, decimal Actual, decimal Variance, bool HasOpposite)> ReviewAsync(Voucher voucher, CancellationToken ct)
    {
        // Exactly one closed covering shift is required; zero points to an ordinary reversal, and
        // two or more is ambiguous.
        var covered = (await CoveredShiftsAsync(voucher, ct)).Where(s => s.Status == CashShiftStatus.Closed).ToArray();
        if (covered.Length != 1) throw new InvalidOperationException(covered.Length == 0
            ? "السند غير مرتبط بإقفال؛ استخدم العكس العادي / Use ordinary reversal for this voucher"
            : "السند يغطي أكثر من إقفال؛ يلزم تحديد مصدره قبل التصحيح / Ambiguous closing attribution requires review");
        var shift = covered[0];
        var account = await db.FinancialAccounts.IgnoreQueryFilters().SingleAsync(a => a.Id == voucher.AccountId, ct);
        var channel = account.Type switch
        {
            AccountType.Cash => "CASH",
            AccountType.Card => "CARD",
            AccountType.Bank => "BANK",
            _ => throw new InvalidOperationException("السند لا يخص حساب تحصيل نقدي / Voucher is not a monetary settlement")
        };
        var counter = voucher.CounterAccountId;
        // A monetary counter account means money moved between two monetary accounts, which this
        // review does not handle.
        if (counter.HasValue && await db.FinancialAccounts.IgnoreQueryFilters().AnyAsync(a => a.Id == counter.Value && (a.Type == AccountType.Cash || a.Type == AccountType.Bank || a.Type == AccountType.Card), ct))
            throw new InvalidOperationException("هذا السند متعدد الحسابات النقدية؛ راجع التحويل المرتبط / Review the multi-account monetary transfer");

        var policy = await db.ShiftAccountPolicies.AsNoTracking().SingleOrDefaultAsync(p => p.ShiftId == shift.Id, ct);
        // Under a shift policy, card receipts land in the settlement account, so that account
        // becomes the effective custody.
        var effective = policy is not null && channel == "CARD" && policy.CardAccountId == account.Id ? policy.CardSettlementAccountId : account.Id;
        var all = string.IsNullOrWhiteSpace(shift.AccountReconciliationJson)
            ? [] : JsonSerializer.Deserialize<List<ShiftAccountBalance>>(shift.AccountReconciliationJson) ?? [];
        var row = all.FirstOrDefault(a => a.Id == account.Id);
        // A per-account row from the reconciliation JSON takes precedence; without one, the
        // shift's channel total is used.
        var expected = row?.Expected ?? (channel == "CASH" ? shift.ExpectedCash : channel == "CARD" ? shift.ExpectedCard : shift.ExpectedTransfer);
        var actual = row?.Actual ?? (channel == "CASH" ? shift.ActualCash : channel == "CARD" ? shift.ActualCard : shift.ActualTransfer);
        var priorCorrection = await db.VoucherClosingCorrections.AsNoTracking()
            .Where(c => c.ShiftId == shift.Id && c.Channel == channel && c.OriginalAccountId == account.Id && c.Treatment == "COUNT_CORRECTION")
            .Select(c => c.ExpectedCorrection).ToListAsync(ct) is var priorCorrections ? priorCorrections.Sum() : 0m;
        // Earlier COUNT_CORRECTION amounts are added back. Example: expected 500, actual 450, no
        // prior corrections gives a variance of -50.
        var variance = actual - expected + priorCorrection;
        // Receipts count as positive and payments as negative.
        var impact = voucher.Type == VoucherType.Receipt ? voucher.Amount : -voucher.Amount;
        var alreadyReturned = await db.Database.SqlQueryRaw<int>(
                "SELECT COUNT(*) AS Value FROM ShiftVarianceSettlements WHERE lower(ShiftId)=lower({0}) AND Channel={1}",
                shift.Id.ToString(), channel).SingleAsync(ct) != 0;
        var post = policy is not null && channel == "CARD";
        var custodyKnown = row is not null || channel == "CASH";
        // An opposite variance needs no earlier settlement, known custody, opposite signs, and an
        // impact no larger than the variance. Example: variance -50 and a receipt of 30 gives
        // -1500, which is below zero, and 30 ≤ 50, so it is true. A payment of 30 gives a positive
        // product, so it is false.
        var oppositeOnlyIfSafe = !alreadyReturned && custodyKnown && variance * impact < 0 && Math.Abs(impact) <= Math.Abs(variance);
        return (shift, channel, effective, post ? null : account.Id, expected, actual, variance, oppositeOnlyIfSafe);
    }

    private async Task<ClosingPlan> ClosingPlanAsync(Voucher voucher, string? treatment, Guid actor, CancellationToken ct)
    {
        var r = await ReviewAsync(voucher, ct);
        // Count correction is allowed only when an opposite variance can absorb the voucher.
        if (treatment == "COUNT_CORRECTION" && !r.HasOpposite)
            throw new InvalidOperationException("لا يوجد فرق مقابل غير معالج يكفي لهذا التصحيح؛ لا يُنشأ تعويض دفترى افتراضي / There is no sufficient unreviewed opposite closing difference");
        Guid? active = null;
        var effective = r.EffectiveAccountId;
        if (treatment == "MONEY_NOW")
        {
            EmployeeAccountBinding? assigned = null;
            // Non-cash money is moved to the actor's assigned card or bank account when a binding
            // exists; cash keeps the reviewed account.
            var reassign = r.Channel != "CASH";
            if (reassign)
            {
                assigned = await EmployeeAccountAccess.ForActorAsync(db, actor, ct);
                reassign = assigned is not null;
            }
            if (reassign)
                effective = r.Channel == "CARD" ? assigned!.CardAccountId
                    : assigned!.BankAccountId ?? throw new InvalidOperationException("لا يوجد حساب تحويل مخصص للمستخدم / No assigned transfer account");

            // For cash, the candidates are open shifts on the drawer account; otherwise they are
            // the actor's own open shifts.
            var candidates = await db.CashShifts.AsNoTracking()
                .Where(s => s.Status == CashShiftStatus.Open && (r.Channel == "CASH" ? s.AccountId == r.EffectiveAccountId : s.UserId == actor))
                .ToListAsync(ct);
            var ownCandidates = candidates.Where(s => s.UserId == actor).ToArray();
            // Several candidates are allowed only when exactly one belongs to the actor. With zero
            // or one candidate, SingleOrDefault returns null or that shift.
            if (candidates.Count > 1 && ownCandidates.Length != 1) throw new InvalidOperationException("يوجد أكثر من وردية على الحساب؛ راجع إسناد الحركة قبل التصحيح / Ambiguous active drawer shifts");
            active = ownCandidates.Length == 1 ? ownCandidates[0].Id : candidates.SingleOrDefault()?.Id;
            // For non-cash channels, an active shift's policy must name the same card or bank
            // account that was chosen above.
            if (active is Guid activeShift && r.Channel != "CASH"
                && await db.ShiftAccountPolicies.AsNoTracking().SingleOrDefaultAsync(p => p.ShiftId == activeShift, ct) is { } policy
                && effective != (r.Channel == "CARD" ? policy.CardAccountId : policy.BankAccountId))
                throw new InvalidOperationException("حساب التصحيح لا يتبع الوردية الحالية / Correction account differs from the active shift assignment");
        }

        // For COUNT_CORRECTION, the active shift stays null and the reviewed effective account is
        // kept.
        return new ClosingPlan(r.Shift, r.Channel, treatment, effective, r.PostedVarianceAccountId, active);
    }

    // The one reversal path behind ReverseAsync, CancelForEditAsync and ReverseClosedAsync. It checks
    // the permission (vouchers.edit when cancelling for an edit, vouchers.reverse otherwise) and the
    // reason, then inside one atomic write records a numbered VoucherReversal and posts the mirror of
    // the voucher's two legs, moving party balances back. A voucher inside a closed shift needs a
    // closing treatment: COUNT_CORRECTION corrects that closing's expected figure, MONEY_NOW moves the
    // money through the account and open shift chosen by ClosingPlanAsync. Either way a
    // VoucherClosingCorrection row ties the reversal to the closed shift.
    private async Task<string> ReverseCoreAsync(Guid voucherId, string reason, Guid actor, string? treatment,
        CancellationToken ct, bool editing = false)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, editing ? "vouchers.edit" : "vouchers.reverse", ct);
        reason = (reason ?? "").Trim();
        if (reason.Length is < 3 or > 240 || reason.Any(char.IsControl))
            throw new ArgumentException("اكتب سببًا واضحًا من 3 إلى 240 حرفًا في سطر واحد / Enter a clear single-line reason of 3 to 240 characters");
        // A save inside the lease would commit unrelated tracked edits, so they are refused.
        if (db.ChangeTracker.HasChanges()) throw new InvalidOperationException("Save pending changes first");
        await using var tx = await AtomicWrite.BeginAtomicAsync(db, ct);
        try
        {
            var voucher = await db.Vouchers.SingleAsync(v => v.Id == voucherId, ct);
            if (voucher.IsVoided || await db.VoucherReversals.AnyAsync(r => r.VoucherId == voucherId, ct))
                throw new InvalidOperationException("السند معكوس سابقًا / The voucher is already reversed");
            ClosingPlan? plan = null;
            if (treatment is not null) plan = await ClosingPlanAsync(voucher, treatment, actor, ct);
            else if ((await CoveredShiftsAsync(voucher, ct)).Any(s => s.Status == CashShiftStatus.Closed))
                throw new InvalidOperationException("السند ضمن وردية مقفلة؛ استخدم تصحيح الإقفال / The voucher falls in a closed shift; use a closing correction");

            // The money leg goes back through the plan's account for MONEY_NOW, otherwise through
            // the voucher's own account. Receipts are undone by taking the amount out again.
            var moneyAccountId = plan is { Treatment: "MONEY_NOW" } ? plan.EffectiveAccountId : voucher.AccountId;
            var money = await db.FinancialAccounts.SingleAsync(a => a.Id == moneyAccountId, ct);
            var counter = voucher.CounterAccountId is { } counterId
                ? await db.FinancialAccounts.SingleAsync(a => a.Id == counterId, ct) : null;
            var impact = voucher.Type == VoucherType.Receipt ? voucher.Amount : -voucher.Amount;
            if (impact > 0) await CashGuard.RequireAvailableAsync(db, money, impact, ct);
            else if (counter is not null) await CashGuard.RequireAvailableAsync(db, counter, -impact, ct);

            var reversal = new VoucherReversal
            {
                VoucherId = voucher.Id, Reason = reason, CreatedById = actor,
                Number = await SequentialDocumentNumbers.NextAsync(db, "VoucherReversal", "VR-",
                    db.VoucherReversals.IgnoreQueryFilters().Select(x => x.Number), ct),
            };
            db.VoucherReversals.Add(reversal);
            var description = $"عكس السند {voucher.Number}: {reason} / Reversal of {voucher.Number}";
            CashOverShort.Entry(db, money, -impact, "VoucherReversal", reversal.Id, description, actor);
            if (counter is not null) CashOverShort.Entry(db, counter, impact, "VoucherReversal", reversal.Id, description, actor);
            // Party balances move back by the amount the voucher moved them.
            if (voucher.CustomerId is { } customerId)
            {
                var customer = await db.Customers.SingleAsync(c => c.Id == customerId, ct);
                customer.CurrentBalance += voucher.Type == VoucherType.Receipt ? voucher.Amount : -voucher.Amount;
                customer.UpdatedById = actor;
            }
            if (voucher.SupplierId is { } supplierId)
            {
                var supplier = await db.Suppliers.SingleAsync(s => s.Id == supplierId, ct);
                supplier.CurrentBalance += voucher.Type == VoucherType.Receipt ? -voucher.Amount : voucher.Amount;
                supplier.UpdatedById = actor;
            }
            if (plan is not null)
                db.VoucherClosingCorrections.Add(new VoucherClosingCorrection
                {
                    VoucherId = voucher.Id, ReversalId = reversal.Id, ShiftId = plan.Shift.Id,
                    OriginalAccountId = voucher.AccountId, EffectiveAccountId = plan.EffectiveAccountId,
                    PostedVarianceAccountId = plan.PostedVarianceAccountId, AppliedOpenShiftId = plan.OpenShiftId,
                    Channel = plan.Channel, Treatment = plan.Treatment,
                    // Reversing a receipt lowers what the closing should have held by its amount.
                    ExpectedCorrection = plan.Treatment == "COUNT_CORRECTION" ? impact : 0m,
                    CreatedById = actor,
                });
            EmployeeActivity.Add(db, actor, editing ? "VoucherCancelledForEdit" : "VoucherReversed", voucher.Number, reason);
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return reversal.Number;
        }
        catch
        {
            await tx.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();
            throw;
        }
    }
}
