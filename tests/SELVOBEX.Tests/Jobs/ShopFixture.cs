using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Authentication;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.Tests.Jobs;

/// <summary>
/// The first steps a new shop takes on the trial, done once per test class through the program's
/// services: the first administrator (InitialAdminSetup) signs in, then a category, a unit, an owner
/// account (the drawer is the seeded main cash account 1001) and a product with 10 in stock at 115 including 15% VAT.
/// </summary>
public sealed class ShopFixture : AppFixture
{
    public const string User = "owner", Password = "1234";
    public Guid Admin { get; private set; }
    public Guid Product { get; private set; }
    public Guid Drawer { get; private set; }
    public Guid Owner { get; private set; }

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        await new InitialAdminSetup(Get<PosDbContext>(), Get<IPasswordHasher>()).CompleteAsync("Owner", User, Password);
        Assert.True((await Get<IAuthenticationService>().SignInAsync(User, Password)).Succeeded);
        Admin = Get<ICurrentUser>().UserId!.Value;
        var catalog = Get<ICatalogAdminService>();
        var category = await catalog.SaveCategoryAsync(null, "مشروبات", "Drinks", 1, true, Admin);
        var unit = await catalog.SaveUnitAsync(null, "حبة", "PCE", true, Admin, standardCode: "PCE");
        Product = await Get<IProductService>().SaveAsync(new ProductInput(null, null, "عصير", "Juice", null, null,
            category, unit, 50m, 115m, 0m, 10m, true, true), Admin);
        var finance = Get<IFinanceService>();
        Drawer = await ReadAsync(db => db.FinancialAccounts.Where(x => x.Number == "1001").Select(x => x.Id).SingleAsync());
        Owner = await finance.SaveAccountAsync(new AccountInput(null, "3191", "Owner", AccountType.Equity, 0m, false, true), Admin);
    }

    /// <summary>The signed-in user's open shift, opened on the drawer with 100 when there is none.</summary>
    public async Task<ShiftSummary> ShiftAsync() =>
        await Get<IShiftService>().GetCurrentAsync(Admin) ?? await Get<IShiftService>().OpenAsync(Admin, Drawer, 100m, "");

    public Task<T> ReadAsync<T>(Func<PosDbContext, Task<T>> read) => read(Get<PosDbContext>());

    public Task<decimal> StockAsync() => ReadAsync(db => db.Products.Where(x => x.Id == Product).Select(x => x.CurrentQuantity).SingleAsync());

    public Task<decimal> BalanceAsync(Guid account) => ReadAsync(db => db.FinancialAccounts.Where(x => x.Id == account).Select(x => x.Balance).SingleAsync());
}
