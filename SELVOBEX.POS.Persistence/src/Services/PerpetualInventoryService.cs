/*
 * Turns perpetual inventory accounting on or off and reports its state. GetStatusAsync combines
 * two settings, the inventory account balance and the computed stock value. EnableAsync and
 * DisableAsync both go through SwitchAsync, which first checks the settings.manage permission.
 * Inside one serializable transaction it then posts a balanced pair between the inventory and
 * opening accounts, writes the settings through PutSetting and adds an audit entry, all saved at
 * once. A request for the state already in force changes nothing and just returns the current
 * status.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Auditing;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Switches the stock book for the system (<see cref="IPerpetualInventoryService"/>):
/// a book adjustment that brings the inventory account to the stock value, and a
/// setting flip that records whether perpetual inventory is on.
/// Both halves go into one serializable transaction.
/// </summary>
public sealed class PerpetualInventoryService : IPerpetualInventoryService
{
    private readonly PosDbContext _db;

    public PerpetualInventoryService(PosDbContext db) => _db = db;

    public async Task<PerpetualInventoryStatus> GetStatusAsync(CancellationToken ct = default)
    {
        // Both keys come back in one query; a key with no row is simply absent from the
        // dictionary.
        var settings = await _db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Inventory.Perpetual" || x.Key == "Inventory.PerpetualSinceUtc")
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        // Anything but a case-insensitive "true", including a missing setting, reads as off.
        var enabled = string.Equals(settings.GetValueOrDefault("Inventory.Perpetual"), "true",
            StringComparison.OrdinalIgnoreCase);
        // Read back as UTC to match the round-trip "O" text written on enable; missing or
        // unparseable text leaves the date null.
        DateTime? since = DateTime.TryParse(settings.GetValueOrDefault("Inventory.PerpetualSinceUtc"),
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var parsed) ? parsed : null;
        // Query filters are ignored so the account is read regardless of them, and the nullable
        // projection turns a missing account into a balance of zero.
        var account = await _db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters()
            .Where(x => x.Id == PerpetualInventory.InventoryAccountId)
            .Select(x => (decimal?)x.Balance).SingleOrDefaultAsync(ct);
        return new PerpetualInventoryStatus(enabled, since,
            PerpetualInventory.StockValue(_db), account.GetValueOrDefault());
    }

    public Task<PerpetualInventoryStatus> EnableAsync(Guid actorId, CancellationToken ct = default) =>
        SwitchAsync(actorId, enable: true, ct);

    public Task<PerpetualInventoryStatus> DisableAsync(Guid actorId, CancellationToken ct = default) =>
        SwitchAsync(actorId, enable: false, ct);

    private async Task<PerpetualInventoryStatus> SwitchAsync(Guid actorId, bool enable, CancellationToken ct)
    {
        // The permission check runs before the transaction opens, so a refused caller starts none.
        await _db.RequirePermissionAsync(actorId, "settings.manage", ct);
        var tx = await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            // Acts only when the requested state differs from the current one; otherwise the empty
            // transaction is simply committed.
            if (PerpetualInventory.IsActive(_db) != enable)
            {
                var now = DateTime.UtcNow;
                PerpetualInventory.EnsureAccounts(_db, actorId);
                var inventory = PerpetualInventory.Account(_db, PerpetualInventory.InventoryAccountId, actorId);
                var opening = PerpetualInventory.Account(_db, PerpetualInventory.OpeningAccountId, actorId);
                // Delta is the gap from the current balance to the target, which is the stock
                // value when enabling and zero when disabling. For example, enabling with stock
                // worth 1,500 and a balance of 200 gives 1,300, and disabling with a balance of
                // 1,500 gives −1,500.
                var delta = (enable ? PerpetualInventory.StockValue(_db) : 0m) - inventory.Balance;
                var note = enable
                    ? "رصيد مخزون افتتاحي عند تفعيل المخزون المستمر / Opening stock on enabling perpetual inventory"
                    : "إقفال حساب المخزون عند إيقاف المخزون المستمر / Inventory account closed on disabling perpetual inventory";

                // Balanced pair: both postings share one batch id.
                var batch = Guid.NewGuid();
                PerpetualInventory.Post(_db, inventory, delta, batch, note, actorId, now);
                // The opening account takes the negated amount, so the two postings in the batch
                // sum to zero.
                PerpetualInventory.Post(_db, opening, -delta, batch, note, actorId, now);

                // The since timestamp is written only on enable; disabling keeps the last enable
                // time.
                PutSetting("Inventory.Perpetual", enable ? "true" : "false", actorId);
                if (enable)
                    PutSetting("Inventory.PerpetualSinceUtc", now.ToString("O", CultureInfo.InvariantCulture), actorId);
                // Balance is read after both Post calls, so the audit records the account as those
                // calls left it.
                _db.AuditLogs.Add(new AuditLog
                {
                    UserId = actorId, CreatedById = actorId,
                    Action = enable ? "Inventory.Perpetual.Enable" : "Inventory.Perpetual.Disable",
                    EntityName = nameof(FinancialAccount), EntityId = inventory.Id.ToString(),
                    NewValuesJson = JsonSerializer.Serialize(new { Posted = delta, Balance = inventory.Balance, AtUtc = now }),
                    DeviceName = Environment.MachineName
                });
                // A single save writes the postings, settings and audit entry together inside the
                // transaction.
                await _db.SaveChangesAsync(ct);
            }
            await tx.CommitAsync(ct);
        }
        catch
        {
            // Drops the unsaved postings, settings and audit entry so a later save cannot write them.
            _db.ChangeTracker.Clear();
            throw;
        }
        finally
        {
            // Runs on every path, including when an exception skips the commit.
            await tx.DisposeAsync();
        }
        // Status is re-read after the transaction ends, so it reflects the committed state.
        return await GetStatusAsync(ct);
    }

    private void PutSetting(string key, string value, Guid actorId)
    {
        // Tracked entities are searched first, so a setting already added in this switch but not
        // yet saved is reused rather than added twice; only then is the database queried.
        var setting = _db.AppSettings.Local.FirstOrDefault(x => x.Key == key)
            ?? _db.AppSettings.SingleOrDefault(x => x.Key == key);
        setting ??= _db.AppSettings.Add(new AppSetting { Key = key, CreatedById = actorId }).Entity;
        setting.Value = value;
        setting.UpdatedById = actorId;
    }
}
