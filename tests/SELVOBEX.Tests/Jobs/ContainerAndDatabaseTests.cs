/*
 * Checks the wiring and the database of a fresh installation through one AppFixture: every
 * persistence service resolves in a scope, a new file gets every migration and every table,
 * running initialization again adds no seeded row twice, and an older database gains its missing
 * permission codes on the next start.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.Tests.Jobs;

public class ContainerAndDatabaseTests(AppFixture app) : IClassFixture<AppFixture>
{
    [Fact]
    public void Every_service_AddPersistence_registers_resolves_in_a_scope()
    {
        // A separate collection is built only to list what AddPersistence registers. Open generic
        // types are dropped because they cannot be resolved directly.
        var registered = new ServiceCollection().AddPersistence(app.DatabasePath)
            .Select(x => x.ServiceType).Where(x => !x.IsGenericTypeDefinition).Distinct().ToList();
        using var scope = app.Services.CreateScope();

        var failures = registered.Select(type =>
        {
            // Each failure is collected with its innermost message instead of stopping at the
            // first one, so a single run reports every broken registration.
            try { scope.ServiceProvider.GetRequiredService(type); return null; }
            catch (Exception e) { return $"{type.Name}: {e.GetBaseException().Message}"; }
        }).OfType<string>().ToList();

        Assert.Contains(typeof(IDatabaseInitializer), registered);
        Assert.Contains(typeof(SELVOBEX.POS.Application.Updates.IUpdateService), registered);
        Assert.Empty(failures);
    }

    [Fact]
    public async Task A_new_file_gets_every_migration_in_order_and_every_table_the_model_reads()
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        // The sequences are compared in order, so a migration applied out of order fails as well
        // as a missing one.
        Assert.Equal(db.Database.GetMigrations(), await db.Database.GetAppliedMigrationsAsync());

        var failures = new List<string>();
        foreach (var set in typeof(PosDbContext).GetProperties().Where(x => x.PropertyType.IsGenericType
                     && x.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
        {
            // Reads at most one row from every DbSet property so each mapped table is queried at
            // least once. IQueryable is covariant, which lets the entity sets be cast to
            // IQueryable<object>.
            try { foreach (var _ in ((IQueryable<object>)set.GetValue(db)!).IgnoreQueryFilters().Take(1)) { } }
            catch (Exception e) { failures.Add($"{set.Name}: {e.GetBaseException().Message}"); }
        }
        Assert.Empty(failures);
    }

    [Fact]
    public async Task Initializing_again_adds_no_seeded_row_twice()
    {
        async Task<int[]> CountsAsync()
        {
            using var scope = app.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            return [await db.Permissions.CountAsync(), await db.Roles.CountAsync(), await db.RolePermissions.CountAsync(),
                await db.AppSettings.CountAsync(), await db.KeyboardShortcuts.CountAsync(), await db.Users.IgnoreQueryFilters().CountAsync()];
        }
        var first = await CountsAsync();

        await app.InitializeDatabaseAsync();

        // Every count must be above zero first, so the equality below is not met trivially by
        // empty tables.
        Assert.All(first, x => Assert.True(x > 0));
        Assert.Equal(first, await CountsAsync());
    }

    [Fact]
    public async Task A_database_seeded_before_the_checked_codes_links_them_to_its_roles_on_the_next_start()
    {
        string[] codes = ["companies.manage", "companies.archive", "companies.overview", "cashdrawer.open", "dashboard.view", "dashboard.sales",
            "dashboard.operations", "products.documentCard", "sales.history.totals", "sales.hold", "sales.paymentResult", "sales.print",
            "sales.reprint", "sales.showStock", "sales.unitPicker", "shifts.closingPrintChoice", "tables.view", "ui.keyboardConfirm"];
        var roles = (await app.Get<IUserAdminService>().GetRolesAsync()).ToDictionary(x => x.Name, x => x.Id);
        var cashierRole = roles["Cashier"];
        using (var scope = app.Services.CreateScope()) // as an older catalogue left it, with quick pay taken off the cashier
        {
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            // The role links are removed first, while their permissions still exist for the join
            // on Code. The cashier also loses sales.quickPay, a permission that itself stays.
            await db.RolePermissions.Where(x => codes.Contains(x.Permission.Code) || (x.RoleId == cashierRole && x.Permission.Code == "sales.quickPay")).ExecuteDeleteAsync();
            await db.Permissions.Where(x => codes.Contains(x.Code)).ExecuteDeleteAsync();
        }

        await app.InitializeDatabaseAsync();

        var cashier = await app.Get<IUserAdminService>().GetRolePermissionsAsync(cashierRole);
        // After initialization the Administrator holds every removed code again. The cashier gets
        // back sales.print but not companies.manage, and the sales.quickPay link that was taken
        // away is not restored.
        Assert.Subset((await app.Get<IUserAdminService>().GetRolePermissionsAsync(roles["Administrator"])).ToHashSet(), codes.ToHashSet());
        Assert.Contains("sales.print", cashier);
        Assert.DoesNotContain("companies.manage", cashier);
        Assert.DoesNotContain("sales.quickPay", cashier);
    }
}
