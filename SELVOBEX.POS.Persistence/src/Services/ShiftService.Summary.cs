/*
 * Builds the running summary of an open cash shift, while a closed shift is mapped as it stands.
 * For an open shift it collects takings per payment method, voucher totals for the shift's account
 * net of reversals, and manual journal entries from opening until now. It then works out the
 * expected cash, card and transfer balances. When the shift has a saved account policy, those three
 * balances are replaced by the balances that policy yields. All queries go through the shared
 * context `db`, with `to` fixed once so every query sees the same cut-off.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ShiftService : IShiftService
{
    private async Task<ShiftSummary> CalculateAsync(CashShift x, CancellationToken ct)
    {
        // A closed shift skips every query below and is returned through Map.
        if (x.Status == CashShiftStatus.Closed)
            return Map(x);

        var from = x.OpenedAtUtc;
        var to = DateTime.UtcNow;
        // A shift counts as central if it is a central shift or has a saved policy; this widens
        // the manual journal filter to entries by any user instead of only the shift's user.
        var central = await IsCentralShiftAsync(x.Id, ct)
            || await db.ShiftAccountPolicies.AnyAsync(p => p.ShiftId == x.Id, ct);

        var debits = await db.SalesDebitNotes.AsNoTracking()
            .Where(p => p.CashShiftId == x.Id)
            .Select(p => p.PaymentsJson)
            .ToListAsync(ct);
        var debitPayments = debits
            .SelectMany(p => System.Text.Json.JsonSerializer.Deserialize<List<SalePaymentInput>>(p) ?? new())
            .ToList();
        var movement = ShiftMovement.Query(db, x, to, central);
        var cashSales = await TenderSplitAsync(PaymentMethod.Cash);
        var cardSales = await TenderSplitAsync(PaymentMethod.Card);
        var transferSales = await TenderSplitAsync(PaymentMethod.Transfer);
        _ = await AccountIdAsync(AccountType.Card, ct);
        _ = await AccountIdAsync(AccountType.Bank, ct);
        var vouchers = await ShiftVoucherScope.QueryAsync(db, x, to, ct);
        var vouchersList = await vouchers
            .Where(v => v.AccountId == x.AccountId)
            .Select(v => new { v.Id, v.Type, v.Amount })
            .ToListAsync(ct);
        // Only vouchers on the shift's own account are totalled, split by type; any other type is
        // ignored.
        var receipts = vouchersList.Where(v => v.Type == VoucherType.Receipt).Sum(v => v.Amount);
        var payments = vouchersList.Where(v => v.Type == VoucherType.Payment).Sum(v => v.Amount);
        var expenses = vouchersList.Where(v => v.Type == VoucherType.Expense).Sum(v => v.Amount);
        var manual = await db.AccountEntries
            .Where(e => (central || e.CreatedById == x.UserId) && e.AccountId == x.AccountId
                && e.EntryDateUtc >= from && e.EntryDateUtc <= to
                && e.Type == FinancialEntryType.PurchasePayment)
            .Select(e => e.Amount)
            .ToListAsync(ct);
        // Manual amounts are summed and negated, so entries of -50 and 20 give a total of 30.
        var manualTotal = -manual.Sum();
        // Ledger movements that point at voucher reversals supply reversal ids; the query stays
        // deferred and is used inside the Contains below.
        var correctionIds = movement
            .Where(e => e.AccountId == x.AccountId && e.ReferenceType == "VoucherReversal")
            .Select(e => e.ReferenceId);
        var revSplit = await db.VoucherReversals
            .AsNoTracking()
            .Where(r => correctionIds.Contains(r.Id))
            .Select(r => new
            {
                r.Voucher.Type,
                r.Voucher.Amount
            })
            .ToListAsync(ct);
        // Each reversed voucher is taken off the total of its own type, so receipts of 500 with a
        // reversed 200 receipt leave 300.
        receipts -= revSplit.Where(r => r.Type == VoucherType.Receipt).Sum(r => r.Amount);
        payments -= revSplit.Where(r => r.Type == VoucherType.Payment).Sum(r => r.Amount);
        expenses -= revSplit.Where(r => r.Type == VoucherType.Expense).Sum(r => r.Amount);
        // SingleOrDefaultAsync throws if one shift has more than one opening count; with no count
        // or a null book balance, OpeningCash is used.
        var closeBal = await db.ShiftOpeningCounts
            .AsNoTracking()
            .Where(c => c.ShiftId == x.Id)
            .Select(c => (decimal?)c.BookBalance)
            .SingleOrDefaultAsync(ct);
        var bookAtClose = closeBal ?? x.OpeningCash;
        // Takings of one payment method on this shift: the payments of its completed invoices
        // plus the payments recorded on its debit notes.
        async Task<decimal> TenderSplitAsync(PaymentMethod method) =>
            (await db.SalesPayments.AsNoTracking()
                .Where(p => p.Method == method && p.SalesInvoice.CashShiftId == x.Id
                    && p.SalesInvoice.Status == SalesInvoiceStatus.Completed)
                .Select(p => p.Amount).ToListAsync(ct)).Sum()
            + debitPayments.Where(p => p.Method == method).Sum(p => p.Amount);
        // Net movement of one account inside the shift window.
        async Task<decimal> AccountMovementAsync(Guid accountId) =>
            (await movement.Where(e => e.AccountId == accountId).Select(e => e.Amount).ToListAsync(ct)).Sum();
        // Net movement of every active account of a type inside the shift window.
        async Task<decimal> BalanceForAsync(AccountType type) =>
            (await movement.Where(e => e.Account.Type == type && e.Account.IsActive).Select(e => e.Amount).ToListAsync(ct)).Sum();

        var expectedCash = bookAtClose + await AccountMovementAsync(x.AccountId);
        var expectedCard = await BalanceForAsync(AccountType.Card);
        var expectedTransfer = await BalanceForAsync(AccountType.Bank);

        var savedPolicy = await db.ShiftAccountPolicies.AsNoTracking()
            .SingleOrDefaultAsync(p => p.ShiftId == x.Id, ct);
        // Single needs exactly one cash balance in the policy or it throws; card and transfer
        // balances may span several accounts and sum to 0 when there are none.
        if (savedPolicy is not null)
        {
            var balances = await PolicyBalancesAsync(x, savedPolicy, ct);
            expectedCash = balances.Single(b => b.Type == AccountType.Cash).Expected;
            var cardBalances = balances.Where(b => b.Type == AccountType.Card);
            expectedCard = cardBalances.Sum(b => b.Expected);
            var transferBalances = balances.Where(b => b.Type == AccountType.Bank);
            expectedTransfer = transferBalances.Sum(b => b.Expected);
        }

        // The summary is always built as open, with no close time and zeros in the slots that are
        // only filled at close.
        return new ShiftSummary(
            x.Id,
            ShiftNumberDisplay.Short(x.Number),
            x.OpenedAtUtc,
            null,
            true,
            x.OpeningCash,
            cashSales,
            cardSales,
            transferSales,
            receipts,
            payments,
            expenses,
            manualTotal,
            expectedCash,
            0m,
            0m,
            expectedCard,
            0m,
            0m,
            expectedTransfer,
            0m,
            0m,
            false,
            null,
            x.Notes ?? "");
    }
}
