/*
 * Validates a request to record a sale dated before today, and issues the next sequential document
 * number. Earlier-sale checks run from cheapest to costliest: permission, date range, reason
 * length, plain-sale shape, then a database query for closed accounting periods. Numbering stores
 * its counters in DocumentSequences and writes nothing itself, so the caller's save persists the
 * counter and marker together.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class SalesService : SELVOBEX.POS.Application.Sales.ISalesService, IEarlierSaleService, IInstallmentSales
{
    private async Task ValidateEarlierAsync(EarlierEntry entry, CompleteSaleInput input, Guid actor, CancellationToken ct = default)
    {
        if (!await CanRecordAsync(actor, ct))
            throw new UnauthorizedAccessException("تسجيل البيع السابق يتطلب صلاحية على الجهاز الرئيسي ومنشأة دون ربط المرحلة الثانية. / A prior sale requires permission on the main device and no Phase 2 integration.");
        // The date must be strictly before today's business-local date, so today itself is
        // rejected.
        if (entry.Date <= DateOnly.MinValue || entry.Date >= DateOnly.FromDateTime(BusinessPeriod.Local(DateTime.UtcNow)))
            throw new ArgumentException("اختر تاريخًا قبل اليوم. / Choose a date before today.");
        if (entry.Reason.Length is < 5 or > 500)
            throw new ArgumentException("سبب التسجيل من 5 إلى 500 حرف. / Enter a recording reason of 5 to 500 characters.");
        if (input.QuoteId is not null || input.OrderType is not null || input.IsExport || input.RedeemPoints != 0)
            throw new InvalidOperationException("سجّل البيع السابق بفاتورة بيع عادية دون عرض سعر أو طلب أو تصدير أو استبدال نقاط. / Record the prior sale as a regular sale without a quote, order, export, or points redemption.");
        // Converts local midnight at the start of the chosen day to UTC, so it can be compared
        // with period bounds stored in UTC.
        var saleDateUtc = BusinessPeriod.Utc(entry.Date.ToDateTime(TimeOnly.MinValue));
        // A period counts as closed when a Close event's half-open window [StartUtc, EndUtc)
        // contains the sale instant and no later event names it in ReopensId.
        var closedPeriod = await db.AccountingPeriodEvents.AsNoTracking().AnyAsync(p => p.Action == "Close" && p.StartUtc <= saleDateUtc && saleDateUtc < p.EndUtc && !db.AccountingPeriodEvents.Any(r => r.ReopensId == p.Id), ct);
        if (closedPeriod) throw new InvalidOperationException("تاريخ البيع ضمن فترة محاسبية مقفلة. / The sale date falls in a closed accounting period.");
    }
}

/// <summary>
/// Reads and advances one named counter per document type in the caller's context; saving is left
/// to the caller.
/// </summary>
internal static class SequentialDocumentNumbers
{
    internal static async Task<string> NextAsync(PosDbContext db, string name, string prefix, IQueryable<string> issuedNumbers, CancellationToken ct = default, long legacyMinimum = 0)
    {
        // Checks tracked entities first so that two calls before a save share one counter instead
        // of adding a duplicate.
        var counter = db.DocumentSequences.Local.SingleOrDefault(x => x.Name == name) ?? await db.DocumentSequences.SingleOrDefaultAsync(x => x.Name == name, ct);
        if (counter is null) db.DocumentSequences.Add(counter = new DocumentSequence { Name = name });
        else if (db.Entry(counter).State == EntityState.Unchanged) await db.Entry(counter).ReloadAsync(ct);
        var marker = "Numbering.SimpleV1." + name;
        // The marker records that the one-time scan of issued numbers has already run for this
        // name.
        var permittedGap = db.AppSettings.Local.Any(x => x.Key == marker) || await db.AppSettings.AnyAsync(x => x.Key == marker, ct);
        // legacyMinimum sets a floor: with CurrentValue 3 and a minimum of 100, numbering
        // continues from 100.
        var last = Math.Max(counter.CurrentValue, legacyMinimum);
        if (!permittedGap)
        {
            // Takes the trailing digits, optionally after an uppercase prefix and an 8-digit
            // segment, so "AB-12345678-42" yields 42. Values that fail to parse are skipped.
            foreach (var issuedNumber in await issuedNumbers.ToListAsync(ct))
                if (System.Text.RegularExpressions.Regex.Match(issuedNumber, "^(?:[A-Z]+-(?:[0-9]{8}-)?)?([0-9]+)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant) is { Success: true } found && long.TryParse(found.Groups[1].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var issued))
                    last = Math.Max(last, issued);
            db.AppSettings.Add(new AppSetting { Key = marker, Value = "1" });
        }
        // Physically imported headers may not be represented by the journal.
        // Keep the next value ahead of that imported table without consuming numbers.
        string candidate;
        // Skips any candidate already issued. checked makes reaching long.MaxValue throw rather
        // than wrap.
        do
        {
            last = checked(last + 1);
            candidate = prefix + last.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        while (await issuedNumbers.AnyAsync(x => x == candidate, ct));
        counter.CurrentValue = last;
        return candidate;
    }
}
