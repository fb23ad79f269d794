/*
 * Every test takes its services from the shared ShopFixture, whose database lives on across this
 * class's tests. Each test drives one job from its accepted path to the refusals that should
 * follow. The variance and timeline tests open a shift first through the fixture, so the close and
 * the sale have a shift to work on.
 */
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Reminders;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.Tests.Jobs;

/// <summary>The owner's administration jobs on the trial (shift variances, timeline, users, settings, reminders), each through the service its desktop window calls.</summary>
public class AdministrationJobTests(ShopFixture shop) : IClassFixture<ShopFixture>
{
    [Fact]
    public async Task A_short_shift_waits_as_a_pending_variance_until_it_is_settled_once()
    {
        var shift = await shop.ShiftAsync();
        // Every account is counted at its expected balance except the drawer, which is counted 5
        // short: an expected 100 becomes a counted 95.
        var counted = (await shop.Get<IShiftService>().GetAccountBalancesAsync(shift.Id)).ToDictionary(x => x.Id, x => x.Id == shop.Drawer ? x.Expected - 5m : x.Expected);
        await shop.Get<IShiftService>().CloseAsync(shift.Id, 0m, 0m, 0m, "", default, counted); // counted per account, as the sales screen closes
        // Single under the shift filter keeps the test independent of variances left by other
        // tests on the shared database.
        var pending = (await shop.Get<IShiftVarianceService>().GetPendingVariancesAsync()).Single(x => x.ShiftId == shift.Id);

        var settled = await shop.Get<IShiftVarianceService>().SettleAsync(shift.Id, "CASH", "COUNT_ERROR", shop.Drawer, "recounted", shop.Admin);

        // The difference is counted minus expected, so 95 − 100 gives −5 on the CASH channel.
        Assert.Equal(("CASH", -5m), (pending.Channel, pending.Difference));
        Assert.Equal((-5m, "COUNT_ERROR"), (settled.Difference, settled.Treatment));
        Assert.DoesNotContain(await shop.Get<IShiftVarianceService>().GetPendingVariancesAsync(), x => x.ShiftId == shift.Id);
        // A shift that is already settled leaves the pending list, so settling it a second time is
        // refused rather than booked twice.
        await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Get<IShiftVarianceService>().SettleAsync(shift.Id, "CASH", "COUNT_ERROR", shop.Drawer, "again", shop.Admin));
    }

    [Fact]
    public async Task The_operations_timeline_lists_and_opens_a_sale_and_refuses_a_period_over_31_days()
    {
        await shop.ShiftAsync();
        var sale = await shop.Get<ISalesService>().CompleteAsync(new CompleteSaleInput(null, [new SaleLineInput(shop.Product, 1m, 115m, 0m)],
            [new SalePaymentInput(PaymentMethod.Cash, 115m)], null), shop.Admin);
        var timeline = shop.Get<IOperationTimeline>();

        // The window runs from one day back to one day ahead around now, so the sale just made
        // falls inside it.
        var page = await timeline.ReadAsync(new OperationTimelineFilter(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1), Kind: "SALE"));

        Assert.Contains(page.Rows, x => x.Id == sale.Id && x.Number == sale.InvoiceNumber && x.Amount == 115m);
        Assert.NotNull(await shop.Get<IOperationTimeline>().DocumentAsync("SALE", sale.Id));
        // A 40-day window is past the 31-day limit and fails as an ArgumentException before
        // anything is read.
        await Assert.ThrowsAsync<ArgumentException>(() => shop.Get<IOperationTimeline>().ReadAsync(new OperationTimelineFilter(DateTime.UtcNow.AddDays(-40), DateTime.UtcNow)));
    }

    [Fact]
    public async Task On_the_trial_no_cashier_can_be_added_and_no_role_permission_changed()
    {
        var cashier = (await shop.Get<IUserAdminService>().GetRolesAsync()).Single(x => x.Name == "Cashier");
        var codes = await shop.Get<IUserAdminService>().GetRolePermissionsAsync(cashier.Id);

        // On the trial, saving a new user fails with an InvalidOperationException whose message
        // names activation (asserted below).
        var user = await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Get<IUserAdminService>().SaveUserAsync(
            new UserInput(null, "cashier1", "Cashier", "1111", true, [cashier.Id]), shop.Admin));
        await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Get<IUserAdminService>().SaveRolePermissionsAsync(cashier.Id, [.. codes, "reports.view"], shop.Admin));

        Assert.Contains("sales.create", codes);
        Assert.Contains("activation", user.Message);
        // Both lists are ordered before comparing, so a refused save is proven to have changed
        // nothing, whatever order the service returns.
        Assert.Equal(codes.Order(), (await shop.Get<IUserAdminService>().GetRolePermissionsAsync(cashier.Id)).Order());
        Assert.DoesNotContain(await shop.Get<IUserAdminService>().GetUsersAsync(), x => x.UserName == "cashier1");
        // With no role, the input itself is refused as an ArgumentException, not as the trial
        // refusal above.
        await Assert.ThrowsAsync<ArgumentException>(() => shop.Get<IUserAdminService>().SaveUserAsync(new UserInput(null, "cashier1", "Cashier", "1111", true, []), shop.Admin));
    }

    [Fact]
    public async Task A_setting_is_saved_normalised_and_read_back_and_protected_or_invalid_values_are_refused()
    {
        var settings = shop.Get<IApplicationSettingsService>();

        // The threshold is stored in two-decimal form, so "12.5" reads back as "12.50".
        await settings.SetAsync("POS.InvoiceAmountWarning.Threshold", "12.5", shop.Admin);
        // Surrounding spaces are trimmed before the value is saved.
        await settings.SetAsync("Print.ReturnPolicy", "  No returns after 7 days ", shop.Admin);

        Assert.Equal("12.50", await settings.GetAsync("POS.InvoiceAmountWarning.Threshold"));
        Assert.Equal("No returns after 7 days", await settings.GetAsync("Print.ReturnPolicy"));
        // Each refusal has its own exception type: a protected key, a key the owner may not
        // change, and a value the key does not accept.
        await Assert.ThrowsAsync<InvalidOperationException>(() => settings.SetAsync("Company.ProfileId", "x", shop.Admin));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => settings.SetAsync("Numbering.Products", "1", shop.Admin));
        await Assert.ThrowsAsync<ArgumentException>(() => settings.SetAsync("POS.ScreenLayout", "Grid", shop.Admin));
    }

    [Fact]
    public async Task A_due_reminder_counts_until_completed_a_daily_one_moves_on_and_a_stale_revision_is_refused()
    {
        var reminders = shop.Get<IReminderService>();
        // Both reminders fell due a minute ago, which gives the due count of 2.
        var once = await reminders.SaveAsync(new ReminderInput(null, "Order juice", null, DateTime.UtcNow.AddMinutes(-1), ReminderRepeat.None, null));
        var daily = await reminders.SaveAsync(new ReminderInput(null, "Count the till", null, DateTime.UtcNow.AddMinutes(-1), ReminderRepeat.Daily, null));
        var due = await reminders.DueCountAsync();

        var done = await reminders.CompleteAsync(once.Id, once.Revision);
        // Completing a daily reminder moves its due time past now instead of marking it completed.
        var next = await reminders.CompleteAsync(daily.Id, daily.Revision);

        Assert.Equal(2, due);
        Assert.True(done.Completed);
        Assert.False(next.Completed);
        Assert.True(next.DueUtc > DateTime.UtcNow);
        Assert.Equal(0, await shop.Get<IReminderService>().DueCountAsync());
        // The completion changed the revision, so deleting with the revision from before is
        // refused as stale.
        await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Get<IReminderService>().DeleteAsync(once.Id, once.Revision));
        // A repeating reminder with no due time is refused as invalid input.
        await Assert.ThrowsAsync<ArgumentException>(() => reminders.SaveAsync(new ReminderInput(null, "Weekly", null, null, ReminderRepeat.Weekly, null)));
    }
}
