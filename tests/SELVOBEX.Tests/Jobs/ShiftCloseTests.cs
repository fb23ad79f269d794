/*
 * Closes shifts with per-account counts after cash has moved between cash accounts, and checks how
 * the shift service books the close. ShiftWithTransferAsync opens the shift through the fixture,
 * creates a second cash account under the given number, puts 100 into the drawer and moves 40 of
 * it out. It then reloads the summary so the expected totals include these moves. The first two
 * tests pass the expected balances from GetAccountBalancesAsync back as counts, unchanged or with
 * the drawer short. The last test sets up a separate till for card-to-bank and follows a card
 * sale's 115 to the bank account.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.Tests.Jobs;

/// <summary>
/// Closing a shift with a count per account, as the closing screen hands the counts to the shift
/// service, after cash has moved from the drawer to another cash account during the shift.
/// </summary>
public class ShiftCloseTests(ShopFixture shop) : IClassFixture<ShopFixture>
{
    /// <summary>Opens the shift, funds the drawer and moves 40 of it to a second cash account.</summary>
    private async Task<ShiftSummary> ShiftWithTransferAsync(string number)
    {
        var shift = await shop.ShiftAsync();
        var finance = shop.Get<IFinanceService>();
        // Each test passes its own number, so the two tests sharing the class fixture create
        // different safe accounts.
        var safe = await finance.SaveAccountAsync(new AccountInput(null, number, "Safe " + number, AccountType.Cash, 0m, false, true), shop.Admin);
        await finance.CreateVoucherAsync(new VoucherInput(VoucherType.Receipt, shop.Drawer, shop.Owner, 100m, "Owner", "capital", null), shop.Admin);
        await finance.TransferAsync(new TransferInput(shop.Drawer, safe, 40m, "to the safe"), shop.Admin);
        return await shop.Get<IShiftService>().RefreshAsync(shift.Id);
    }

    [Fact]
    public async Task Counting_every_account_at_its_expected_balance_books_no_difference()
    {
        var shift = await ShiftWithTransferAsync("1001-7");
        var accounts = await shop.Get<IShiftService>().GetAccountBalancesAsync(shift.Id);
        // More than one cash account is listed, so the counts cover the safe as well as the
        // drawer.
        Assert.True(accounts.Count(x => x.Type == AccountType.Cash) > 1);

        // Every account is counted at its expected balance, so actual cash equals expected cash
        // and no variance stays pending for this shift.
        var closed = await shop.Get<IShiftService>().CloseAsync(shift.Id, shift.ExpectedCash, shift.ExpectedCard, shift.ExpectedTransfer, "",
            actualAccounts: accounts.ToDictionary(x => x.Id, x => x.Expected));

        Assert.Equal((shift.ExpectedCash, shift.ExpectedCash, 0m), (closed.ExpectedCash, closed.ActualCash, closed.Difference));
        Assert.DoesNotContain(await shop.Get<IShiftVarianceService>().GetPendingVariancesAsync(), x => x.ShiftId == shift.Id);
    }

    [Fact]
    public async Task A_short_drawer_count_books_only_the_drawers_shortage()
    {
        var shift = await ShiftWithTransferAsync("1001-8");
        var accounts = await shop.Get<IShiftService>().GetAccountBalancesAsync(shift.Id);

        // The cash argument is 0, yet actual cash is expected to be expected minus 5, so the
        // per-account counts set the actual cash. Only the drawer is 5 short, which gives -5.
        var closed = await shop.Get<IShiftService>().CloseAsync(shift.Id, 0m, 0m, 0m, "",
            actualAccounts: accounts.ToDictionary(x => x.Id, x => x.Id == shop.Drawer ? x.Expected - 5m : x.Expected));

        Assert.Equal((shift.ExpectedCash - 5m, -5m), (closed.ActualCash, closed.Difference));
    }

    [Fact]
    public async Task Card_takings_settled_into_a_bank_account_move_on_to_the_card_to_bank_account_when_the_shift_closes()
    {
        var finance = shop.Get<IFinanceService>();
        var setup = shop.Get<IEmployeeAccountSetupService>();
        var drawer = await finance.SaveAccountAsync(new AccountInput(null, "1001-6", "Till 2", AccountType.Cash, 0m, false, true), shop.Admin);
        var card = await finance.SaveAccountAsync(new AccountInput(null, "1003-1", "Till 2 card", AccountType.Card, 0m, false, true), shop.Admin);
        var settlement = await finance.SaveAccountAsync(new AccountInput(null, "1002-1", "Card settlement bank", AccountType.Bank, 0m, false, true), shop.Admin);
        // The bank account numbered 1002 is already in the database and is read rather than
        // created.
        var bank = await shop.ReadAsync(db => db.FinancialAccounts.Where(x => x.Number == "1002").Select(x => x.Id).SingleAsync());
        await setup.InitializeCashAsync(drawer, 0m, "new till", shop.Admin);
        // Binds the administrator to the new till's drawer, card and settlement accounts; with
        // card-to-bank aimed at account 1002, the close should move the card takings on.
        await setup.SaveBindingAsync(new EmployeeAccountInput(shop.Admin, drawer, card, settlement, null, null), shop.Admin);
        await setup.SetEnabledAsync(true, shop.Admin);
        await CardToBankPolicy.SaveAsync(shop.Get<PosDbContext>(), new CardToBankOptions(true, bank), shop.Admin);
        var shift = await shop.Get<IShiftService>().OpenAsync(shop.Admin, drawer, 0m, "");
        await shop.Get<ISalesService>().CompleteAsync(new CompleteSaleInput(null, [new SaleLineInput(shop.Product, 1m, 115m, 0m)], [new SalePaymentInput(PaymentMethod.Card, 115m, "ref")], null), shop.Admin);

        // The card count is 115, the card sale's amount.
        await shop.Get<IShiftService>().CloseAsync(shift.Id, 0m, 115m, 0m, "");
        // Turned off again so the binding does not carry into the class's other tests.
        await setup.SetEnabledAsync(false, shop.Admin);

        // After the close the 115 sits in the bank account, and both the card and settlement
        // accounts are at 0.
        Assert.Equal((0m, 0m, 115m), (await shop.BalanceAsync(card), await shop.BalanceAsync(settlement), await shop.BalanceAsync(bank)));
    }
}
