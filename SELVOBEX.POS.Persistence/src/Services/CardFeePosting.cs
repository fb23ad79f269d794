/*
 * Records card processing fees as a separate charge row plus a balanced pair of ledger entries,
 * reverses them when a voucher is cancelled, and reads the fee movements back. ApplyAsync reads
 * the settings through OptionsAsync, refuses a second charge for the same document and account,
 * and posts the fee through CashOverShort.Entry. ReverseVoucherAsync checks each original pair
 * before mirroring it. None of these methods save, so added rows stay tracked until the caller
 * saves.
 */
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;
using System.Globalization;
using SELVOBEX.POS.Domain.Settings;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Services;

public sealed record CardFeeMovement(DateTime DateUtc, decimal Amount);

public static class CardFeeLedger
{
    /// <summary>
    /// Only the card-account side of each fee pair matches, so a charge reads negative and a
    /// reversal positive. The range includes from and excludes to.
    /// </summary>
    public static async Task<IReadOnlyList<CardFeeMovement>> ReadAsync(PosDbContext db, DateTime from, DateTime to, Guid? employee = null, OperationSourceFilter? source = null, CancellationToken ct = default)
    {
        var query = db.AccountEntries.FromSource(db, source).AsNoTracking()
            .Where(e => e.ReferenceType == CardFeePosting.Reference && e.Account.Type == AccountType.Card && e.EntryDateUtc >= from && e.EntryDateUtc < to);
        if (employee is { } actor) query = query.Where(e => e.CreatedById == actor);
        // Ordering happens in memory after projection.
        return (await query.Select(e => new { e.EntryDateUtc, e.Amount }).ToListAsync(ct))
            .Select(e => new CardFeeMovement(e.EntryDateUtc, e.Amount)).OrderBy(e => e.DateUtc).ToArray();
    }
}

internal static class CardFeePosting
{
    internal const string Reference = "CardFee";

    internal static async Task ReverseVoucherAsync(PosDbContext db, Guid voucherId, Guid reversalId, Guid effectiveAccount, Guid? correctionShift, DateTime at, Guid actor, CancellationToken ct)
    {
        var originals = await db.CardFeeCharges.AsNoTracking()
            .Where(x => x.DocumentType == "Voucher" && x.DocumentId == voucherId).ToListAsync(ct);
        foreach (var original in originals)
        {
            var en = await db.AccountEntries.AsNoTracking().Where(e => e.ReferenceType == Reference && e.ReferenceId == original.Id).ToListAsync(ct);
            // A non-zero fee needs exactly two entries that sum to zero, with the charge's own
            // account holding minus the fee. For example, -0.80 card and +0.80 expense passes.
            // This check throws before anything is added. A zero fee has no entries and skips the
            // check.
            if (original.Fee != 0 && (en.Count != 2 || en.Sum(e => e.Amount) != 0 || en.SingleOrDefault(e => e.AccountId == original.AccountId)?.Amount != -original.Fee)) throw new InvalidOperationException("قيود رسوم السند غير مكتملة / Voucher fee ledger is incomplete");
            // Negates the card amount and fee, keeps the original rate, and falls back to the
            // original shift when no correction shift is given.
            var compensating = new CardFeeCharge
            {
                DocumentType = "VoucherReversal", DocumentId = reversalId, AccountId = effectiveAccount,
                ShiftId = correctionShift ?? original.ShiftId, CardAmount = -original.CardAmount,
                RatePercent = original.RatePercent, Fee = -original.Fee,
                CreatedById = actor, CreatedAtUtc = at
            };
            db.CardFeeCharges.Add(compensating);
            foreach (var entry in en)
            {
                // The card-side entry moves to effectiveAccount, and the expense entry keeps its
                // own account.
                var accountId = entry.AccountId == original.AccountId ? effectiveAccount : entry.AccountId;
                // Tracked accounts are checked first. Query filters are ignored so that
                // filtered-out accounts can still be reversed.
                var account = db.FinancialAccounts.Local.SingleOrDefault(a => a.Id == accountId) ?? await db.FinancialAccounts.IgnoreQueryFilters().SingleAsync(a => a.Id == accountId, ct);
                CashOverShort.Entry(db, account, -entry.Amount, Reference, compensating.Id, "عكس رسوم سند / Voucher fee reversal", actor);
                // The last tracked entry for this charge and account is taken as the one just
                // added, and it is restamped to the reversal time.
                var by = db.AccountEntries.Local.Last(e => e.ReferenceId == compensating.Id && e.AccountId == account.Id);
                by.EntryDateUtc = at; by.CreatedAtUtc = at;
            }
        }
    }

    internal static async Task<CardFeeOptions> OptionsAsync(PosDbContext db, CancellationToken ct)
    {
        var values = await db.AppSettings.AsNoTracking().Where(x => x.Key == "Finance.CardFees.Enabled" || x.Key == "Finance.CardFees.Rate")
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        // This default applies only when no rate key exists.
        var rate = 0.8m;
        // The rate must lie between 0 and 100 with at most four decimals. "1.25" passes, while
        // "1.23456" or "abc" throws.
        var invalid = values.TryGetValue("Finance.CardFees.Rate", out var raw)
            && (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out rate) || rate is < 0 or > 100 || decimal.Round(rate, 4) != rate);
        if (invalid) throw new InvalidDataException("إعداد نسبة رسوم الشبكة غير صحيح / Invalid card fee setting");
        // Fees are enabled only when the stored value is exactly "true".
        return new CardFeeOptions(values.GetValueOrDefault("Finance.CardFees.Enabled") == "true", rate);
    }

    internal static async Task ApplyAsync(
        PosDbContext db, string documentType, Guid documentId, Guid accountId, Guid? shiftId,
        decimal cardAmount, Guid actor, CancellationToken ct)
    {
        if (cardAmount <= 0) return;
        var options = await OptionsAsync(db, ct);
        if (!options.Enabled) return;
        // Local is checked too, because charges added earlier in this unit of work are not yet
        // visible to the database query.
        if (db.CardFeeCharges.Local.Any(x => x.DocumentType == documentType && x.DocumentId == documentId && x.AccountId == accountId)
            || await db.CardFeeCharges.AnyAsync(x => x.DocumentType == documentType && x.DocumentId == documentId && x.AccountId == accountId, ct))
            throw new InvalidOperationException("رسوم العملية مسجلة مسبقًا / Card fee already posted");
        var account = await db.FinancialAccounts.SingleAsync(a => a.Id == accountId && a.IsActive && !a.IsDeleted, ct);
        if (account.Type != AccountType.Card) throw new InvalidOperationException("Invalid card settlement account");
        // 125.50 at 0.8 gives 1.004, which rounds to 1.00. 78.125 gives 0.625, which rounds to
        // 0.63.
        var fee = decimal.Round(cardAmount * options.RatePercent / 100m, 2, MidpointRounding.AwayFromZero);
        var charge = new CardFeeCharge
        {
            DocumentType = documentType, DocumentId = documentId, AccountId = accountId,
            ShiftId = shiftId, CardAmount = cardAmount, RatePercent = options.RatePercent,
            Fee = fee, CreatedById = actor
        };
        db.CardFeeCharges.Add(charge);
        // The charge is kept even when the fee rounds to zero, for example 0.50 at 0.8 gives
        // 0.004. This keeps repeat postings blocked.
        if (fee == 0) return;
        var cost = await FinanceAdministrationService.SystemAccount(db, "5103",
            "رسوم عمليات الشبكة / Card processing fees", AccountType.Expense, actor, ct);
        // The card account drops by the fee and the expense account rises by the same amount, so
        // the pair sums to zero.
        CashOverShort.Entry(db, account, -fee, Reference, charge.Id,
            "رسوم شبكة مستقلة — لا تغير فاتورة العميل / Separate processing fee", actor);
        CashOverShort.Entry(db, cost, fee, Reference, charge.Id,
            "رسوم شبكة دون احتساب ضريبة مدخلات / Processing fee without assumed input VAT", actor);
    }
}

public sealed record CardToBankOptions(bool Enabled, Guid? BankAccountId);
