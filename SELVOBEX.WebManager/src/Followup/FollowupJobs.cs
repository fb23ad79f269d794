/*
 * Checks a queued range job against the user asking for it, reads its JSON parameters and turns
 * them into a FollowupPeriod with a readable label. The job must be of kind "range" and carry the
 * same user and stamp as the actor, and the actor must hold reports.view. The dates are then
 * checked, and each optional branch, terminal and employee id is looked up in the database so that
 * its name joins the label.
 */
using System.IO;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.WebManager.Followup;

public static class FollowupJobs
{
    public static async Task<FollowupPeriod> RangeAsync(
        PosDbContext db, FollowupJob job, FollowupPrincipal actor, DateTime now, CancellationToken ct)
    {
        // Every mismatch raises the same exception, so a job queued under a different Stamp of the
        // same user is refused as well.
        if (job.Kind != "range" || job.UserId != actor.UserId || job.Stamp != actor.Stamp || !actor.Rights.Contains("reports.view"))
            throw new UnauthorizedAccessException();
        using var parameters = JsonDocument.Parse(job.Parameters);
        var input = parameters.RootElement;
        // Dates must be exact yyyy-MM-dd strings, and a missing from or to key throws in
        // GetProperty.
        DateTime Day(string key) => DateTime.ParseExact(input.GetProperty(key).GetString()!, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // An id counts only when it is a JSON string in 32-digit form without hyphens. An absent
        // key or another JSON kind means no filter, and a malformed string throws.
        Guid? Text(string key)
            => input.TryGetProperty(key, out var element) && element.ValueKind == JsonValueKind.String
                ? Guid.ParseExact(element.GetString()!, "N") : null;
        var from = Day("from");
        var to = Day("to");
        var branchId = Text("branchId");
        var terminalId = Text("terminalId");
        var employeeId = Text("employeeId");
        // The value to minus from may be at most 366 days, which allows up to 367 calendar days
        // counted inclusively. The to date may not pass today's business date.
        if (from.Year < 2000 || from > to || to - from > TimeSpan.FromDays(366) || to > POS.Application.Reports.BusinessPeriod.Local(now).Date)
            throw new InvalidDataException("Invalid report period");
        var labels = new List<string>();
        if (branchId is { } branch)
            labels.Add(await db.BusinessBranches
                .Where(x => x.Id == branch).Select(x => x.Name).SingleOrDefaultAsync(ct)
                ?? throw new InvalidDataException("Unknown report branch"));
        if (terminalId is { } terminal)
        {
            var item = await db.CashierTerminals.SingleOrDefaultAsync(x => x.Id == terminal, ct)
                ?? throw new InvalidDataException("Unknown report terminal");
            // When both filters are given, the terminal must belong to the chosen branch.
            if (branchId is { } selected && item.BranchId != selected)
                throw new InvalidDataException("Terminal belongs to another branch");
            labels.Add(item.Name);
        }
        if (employeeId is { } employee)
            labels.Add(await db.Users.IgnoreQueryFilters().Where(x => x.Id == employee)
                .Select(x => x.DisplayName).SingleOrDefaultAsync(ct) ?? throw new InvalidDataException("Unknown report employee"));
        return new(job.Id,
            $"{from:yyyy-MM-dd} — {to:yyyy-MM-dd}{(labels.Count == 0 ? "" : " • " + string.Join(" / ", labels))}",
            from, to) { Source = new(branchId, terminalId, false), EmployeeId = employeeId };
    }
}
