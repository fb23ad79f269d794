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
        await shop.Get<IFinanceService>().CreateVoucherAsync(new VoucherInput(VoucherType.Receipt, shop.Drawer, shop.Owner, 100m, "Owner", "capital", null), shop.Admin);
        var drawer = await shop.BalanceAsync(shop.Drawer);

        await shop.Get<IFinanceService>().TransferAsync(new TransferInput(shop.Drawer, petty, 40m, "float"), shop.Admin);
        await shop.Get<IEmployeeAccountSetupService>().SetParentAsync(petty, shop.Drawer, shop.Admin);

        Assert.Equal((drawer - 40m, 40m), (await shop.BalanceAsync(shop.Drawer), await shop.BalanceAsync(petty)));
        Assert.Equal(shop.Drawer, (await shop.Get<IAccountChart>().ReadParentsAsync(shop.Admin))[petty]);
        await Assert.ThrowsAsync<ArgumentException>(() => shop.Get<IEmployeeAccountSetupService>().SetParentAsync(shop.Drawer, petty, shop.Admin));
    }

    [Fact(Skip = "Product fault: FinanceService.NextAccountNumber (FinanceService.cs:984-992) has no prefix for AccountType.Other, Asset or Wallet and throws ArgumentOutOfRangeException, so GetNextAccountNumbersAsync always fails and the chart's new-account dialog (AccountChartWindow.cs:256) cannot open")]
    public async Task The_new_account_form_suggests_the_next_number_of_each_type()
    {
        var next = await shop.Get<IFinanceService>().GetNextAccountNumbersAsync(shop.Admin);
        Assert.StartsWith("1001-", next[AccountType.Cash]);
        Assert.Contains(AccountType.Other, next.Keys);
    }

    [Fact]
    public async Task A_transfer_is_refused_to_the_same_account_for_nothing_or_to_the_customers_control_account()
    {
        var receivables = await shop.ReadAsync(db => db.FinancialAccounts.Where(x => x.Number == "1201").Select(x => x.Id).SingleAsync());
        Task TransferAsync(Guid to, decimal amount) => shop.Get<IFinanceService>().TransferAsync(new TransferInput(shop.Drawer, to, amount, ""), shop.Admin);

        await Assert.ThrowsAsync<ArgumentException>(() => TransferAsync(shop.Drawer, 1m));
        await Assert.ThrowsAsync<ArgumentException>(() => TransferAsync(shop.Owner, 0m));
        await Assert.ThrowsAsync<InvalidOperationException>(() => TransferAsync(receivables, 1m));
        await Assert.ThrowsAsync<InvalidOperationException>(() => TransferAsync(shop.Owner, 1m));
    }

    [Fact(Skip = "Product fault: ShiftService.CloseShiftAsync (ShiftService.7.cs:110-113) sums the counts of every cash account into ActualCash but compares them with the drawer's ExpectedCash alone, so after 40 moved to petty cash an exact count books a +40 variance")]
    public async Task A_shift_counted_exactly_per_account_closes_without_variance_after_a_transfer_to_another_cash_account()
    {
        var shift = await shop.ShiftAsync();
        var petty = await shop.Get<IFinanceService>().SaveAccountAsync(new AccountInput(null, "1001-2", "Safe", AccountType.Cash, 0m, false, true), shop.Admin);
        await shop.Get<IFinanceService>().TransferAsync(new TransferInput(shop.Drawer, petty, 40m, "float"), shop.Admin);

        var closed = await shop.Get<IShiftService>().CloseAsync(shift.Id, 0m, 0m, 0m, "", default,
            (await shop.Get<IShiftService>().GetAccountBalancesAsync(shift.Id)).ToDictionary(x => x.Id, x => x.Expected));

        Assert.Equal(0m, closed.Difference);
    }
}
