/*
 * Closes an open cash shift inside one database transaction. It validates the counted amounts,
 * checks that the caller may close the shift, freezes the instalment-provider counts, recomputes
 * expected totals, records per-method and per-account differences, posts per-account adjustments
 * and settles card takings net of card fees. The cash, card and transfer figures passed in are
 * stored first, but when per-account counts are supplied they are replaced by the drawer's count
 * for cash and by sums per account type for card and transfer. Any exception rolls the
 * transaction back and clears the change tracker before rethrowing, so no half-closed shift stays
 * tracked in the context.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ShiftService : IShiftService
{
    public async Task<ShiftSummary> CloseShiftAsync(Guid shiftId, decimal actualCash,
        decimal actualCard, decimal actualTransfer, IReadOnlyDictionary<Guid, decimal>? providers,
        CancellationToken ct,
        IReadOnlyDictionary<Guid, decimal>? actualAccounts = null, Guid? manager = null, string? notes = null)
    {
        // Precision is checked before the transaction opens, so malformed counts fail without
        // touching the database; only cash is rejected when below zero, while card and transfer
        // counts may be negative.
        foreach (var counted in new[] { actualCash, actualCard, actualTransfer })
            CurrencyAmount.RequirePrecision(counted, "countedAmount");
        if (actualAccounts is not null)
            foreach (var counted in actualAccounts.Values)
                CurrencyAmount.RequirePrecision(counted, "countedAccount");

        using var settlementWindow = db.SettlementIfEnded();
        if (actualCash < 0) throw new ArgumentException("النقد المعدود لا يمكن أن يكون سالبًا / Counted cash cannot be negative");

        // Every read and write from here to the final save shares this transaction, and the catch
        // block relies on it to undo added settings and adjustments.
        await using var atomic = await db.BeginAtomicAsync(ct);
        try
        {
            // SingleAsync throws when no shift has this id; that exception lands in the catch
            // block and the transaction rolls back.
            var shift = await db.CashShifts.SingleAsync(x => x.Id == shiftId, ct);
            if (shift.Status != CashShiftStatus.Open) throw new InvalidOperationException("المناوبة مقفلة مسبقًا.");
            // With no manager supplied, the shift owner is closing the shift and must hold the
            // shift-management permission, and when that user has a device policy their current
            // selling session is checked too; a supplied manager skips both checks.
            if (manager is null)
            {
                await db.RequirePermissionAsync(shift.UserId, "shifts.manage", ct);
                var device = await EmployeeDeviceAccessService.PolicyAsync(db, shift.UserId, ct);
                if (device is not null) await EmployeeSellingSessions.AssertCurrentAsync(db, shift.UserId, ct);
            }

            // Freeze the provider list first: a sales screen left open can add a provider while us
            // computing card settlement — the reconciliation and settlement below must use the
            // exact counts the user saw, or a payment would settle that was never counted.
            if (providers is not null)
            {
                var current = await ProviderLinesAsync(shiftId, ct);
                // The submitted provider counts must match the current provider lines exactly, by
                // number and by id, so one added or removed provider rejects the whole close.
                if (current.Count != providers.Count || current.Any(l => !providers.TryGetValue(l.Id, out _)))
                    throw new ArgumentException("تغيرت قائمة مزودي التقسيط، أعد فتح شاشة الإقفال / Refresh the closing screen");
                foreach (var counted in providers.Values) CurrencyAmount.RequirePrecision(counted, nameof(providers));
                // The counts are saved as JSON under a per-shift settings key, each line carrying
                // the value the user counted; when there are no current providers, nothing is
                // saved.
                if (current.Count > 0)
                    db.AppSettings.Add(new AppSetting { Key = CountsKey(shiftId), Value = JsonSerializer.Serialize(
                        current.Select(l => l with { Actual = providers[l.Id] })), CreatedById = manager ?? shift.UserId });
            }

            // The summary is computed after the provider counts are added to the context, and its
            // totals overwrite the sales, receipts, payments, expenses and purchase figures stored
            // on the shift.
            var summary = await CalculateAsync(shift, ct);
            var policy = await db.ShiftAccountPolicies.AsNoTracking().SingleOrDefaultAsync(p => p.ShiftId == shiftId, ct);
            // A policy without a bank account has nowhere to put transfer takings, so any nonzero
            // counted transfer is rejected.
            if (policy is not null && policy.BankAccountId is null && actualTransfer != 0)
                throw new ArgumentException("لا يوجد حساب تحويل مخصص لهذه الوردية / This shift has no assigned transfer account");
            shift.CashSales = summary.CashSales; shift.CardSales = summary.CardSales; shift.TransferSales = summary.TransferSales;
            shift.Receipts = summary.Receipts; shift.Payments = summary.Payments; shift.Expenses = summary.Expenses;
            shift.CashPurchases = summary.CashPurchases;
            // Each difference is actual minus expected: counting 950 against an expected 1000
            // gives -50.
            shift.ExpectedCash = summary.ExpectedCash; shift.ActualCash = actualCash; shift.Difference = actualCash - summary.ExpectedCash;
            shift.ExpectedCard = summary.ExpectedCard; shift.ActualCard = actualCard; shift.CardDifference = actualCard - summary.ExpectedCard;
            shift.ExpectedTransfer = summary.ExpectedTransfer; shift.ActualTransfer = actualTransfer; shift.TransferDifference = actualTransfer - summary.ExpectedTransfer;
            var accounts = await GetAccountBalancesAsync(shiftId, ct);
            // The sales screen's per-account counts arrive here the same way the provider counts
            // do: check them, then let the per-account reconciliation and card settlement below
            // act on the exact numbers the user saw.
            if (actualAccounts is not null)
            {
                // Per-account counts must cover exactly the shift's accounts, and no cash account
                // may be negative. The method totals are then rebuilt from these counts,
                // discarding the cash, card and transfer figures passed in separately: cash is the
                // drawer's own count, as the expected cash is the drawer's balance alone.
                if (actualAccounts.Count != accounts.Count
                    || accounts.Any(a => !actualAccounts.ContainsKey(a.Id))
                    || accounts.Any(a => a.Type == AccountType.Cash && actualAccounts[a.Id] < 0))
                    throw new ArgumentException("أدخل المطابقة لكل حساب؛ النقد لا يكون سالبًا / Enter each account count; cash cannot be negative");
                actualCash = actualAccounts[shift.AccountId];
                actualCard = accounts.Where(x => x.Type == AccountType.Card).Sum(a => actualAccounts[a.Id]);
                actualTransfer = accounts.Where(x => x.Type == AccountType.Bank).Sum(a => actualAccounts[a.Id]);
                shift.ActualCash = actualCash; shift.Difference = actualCash - summary.ExpectedCash;
                shift.ActualCard = actualCard; shift.CardDifference = actualCard - summary.ExpectedCard;
                shift.ActualTransfer = actualTransfer; shift.TransferDifference = actualTransfer - summary.ExpectedTransfer;
            }
            var ledgerAccounts = new List<ShiftAccountBalance>();
            foreach (var account in accounts)
            {
                // Without per-account counts, each account takes on its method's whole difference,
                // which is only unambiguous when that method has a single account. For example, an
                // only cash account expecting 400 with a cash difference of -20 gets an actual of
                // 380 and an adjustment of -20.
                var difference = account.Type == AccountType.Cash ? shift.Difference
                    : account.Type == AccountType.Card ? shift.CardDifference : shift.TransferDifference;
                if (actualAccounts is null && difference != 0 && accounts.Count(a => a.Type == account.Type) > 1)
                    throw new InvalidOperationException("يوجد أكثر من حساب لهذه الطريقة؛ استخدم إقفال شاشة البيع للمطابقة لكل حساب. / Multiple accounts require per-account reconciliation from the sales screen.");
                var actual = actualAccounts is null ? account.Expected + difference : actualAccounts[account.Id];
                // When a policy exists, card accounts get no adjustment here; their takings are
                // handled by the policy sweep below.
                if (policy is null || account.Type != AccountType.Card)
                    await AddAdjustmentAsync(account.Id, actual - account.Expected, shift, account.Name, ct);
                ledgerAccounts.Add(account with { Actual = actual });
            }
            // Each account is stored on the shift with its resolved actual figure.
            shift.AccountReconciliationJson = System.Text.Json.JsonSerializer.Serialize(ledgerAccounts);
            if (policy is not null)
            {
                // Under a policy, the settled amount is the expected card total less the fees on
                // the policy's card account, so a counted card difference does not change it:
                // expected 1000 with fees of 15 and 10 settles 975.
                var fees = await db.CardFeeCharges.AsNoTracking().Where(f => f.ShiftId == shift.Id && f.AccountId == policy.CardAccountId).Select(f=>f.Fee).ToListAsync(ct);
                var normalPortion = summary.ExpectedCard - fees.Sum();
                await SweepCardAsync(shift, policy, normalPortion, ct);
                await CardToBankPolicy.ApplyAsync(db, shift, policy.CardSettlementAccountId, normalPortion, ct);
            }
            else foreach (var card in ledgerAccounts.Where(a => a.Type == AccountType.Card))
            {
                // Without a policy, each card account settles its actual figure less its own fees,
                // so counted differences do flow into the settlement.
                var fees = await db.CardFeeCharges.AsNoTracking().Where(f => f.ShiftId == shift.Id && f.AccountId == card.Id).Select(f => f.Fee).ToListAsync(ct);
                var normal = card.Actual - fees.Sum();
                await CardToBankPolicy.ApplyAsync(db, shift, card.Id, normal, ct);
            }
            shift.Status = CashShiftStatus.Closed; shift.ClosedAtUtc = DateTime.UtcNow;
            shift.IsReconciled = true;
            shift.ReconciledAtUtc = DateTime.UtcNow;
            // Reconciliation accepts the counted amounts as the book settlement; a manager who
            // counted on the cashier's behalf is the person who bears that decision.
            shift.ReconciledById = manager ?? shift.UserId;
            // New notes are trimmed and appended to any existing ones with a pipe separator, and
            // blank entries are skipped; blank or null input leaves the notes unchanged.
            shift.Notes = string.IsNullOrWhiteSpace(notes) ? shift.Notes : string.Join(" | ", new[] { shift.Notes, notes.Trim() }.Where(x => !string.IsNullOrWhiteSpace(x)));
            shift.UpdatedById = manager ?? shift.UserId;
            // The save comes before the commit, so all pending changes are written inside the
            // transaction.
            await db.SaveChangesAsync(ct);
            await atomic.CommitAsync(ct);
            return Map(shift);
        }
        catch (Exception exception)
        {
            // The rollback plus clearing the tracker leaves the context free of the half-applied
            // close, and ExceptionDispatchInfo rethrows the original exception with its stack
            // trace intact.
            await atomic.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
            throw;
        }
    }
}
