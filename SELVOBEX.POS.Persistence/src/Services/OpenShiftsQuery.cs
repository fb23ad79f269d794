/*
 * Builds a display label for every open, undeleted shift by merging three separate queries in
 * memory: the shifts, their users' display names, and the operation origin that holds terminal and
 * branch. A missing name or origin shows a dash instead of failing.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

public sealed record OpenShiftLabel(Guid Id, string Employee, string Terminal, string Branch, DateTime OpenedAtUtc)
{
    public string Number { get; init; } = "";
}

public static class OpenShiftsQuery
{
    public static async Task<IReadOnlyList<OpenShiftLabel>> ListAsync(PosDbContext db, CancellationToken ct = default)
    {
        var open = await db.CashShifts.AsNoTracking().Where(s => s.Status == ShiftStatus.Open)
            .Select(s => new { s.Id, s.UserId, s.OpenedAtUtc, s.Number }).ToListAsync(ct);
        var users = open.Select(s => s.UserId).Distinct().ToArray();
        var names = await db.Users.AsNoTracking().Where(u => users.Contains(u.Id))
            .Select(u => new { u.Id, u.DisplayName }).ToDictionaryAsync(x => x.Id, x => x.DisplayName, ct);
        var ids = open.Select(s => s.Id).ToArray();
        // Opener's terminal/branch come from the shift's operation origin.
        var origins = await db.Set<OperationOrigin>().AsNoTracking()
            .Where(o => o.EntityType == OperationOrigin.ShiftEntity && ids.Contains(o.EntityId))
            .ToDictionaryAsync(o => o.EntityId, ct);
        return open.Select(s =>
        {
            // Null when the shift has no origin row, so terminal and branch fall back to a dash.
            var o = origins.GetValueOrDefault(s.Id);
            return new OpenShiftLabel(s.Id, names.GetValueOrDefault(s.UserId, "—"),
                    o?.TerminalName ?? "—", o?.BranchName ?? "—", s.OpenedAtUtc)
                { Number = ShiftNumberDisplay.Short(s.Number) };
        }).ToList();
    }
}
