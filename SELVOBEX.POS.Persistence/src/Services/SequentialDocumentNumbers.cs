/*
 * Issues the next number of a document series (shift, voucher, transfer, purchase, return, repair
 * ...) from its DocumentSequences counter. The first use of a series scans the numbers already
 * issued so imported or legacy documents are never numbered again; saving is left to the caller.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Persistence.Services;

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
