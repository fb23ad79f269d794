/*
 * Stores and reads the two settings for moving card sales to a bank, and performs that move when a
 * shift closes. ReadAsync turns the stored text into options. SaveAsync checks the permission and
 * the chosen bank account, then upserts both settings together with one audit record. ApplyAsync
 * reads the same options and adds a transfer and its two ledger entries to the context without
 * saving them, so the caller's closing work persists them.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Auditing;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Shifts;
using System.Text.Json;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>صافي مبيعات الشبكة يُنقل آليًا إلى البنك عند الإقفال. / Card sales are moved to the bank automatically at closing.</summary>
public static class CardToBankPolicy
{
    public const string EnabledKey = "Finance.CardToBank.Enabled";
    public const string BankKey = "Finance.CardToBank.BankAccountId";

    public static async Task<CardToBankOptions> ReadAsync(PosDbContext db, CancellationToken ct = default)
    {
        var values = await db.AppSettings.AsNoTracking()
            .Where(s => s.Key == EnabledKey || s.Key == BankKey)
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        // Only the exact text "true" enables the move. A missing key, or a bank value that does
        // not parse as a Guid, gives a null bank id.
        return new CardToBankOptions(
            values.GetValueOrDefault(EnabledKey) == "true",
            Guid.TryParse(values.GetValueOrDefault(BankKey), out var bank) ? bank : null);
    }

    public static async Task SaveAsync(PosDbContext db, CardToBankOptions options, Guid actor,
        CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "accounts.manage", ct);
        // The bank account is checked only when enabling, so disabled options are saved whatever
        // bank id they carry.
        if (options.Enabled && (options.BankAccountId is not { } bank
            || !await db.FinancialAccounts.AnyAsync(a => a.Id == bank
                && a.Type == AccountType.Bank && a.IsActive && !a.IsDeleted, ct)))
            throw new ArgumentException("اختر حساب بنك فعالًا لنقل الشبكة إليه / Choose an active bank account for card money");
        // The current values are read before any change so the audit record holds the previous
        // ones.
        var old = await ReadAsync(db, ct);
        foreach (var (key, value) in new[] { (EnabledKey, options.Enabled ? "true" : "false"),
            (BankKey, options.BankAccountId?.ToString() ?? "") })
        {
            // Each key is updated in place if it exists and added otherwise.
            var setting = await db.AppSettings.SingleOrDefaultAsync(s => s.Key == key, ct);
            if (setting is null)
                db.AppSettings.Add(new() { Key = key, Value = value, CreatedById = actor });
            else
            {
                setting.Value = value;
                setting.UpdatedById = actor;
            }
        }
        // The audit record is saved in the same SaveChangesAsync call as the settings.
        db.AuditLogs.Add(new()
        {
            UserId = actor,
            CreatedById = actor,
            Action = "ConfigureCardToBank",
            EntityName = nameof(CardToBankPolicy),
            OldValuesJson = JsonSerializer.Serialize(old),
            NewValuesJson = JsonSerializer.Serialize(options)
        });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>يرحّل صافي الشبكة للحساب البنكي داخل نفس معاملة الإقفال. / Transfers cash-side-neutral for net card sales inside closing transaction.</summary>
    internal static async Task ApplyAsync(PosDbContext db, CashShift shift, Guid cardAccountId,
        decimal amount, CancellationToken ct)
    {
        // A zero or negative amount, a disabled policy, no chosen bank or a source that already is
        // that bank returns with no transfer. An inactive or missing card or bank account throws
        // below instead.
        if (amount <= 0) return;
        var policy = await ReadAsync(db, ct);
        if (!policy.Enabled || policy.BankAccountId is not { } bankId || bankId == cardAccountId) return;
        var card = await db.FinancialAccounts.SingleOrDefaultAsync(a => a.Id == cardAccountId
            && (a.Type == AccountType.Card || a.Type == AccountType.Bank) && a.IsActive && !a.IsDeleted, ct);
        var bank = await db.FinancialAccounts.SingleOrDefaultAsync(a => a.Id == bankId
            && a.Type == AccountType.Bank && a.IsActive && !a.IsDeleted, ct);
        // لا يمكن ترك الشبكة غير مرحّلة بصمت: العنوان الصريح يمنع خسارة نقل الشبكة للبنك.
        // / Card money must never be silently skipped: an explicit error prevents losing the card-to-bank move.
        if (card is null || bank is null) throw new InvalidOperationException(
            "حساب الشبكة أو البنك المحدد لنقل الشبكة غير فعال؛ لم يُحفظ الإقفال. عدّله من تهيئة الحسابات / The card or bank account for card transfers is inactive; closing was not saved");
        // The source of existing numbers includes transfers hidden by query filters.
        var number = await SequentialDocumentNumbers.NextAsync(db, "AccountTransfer", "TRN-",
            db.AccountTransfers.IgnoreQueryFilters().Select(t => t.Number), ct);
        var transfer = new AccountTransfer
        {
            Number = number,
            FromAccountId = card.Id,
            ToAccountId = bank.Id,
            Amount = amount,
            Notes = $"نقل الشبكة للبنك عند إقفال المناوبة {shift.Number} (تلقائي) / Card money to bank at closing of shift {shift.Number}",
            CreatedById = shift.UserId
        };
        db.AccountTransfers.Add(transfer);
        // Debits the card account and credits the bank by the same amount, and both entries
        // reference this transfer.
        CashOverShort.Entry(db, card, -amount, nameof(AccountTransfer),
            transfer.Id, transfer.Notes, shift.UserId);
        CashOverShort.Entry(db, bank, amount, nameof(AccountTransfer),
            transfer.Id, transfer.Notes, shift.UserId);
        // The new entries are not saved yet, so they are looked up in the locally tracked set.
        // Single expects exactly one entry per account and throws otherwise; the two entries are
        // then retyped as transfer out and transfer in.
        var entries = db.AccountEntries.Local.Where(e =>
            e.ReferenceType == nameof(AccountTransfer) && e.ReferenceId == transfer.Id).ToArray();
        entries.Single(e => e.AccountId == card.Id).Type = FinancialEntryType.TransferOut;
        entries.Single(e => e.AccountId == bank.Id).Type = FinancialEntryType.TransferIn;
    }
}
