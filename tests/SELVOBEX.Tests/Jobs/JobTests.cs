/*
 * Runs the shop's everyday tasks end to end under the trial licence. Each call takes a fresh
 * service scope from the shared fixture, as a separate desktop window would. Most tests first open
 * a shift, which sales need, then sell the fixture's product at 115 a unit through SellAsync. They
 * check the effect on stock, drawer balances, receipts, reports and database rows. xUnit gives
 * every test in the class one fixture, so tests read stock and balances before acting and compare
 * differences. The test that changes a shared counter puts it back afterwards.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Authentication;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.Tests.Jobs;

/// <summary>The shop's daily jobs on the trial, each through the service its desktop window calls.</summary>
public class JobTests(ShopFixture shop) : IClassFixture<ShopFixture>
{
    /// <summary>
    /// Sells quantity units of the fixture's product at 115 each, paid by a single cash payment of
    /// paid. Quantity 2 with paid 230 balances; quantity 1 with paid 100 does not.
    /// </summary>
    private Task<CompletedSale> SellAsync(decimal quantity, decimal paid) => shop.Get<ISalesService>().CompleteAsync(
        new CompleteSaleInput(null, [new SaleLineInput(shop.Product, quantity, 115m, 0m)], [new SalePaymentInput(PaymentMethod.Cash, paid)], null), shop.Admin);

    [Fact]
    public async Task The_first_administrator_signs_in_once_set_up_and_a_wrong_password_is_refused()
    {
        // An administrator already exists in the shop's database, so setup reports it is not
        // required and a second CompleteAsync is refused.
        var setup = new InitialAdminSetup(shop.Get<PosDbContext>(), shop.Get<IPasswordHasher>());
        Assert.False(await setup.RequiredAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => setup.CompleteAsync("Other", "other", "9999"));

        var wrong = await shop.Get<IAuthenticationService>().SignInAsync(ShopFixture.User, "0000");
        var right = await shop.Get<IAuthenticationService>().SignInAsync(ShopFixture.User, ShopFixture.Password);

        Assert.False(wrong.Succeeded);
        Assert.True(right.Succeeded);
        // The fixture's password is accepted without a forced change, and the sales.create
        // permission check then passes.
        Assert.False(right.MustChangePassword);
        Assert.True(shop.Get<ICurrentUser>().HasPermission("sales.create"));
    }

    [Fact]
    public async Task A_product_is_added_with_its_opening_stock_and_negative_prices_are_refused()
    {
        // The fixture's product is expected to carry its opening stock of 10 as exactly one
        // inventory movement of +10.
        var product = await shop.Get<IProductService>().GetAsync(shop.Product);

        Assert.Equal(("عصير", 115m), (product!.NameAr, product.SalePrice));
        Assert.Equal(1, await shop.ReadAsync(db => db.InventoryMovements.CountAsync(x => x.ProductId == shop.Product && x.QuantityChange == 10m)));
        // Clearing Id and ProductNumber on the copy makes the save a new product, so the refusal
        // comes from the price of -1 alone.
        await Assert.ThrowsAsync<ArgumentException>(() => shop.Get<IProductService>().SaveAsync(product with { Id = null, ProductNumber = null, SalePrice = -1m }, shop.Admin));
    }

    [Fact]
    public async Task A_shift_opens_on_the_drawer_once_per_user()
    {
        var shift = await shop.ShiftAsync();

        Assert.True(shift.IsOpen);
        // While the fixture's shift is open, a second open for the same user on the drawer is
        // refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Get<IShiftService>().OpenAsync(shop.Admin, shop.Drawer, 0m, ""));
    }

    [Fact]
    public async Task A_cash_sale_takes_stock_down_and_splits_the_VAT_out_of_the_price()
    {
        await shop.ShiftAsync();
        // Read first because the fixture is shared; the asserts compare against these starting
        // values, not absolute amounts.
        var (stock, drawer) = (await shop.StockAsync(), await shop.BalanceAsync(shop.Drawer));

        // Two units at a VAT-inclusive 115 give 230. The receipt splits this into 200 net and 30
        // tax (15% of 200), and nothing is due since 230 was paid.
        var sale = await SellAsync(2m, 230m);
        var receipt = await shop.Get<ISalesService>().GetReceiptAsync(sale.Id);

        Assert.Equal((230m, 230m, 0m), (sale.GrandTotal, sale.PaidTotal, sale.DueTotal));
        Assert.Equal((200m, 30m, 230m), (receipt.Subtotal, receipt.TaxTotal, receipt.GrandTotal));
        Assert.Equal(stock - 2m, await shop.StockAsync());
        Assert.Equal(drawer + 230m, await shop.BalanceAsync(shop.Drawer));
    }

    [Fact]
    public async Task A_card_sale_is_written_in_the_e_invoice_draft_as_paid_by_bank_card()
    {
        await shop.ShiftAsync();
        var sale = await shop.Get<ISalesService>().CompleteAsync(new CompleteSaleInput(null,
            [new SaleLineInput(shop.Product, 1m, 115m, 0m)], [new SalePaymentInput(PaymentMethod.Card, 115m)], null), shop.Admin);

        // On the trial no fiscal row is archived (phase 1 needs the tax licence), so the sale's own
        // receipt gets the seller stamp an archived snapshot would carry.
        var receipt = await shop.Get<ISalesService>().GetReceiptAsync(sale.Id);
        var draft = FiscalXmlBuilder.BuildDraft(receipt with { Fiscal = new FiscalReceipt(TaxInvoiceType.Simplified, "",
            new SellerSnapshot("متجر", "Shop", "300000000000003", "1010000000", "", "", "", "", "Riyadh", "12345", "SA"), "", "", Guid.NewGuid()) });

        // The card payment must appear with payment means code 48, which the test name reads as
        // bank card.
        Assert.Contains("<cbc:PaymentMeansCode>48</cbc:PaymentMeansCode>", draft.Xml);
    }

    [Fact]
    public async Task A_warranty_chosen_at_the_sale_of_an_item_without_serials_is_found_by_the_invoice_number()
    {
        await shop.ShiftAsync();
        // The template runs 12 months from the sale date; it is then offered on the product before
        // the sale.
        var template = await shop.Get<IWarrantyService>().SaveTemplateAsync(new WarrantyTemplateInput(null, "سنة", "", "SHOP", "", 12,
            WarrantyStart.SaleDate, "", "", true, true), shop.Admin);
        await shop.Get<IWarrantyService>().SetOptionsAsync(shop.Product, [template], null, shop.Admin);
        var sale = await SellAsync(2m, 230m);

        // The choice gives the product an empty serial list, the case of an item sold without
        // serials.
        await shop.Get<IWarrantyService>().ChooseAsync(sale.Id, [new WarrantySaleChoice(shop.Product, [], template)], shop.Admin);

        var record = (await shop.Get<IWarrantyService>().LookupAsync(sale.InvoiceNumber)).Single();
        // The record takes the quantity 2 from the sale line, and the name and 12 months from the
        // template.
        Assert.Equal(("سنة", 2m, 12), (record.Warranty, record.Quantity, record.Months));
        Assert.Empty(record.Serials);
        Assert.StartsWith("سنة · 12 months", (await shop.Get<IWarrantyService>().InvoiceLinesAsync(sale.InvoiceNumber)).Single().TextEn);
    }

    [Fact]
    public async Task A_sale_is_refused_when_its_payments_miss_the_total_or_no_shift_is_open()
    {
        var shift = await shop.ShiftAsync();
        var stock = await shop.StockAsync();

        // Paying 100 against one unit at 115 leaves the payments short of the total, so the sale
        // is refused.
        var unpaid = await Assert.ThrowsAsync<InvalidOperationException>(() => SellAsync(1m, 100m));
        // Closing at exactly the expected cash ends the shift, so the next, fully paid sale fails
        // for lack of an open shift instead.
        await shop.Get<IShiftService>().CloseAsync(shift.Id, (await shop.Get<IShiftService>().RefreshAsync(shift.Id)).ExpectedCash, 0m, 0m, "");
        var noShift = await Assert.ThrowsAsync<InvalidOperationException>(() => SellAsync(1m, 115m));

        Assert.Contains("لا يساوي الفاتورة", unpaid.Message);
        Assert.Contains("Open a shift", noShift.Message);
        // Neither refused sale may change stock.
        Assert.Equal(stock, await shop.StockAsync());
    }

    [Fact]
    public async Task On_the_trial_a_return_is_refused_and_stock_stays()
    {
        await shop.ShiftAsync();
        var sale = await SellAsync(1m, 115m);
        var stock = await shop.StockAsync();
        // The sale's single line is the one the return names, for one unit.
        var line = (await shop.Get<ICreditNoteService>().GetLinesAsync(sale.Id)).Single();

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            shop.Get<ICreditNoteService>().CreateAsync(sale.Id, [new ReturnLineInput(line.Id, 1m)], "damaged", shop.Admin));

        Assert.Contains("subscription", refused.Message);
        Assert.Equal(stock, await shop.StockAsync());
    }

    [Fact]
    public async Task On_the_trial_no_supplier_can_be_added_so_no_purchase_can_be_made()
    {
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Get<IPartnerService>().SaveSupplierAsync(
            new PartnerInput(null, null, "Supplier", null, null, null, null, 0m, 0m, null, true, null, null, null, null, null, null, null, null, null), shop.Admin));

        Assert.Contains("activation", refused.Message);
        // IgnoreQueryFilters counts rows that filters would hide, so zero means no supplier row
        // was written at all.
        Assert.Equal(0, await shop.ReadAsync(db => db.Suppliers.IgnoreQueryFilters().CountAsync()));
    }

    [Fact]
    public async Task A_receipt_voucher_raises_the_drawer_and_an_expense_voucher_needs_an_expense_account()
    {
        var drawer = await shop.BalanceAsync(shop.Drawer);

        // A receipt of 50 from the owner's account into the drawer raises the drawer by 50.
        await shop.Get<IFinanceService>().CreateVoucherAsync(new VoucherInput(VoucherType.Receipt, shop.Drawer, shop.Owner, 50m, "Owner", "capital", null), shop.Admin);

        Assert.Equal(drawer + 50m, await shop.BalanceAsync(shop.Drawer));
        // An expense voucher whose counter account is the owner's account, not an expense account,
        // is refused and leaves the drawer at the +50 level.
        await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Get<IFinanceService>().CreateVoucherAsync(
            new VoucherInput(VoucherType.Expense, shop.Drawer, shop.Owner, 10m, "Owner", "rent", null), shop.Admin));
        Assert.Equal(drawer + 50m, await shop.BalanceAsync(shop.Drawer));
    }

    [Fact]
    public async Task Closing_the_shift_books_the_counted_cash_against_the_expected_cash()
    {
        var shift = await shop.Get<IShiftService>().RefreshAsync((await shop.ShiftAsync()).Id);

        // Counting 5 below expected gives a difference of counted minus expected, here -5.
        var closed = await shop.Get<IShiftService>().CloseAsync(shift.Id, shift.ExpectedCash - 5m, 0m, 0m, "");

        Assert.False(closed.IsOpen);
        Assert.Equal((shift.ExpectedCash, -5m), (closed.ExpectedCash, closed.Difference));
        // After the close the user has no current shift.
        Assert.Null(await shop.Get<IShiftService>().GetCurrentAsync(shop.Admin));
    }

    [Fact]
    public async Task After_100_trial_sales_the_next_sale_is_refused()
    {
        await shop.ShiftAsync();
        var db = shop.Get<PosDbContext>();
        // Read as nullable so a missing row (null) can be told apart from a stored value; the
        // finally block needs that difference.
        var used = await db.DocumentSequences.Where(x => x.Name == "CommercialTrialSales").Select(x => (long?)x.CurrentValue).SingleOrDefaultAsync();
        // The upsert sets the trial counter to 100 whether or not the row existed.
        await db.Database.ExecuteSqlRawAsync("INSERT INTO DocumentSequences(Name,CurrentValue) VALUES('CommercialTrialSales',100) ON CONFLICT(Name) DO UPDATE SET CurrentValue=100");
        try
        {
            Assert.Contains("Trial limit reached", (await Assert.ThrowsAsync<InvalidOperationException>(() => SellAsync(1m, 115m))).Message);
        }
        finally
        {
            // Restores the earlier value, or removes the row if there was none, even when the
            // assert fails. This lets later tests on the shared database still sell.
            await (used is { } value
                ? db.Database.ExecuteSqlAsync($"UPDATE DocumentSequences SET CurrentValue={value} WHERE Name='CommercialTrialSales'")
                : db.Database.ExecuteSqlRawAsync("DELETE FROM DocumentSequences WHERE Name='CommercialTrialSales'"));
        }
    }

    [Fact]
    public async Task The_sales_report_returns_a_completed_sale()
    {
        await shop.ShiftAsync();
        var sale = await SellAsync(1m, 115m);

        // A window from a day before to a day after now covers the sale just made.
        var report = await shop.Get<IReportService>().RunAsync(new ReportFilter(ReportKind.Sales, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1), null, null));

        Assert.Contains(report.Rows, x => x.Number == sale.InvoiceNumber && x.Amount == 115m);
    }

    [Fact]
    public async Task The_profit_and_loss_report_for_one_employee_leaves_out_an_expense_voucher_of_another()
    {
        // Rent is an expense account, so the expense voucher below is accepted. The 30 receipt
        // first puts 30 into the drawer the rent is paid from.
        var rent = await shop.Get<IFinanceService>().SaveAccountAsync(new AccountInput(null, "5101-7", "Rent", AccountType.Expense, 0m, false, true), shop.Admin);
        await shop.Get<IFinanceService>().CreateVoucherAsync(new VoucherInput(VoucherType.Receipt, shop.Drawer, shop.Owner, 30m, "Owner", "capital", null), shop.Admin);
        await shop.Get<IFinanceService>().CreateVoucherAsync(new VoucherInput(VoucherType.Expense, shop.Drawer, rent, 30m, "Landlord", "rent", null), shop.Admin);
        Task<ReportResult> ReportAsync(Guid employee) => shop.Get<IReportService>().RunAsync(new ReportFilter(ReportKind.ProfitLoss, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1), null, employee));

        // Filtering by the administrator, who made the vouchers, shows an expenses row; an unknown
        // employee id leaves it out.
        Assert.Contains((await ReportAsync(shop.Admin)).Rows, x => x.Type == "مصروفات / Expenses");
        Assert.DoesNotContain((await ReportAsync(Guid.NewGuid())).Rows, x => x.Type == "مصروفات / Expenses");
    }
}
