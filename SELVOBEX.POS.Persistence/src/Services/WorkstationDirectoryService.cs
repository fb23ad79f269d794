/*
 * Gates the branch and terminal listing behind any one of three permissions, then reads both lists
 * through a WorkstationAdministration built on the same database context.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Domain;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Branch and terminal list for users with reports, account management or balances permission.</summary>
public sealed class WorkstationDirectoryService : IWorkstationDirectory
{
    private readonly PosDbContext _db;
    public WorkstationDirectoryService(PosDbContext db) { _db = db; }

    public async Task<WorkstationDirectory> ReadAsync(Guid actor, CancellationToken ct = default)
    {
        // The checks run in order and stop at the first permission held. If the actor holds none
        // of the three, the method throws before any branch or terminal is read.
        if (!await PermissionQueries.HasPermissionAsync(_db, actor, "reports.view", ct)
            && !await PermissionQueries.HasPermissionAsync(_db, actor, "accounts.manage", ct)
            && !await PermissionQueries.HasPermissionAsync(_db, actor, "dashboard.balances", ct))
            throw new UnauthorizedAccessException("Reports or account balances permission required");
        var admin = new WorkstationAdministration(_db, null);
        var branches = await admin.BranchesAsync(ct);
        var terminals = await admin.TerminalsAsync(ct);
        return new WorkstationDirectory(branches, terminals);
    }
}
