/*
 * Keeps a single system expense account for cash-drawer differences and posts adjustments between
 * a money account and that account. PostAsync loads the money account and gets the difference
 * account through AccountAsync. It then makes two Entry calls with opposite signs, so each pair
 * nets to zero. Nothing here saves: every change stays in the context until the caller calls
 * SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Persistence.Services;

// The 'عجز وزيادة الصندوق' (cash over/short) account (5102) is created on
// first use and kept off the dashboard. Cash differences are posted through it.
internal static class CashOverShort
{
    internal const string AccountNumber = "5102";

    internal static async Task<FinancialAccount> AccountAsync(
        PosDbContext db, CancellationToken ct)
    {
        var account = db.FinancialAccounts.Local.FirstOrDefault(x => x.Number == AccountNumber)
            ?? await db.FinancialAccounts
            .SingleOrDefaultAsync(x => x.Number == AccountNumber, ct);
        // A newly built account is only added to the context, not saved, so it reaches the
        // database when the caller saves.
        if (account is not null) return account;
        account = new FinancialAccount
        {
            Number = AccountNumber, Name = "عجز وزيادة الصندوق",
            Type = AccountType.Expense, IsSystem = true,
            ShowOnDashboard = false,
        };
        db.FinancialAccounts.Add(account);
        return account;
    }

    // Two-legged posting: the money account against this difference account.
    // A positive amount increases the money account and decreases the
    // difference account; a negative one the reverse.
    internal static async Task PostAsync(PosDbContext db, Guid accountId, decimal amount,
        string referenceType, Guid referenceId, string description,
        Guid? userId, CancellationToken ct)
    {
        // A zero difference writes nothing and does not create the difference account.
        if (amount == 0) return;
        var account = await db.FinancialAccounts
            .SingleAsync(x => x.Id == accountId, ct);
        // For example, amount 30 on a drawer balance of 100 gives the drawer 130 and lowers the
        // difference account by 30. Amount -30 gives 70 and raises it by 30.
        var difference = await AccountAsync(db, ct);
        Entry(db, account, amount, referenceType, referenceId, description, userId);
        Entry(db, difference, -amount, referenceType, referenceId, description, userId);
    }

    internal static void Entry(PosDbContext db, FinancialAccount account, decimal amount,
        string referenceType, Guid referenceId, string description, Guid? userId)
    {
        // before is captured ahead of the change so each entry records the balance on both sides
        // of the adjustment. The balance is changed on the tracked entity itself.
        var before = account.Balance;
        account.Balance += amount;
        account.UpdatedById = userId;
        db.AccountEntries.Add(new AccountEntry
        {
            Account = account, AccountId = account.Id,
            Type = FinancialEntryType.Adjustment, Amount = amount,
            BalanceBefore = before, BalanceAfter = account.Balance,
            ReferenceType = referenceType, ReferenceId = referenceId,
            Description = description, CreatedById = userId,
        });
    }
}
