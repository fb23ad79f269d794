/*
 * Keeps the walk-in cash customer and cash supplier bound to app settings rows whose value is the
 * party's Guid. GetIdAsync reads that binding. IsCashAsync passes the binding, with the party's
 * id, number and name, to SystemCashParties.Matches. RegisterIfLegacyAsync adds a binding only for
 * a party that SystemCashParties.IsLegacy accepts. Nothing here calls SaveChanges, so added
 * settings and the repaired supplier persist only when the caller saves the same context.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Canonical identity of the two protected cash parties.
/// إثبات هوية الطرفين النقديين المحميين
///
/// <see cref="RegisterIfLegacyAsync" /> is idempotent and refuses to
/// register a row that does not match the canonical identity (number or
/// name), so a second cash party is never promoted.
/// </summary>
internal static class CashPartyGuard
{
    internal static async Task<Guid?> GetIdAsync(
        PosDbContext db, bool customer, CancellationToken ct)
    {
        string key = SystemCashParties.Key(customer);
        // SingleOrDefaultAsync throws if two settings share the key, so a duplicated binding shows
        // up as an error instead of being picked arbitrarily.
        string? raw = await db.AppSettings
            .AsNoTracking()
            .Where(x => x.Key == key)
            .Select(x => x.Value)
            .SingleOrDefaultAsync(ct);
        // A missing row or a blank value means the party is not yet bound and returns null. A
        // value that is present but unparsable, or an empty Guid, is treated as corrupt and throws
        // instead of reading as unbound.
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        if (!Guid.TryParse(raw, out Guid id) || id == Guid.Empty)
            throw new InvalidOperationException(
                "تعريف الطرف النقدي غير صالح / Invalid system cash party identity");
        return id;
    }

    internal static async Task<bool> IsCashAsync(
        PosDbContext db, bool customer, BusinessPartner party,
        CancellationToken ct)
    {
        Guid? registered = await GetIdAsync(db, customer, ct);
        return SystemCashParties.Matches(
            customer, party.Id, party.Number, party.Name, registered);
    }

    internal static async Task RegisterIfLegacyAsync(
        PosDbContext db, bool customer, BusinessPartner party,
        Guid? actor, CancellationToken ct)
    {
        if (!SystemCashParties.IsLegacy(customer, party.Number, party.Name))
            return;
        string key = SystemCashParties.Key(customer);
        // Checking Local first sees settings added to this context but not yet saved, which the
        // database query cannot see, so two calls in one unit of work add only one row.
        bool registered = db.AppSettings.Local.Any(x => x.Key == key)
            || await db.AppSettings.AnyAsync(x => x.Key == key, ct);
        if (registered)
            return;
        db.AppSettings.Add(new AppSetting
        {
            Key = key,
            Value = party.Id.ToString(),
            CreatedById = actor,
        });
    }

    /// <summary>
    /// Migration-time backfill: registers any EXISTING protected row so
    /// an older install is immediately guarded even before its first
    /// partner mutation, and recreates the cash supplier when no supplier
    /// binding exists. Idempotent.
    /// </summary>
    internal static async Task RegisterExistingAsync(
        PosDbContext db, CancellationToken ct)
    {
        Customer? cash = await db.Customers.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Number == "C000001", ct);
        if (cash is not null)
            await RegisterIfLegacyAsync(db, true, cash, null, ct);
        Supplier? supplier = await db.Suppliers.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Number == "S000001", ct);
        if (supplier is not null)
            await RegisterIfLegacyAsync(db, false, supplier, null, ct);

        // Repair only an absent binding.
        bool supplierKnown = db.AppSettings.Local.Any(x =>
            x.Key == "Partners.CashSupplierId");
        if (!supplierKnown)
        {
            Guid? legacy = await GetIdAsync(db, false, ct);
            supplierKnown = legacy is not null;
        }
        if (supplierKnown)
            return;

        // IgnoreQueryFilters counts and probes every supplier row, including rows the context's
        // filters normally hide, so the new number never collides with them. Example: 5 rows give
        // next 6, formatted with D6 as S000006; if that number exists, S000007 is tried, and so
        // on.
        int normal = await db.Suppliers.IgnoreQueryFilters().CountAsync(ct);
        int next = normal + 1;
        while (await db.Suppliers.IgnoreQueryFilters().AnyAsync(
            x => x.Number == "S" + next.ToString(
                "D6", System.Globalization.CultureInfo.InvariantCulture), ct))
            next++;
        Supplier repaired = new()
        {
            Number = "S" + next.ToString("D6",
                System.Globalization.CultureInfo.InvariantCulture),
            Name = "مورد نقدي",
            NameEn = "Cash supplier",
            IsActive = true,
        };
        db.Suppliers.Add(repaired);
        // The new setting binds the supplier added just above, so the caller's next save writes
        // both rows together.
        db.AppSettings.Add(new AppSetting
        {
            Key = "Partners.CashSupplierId",
            Value = repaired.Id.ToString(),
        });
    }
}
