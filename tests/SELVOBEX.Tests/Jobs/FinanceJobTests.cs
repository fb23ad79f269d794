/*
 * Tests the finance services against the shared ShopFixture: account transfers, the account chart,
 * differences found when a shift is closed, number suggestions and refused transfers. Balances are
 * read before and after each step, because earlier tests may already have moved money in the
 * shared drawer.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.Tests.Jobs;

/// <summary>The money jobs on the trial: accounts, transfers between them and the account chart, through the services the finance windows call.</summary>
public class FinanceJobTests(ShopFixture shop) : IClassFixture<ShopFixture>
{
    [Fact]
    public async Task A_transfer_moves_money_to_a_new_cash_account_that_the_chart_groups_under_the_drawer()
    {
        var petty = await shop.Get<IFinanceService>().SaveAccountAsync(new AccountInput(null, "1001-1", "Petty cash", AccountType.Cash, 0m, false, true), shop.Admin);
        // Puts 100 from the owner account into the drawer so the 40 transfer below has cash to
        // move.
        await shop.Get<IFinanceService>().CreateVoucherAsync(new VoucherInput(VoucherType.Receipt, shop.Drawer, shop.Owner, 100m, "Owner", "capital", null), shop.Admin);
        var drawer = await shop.BalanceAsync(shop.Drawer);

        await shop.Get<IFinanceService>().TransferAsync(new TransferInput(shop.Drawer, petty, 40m, "float"), shop.Admin);
        await shop.Get<IEmployeeAccountSetupService>().SetParentAsync(petty, shop.Drawer, shop.Admin);

        Assert.Equal((drawer - 40m, 40m), (await shop.BalanceAsync(shop.Drawer), await shop.BalanceAsync(petty)));
        Assert.Equal(shop.Drawer, (await shop.Get<IAccountChart>().ReadParentsAsync(shop.Admin))[petty]);
        // Petty cash is now under the drawer, so putting the drawer under petty cash is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => shop.Get<IEmployeeAccountSetupService>().SetParentAsync(shop.Drawer, petty, shop.Admin));
    }

    [Fact]
    public async Task A_shift_closed_short_in_one_cash_account_and_over_in_another_books_both_on_one_difference_account()
    {
        var shift = await shop.ShiftAsync();
        var safe = await shop.Get<IFinanceService>().SaveAccountAsync(new AccountInput(null, "1001-9", "Safe", AccountType.Cash, 0m, false, true), shop.Admin);
        await shop.Get<IFinanceService>().TransferAsync(new TransferInput(shop.Drawer, safe, 40m, "to the safe"), shop.Admin);
        // Each counted amount is the expected amount adjusted: the drawer is 5 short and the safe
        // is 3 over. The net of 2 is what account 5102 is checked for below.
        var counted = (await shop.Get<IShiftService>().GetAccountBalancesAsync(shift.Id)).ToDictionary(x => x.Id, x => x.Expected + (x.Id == shop.Drawer ? -5m : x.Id == safe ? 3m : 0m));

        await shop.Get<IShiftService>().CloseAsync(shift.Id, 0m, 0m, 0m, "", default, counted);

        Assert.Equal(2m, await shop.ReadAsync(db => db.FinancialAccounts.Where(x => x.Number == "5102").Select(x => x.Balance).SingleAsync()));
    }

    [Fact]
    public async Task The_new_account_form_suggests_the_next_number_of_each_type()
    {
        var next = await shop.Get<IFinanceService>().GetNextAccountNumbersAsync(shop.Admin);
        // The cash suggestion continues the 1001- numbering, and the Other type also gets an
        // entry.
        Assert.StartsWith("1001-", next[AccountType.Cash]);
        Assert.Contains(AccountType.Other, next.Keys);
    }

    [Fact]
    public async Task A_transfer_is_refused_to_the_same_account_for_nothing_or_to_the_customers_control_account()
    {
        var receivables = await shop.ReadAsync(db => db.FinancialAccounts.Where(x => x.Number == "1201").Select(x => x.Id).SingleAsync());
        Task TransferAsync(Guid to, decimal amount) => shop.Get<IFinanceService>().TransferAsync(new TransferInput(shop.Drawer, to, amount, ""), shop.Admin);

        // A transfer to the same account and a zero amount are refused as bad input. A transfer to
        // the customers' control account 1201 is refused as a business rule, and so is a transfer
        // of 1 to the owner account.
        await Assert.ThrowsAsync<ArgumentException>(() => TransferAsync(shop.Drawer, 1m));
        await Assert.ThrowsAsync<ArgumentException>(() => TransferAsync(shop.Owner, 0m));
        await Assert.ThrowsAsync<InvalidOperationException>(() => TransferAsync(receivables, 1m));
        await Assert.ThrowsAsync<InvalidOperationException>(() => TransferAsync(shop.Owner, 1m));
    }
}
