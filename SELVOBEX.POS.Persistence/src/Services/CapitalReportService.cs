/*
 * Runs the three permission checks first, then opens a serializable transaction so the product,
 * tax-setting, account, customer and supplier queries all read the same database state. The
 * transaction is committed before the stock rows are mapped in memory, where each row gets its
 * stock value, effective tax rate and price-inclusion flag from the tax settings. The account and
 * partner rows are passed through unchanged.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;

namespace SELVOBEX.POS.Persistence.Services;

public sealed class CapitalReportService : ICapitalReportService
{
    private readonly PosDbContext _db;

    public CapitalReportService(PosDbContext db) => _db = db;

    public async Task<CapitalSnapshot> GetAsync(Guid actorId, CancellationToken ct = default)
    {
        // All three checks run before the transaction opens, one after another.
        await PermissionQueries.RequirePermissionAsync(_db, actorId, "reports.view", ct);
        await PermissionQueries.RequirePermissionAsync(_db, actorId, "reports.profit", ct);
        await PermissionQueries.RequirePermissionAsync(_db, actorId, "accounts.manage", ct);

        await using var tx = await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);

        var generatedAt = DateTime.UtcNow;

        // Query filters are bypassed so deleted products that still hold stock stay in the report,
        // flagged as archived; deleted products with zero quantity are dropped.
        var stockItems = await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(x => !x.IsDeleted || x.CurrentQuantity != 0)
            .OrderBy(x => x.ProductNumber)
            .Select(x => new
            {
                x.Id, x.ProductNumber, x.NameAr, x.NameEn, Unit = x.Unit.NameAr,
                x.CurrentQuantity, x.Cost, x.SalePrice, x.IsTaxable, x.TaxRate,
                x.TaxCategory, Archived = x.IsDeleted || !x.IsActive,
            })
            .ToListAsync(ct);

        var taxSettings = await _db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Tax.Enabled" || x.Key == "Tax.DefaultRate"
                || x.Key == "Tax.PricesIncludeTax")
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        // A missing or unparsable setting leaves tax enabled; only a value parsing to false turns
        // it off.
        var taxEnabled = !bool.TryParse(taxSettings.GetValueOrDefault("Tax.Enabled"), out var te) || te;
        // Parsed with the invariant culture so the stored value does not depend on the machine
        // locale; any failure falls back to 15.
        var defaultRate = decimal.TryParse(taxSettings.GetValueOrDefault("Tax.DefaultRate"),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture,
            out var dr) ? dr : 15m;
        // Inclusive pricing is reported only when tax is enabled and the setting parses to true.
        var inclusive = taxEnabled
            && bool.TryParse(taxSettings.GetValueOrDefault("Tax.PricesIncludeTax"), out var inc) && inc;

        // Accounts, customers and suppliers use the same rule: deleted rows stay only while their
        // balance is non-zero.
        var accounts = await _db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters()
            .Where(x => !x.IsDeleted || x.Balance != 0)
            .OrderBy(x => x.Number)
            .Select(x => new CapitalAccountRow(
                x.Id, x.Number, x.Name, x.Type, x.Balance,
                x.IsDeleted || !x.IsActive))
            .ToListAsync(ct);

        var customers = await _db.Customers.AsNoTracking().IgnoreQueryFilters()
            .Where(x => !x.IsDeleted || x.CurrentBalance != 0)
            .OrderBy(x => x.Number)
            .Select(x => new CapitalPartnerRow(
                x.Id, x.Number, x.Name, x.CurrentBalance,
                x.IsDeleted || !x.IsActive))
            .ToListAsync(ct);

        var suppliers = await _db.Suppliers.AsNoTracking().IgnoreQueryFilters()
            .Where(x => !x.IsDeleted || x.CurrentBalance != 0)
            .OrderBy(x => x.Number)
            .Select(x => new CapitalPartnerRow(
                x.Id, x.Number, x.Name, x.CurrentBalance,
                x.IsDeleted || !x.IsActive))
            .ToListAsync(ct);

        // All queries have finished, so the rest of the work is in memory.
        await tx.CommitAsync(ct);

        return new CapitalSnapshot(
            generatedAt,
            stockItems.Select(x =>
            {
                var taxable = taxEnabled && x.IsTaxable && x.TaxCategory != "Z"
                    && x.TaxCategory != "E" && x.TaxCategory != "O";
                // A taxable product with no rate of its own takes the default rate, for example 15
                // when that setting is missing.
                var effectiveRate = taxable ? x.TaxRate ?? defaultRate : 0m;
                // Stock value is rounded to two places away from zero, for example 3 × 1.255 =
                // 3.765 becomes 3.77.
                return new CapitalStockRow(x.Id, x.ProductNumber, x.NameAr, x.NameEn,
                    x.Unit, x.CurrentQuantity, x.Cost,
                    decimal.Round(x.CurrentQuantity * x.Cost, 2, MidpointRounding.AwayFromZero),
                    x.Archived, x.SalePrice, x.IsTaxable, effectiveRate, inclusive);
            }).ToArray(),
            accounts,
            customers,
            suppliers);
    }
}
