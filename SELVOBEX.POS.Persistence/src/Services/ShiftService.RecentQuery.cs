/*
 * Builds the query behind the recent-shifts list, narrowing it for remote sources to the acting
 * user's shifts, and hands it with the count to ReadRecentAsync.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Shifts;
using System.Linq;
using System.Linq.Expressions;

using SELVOBEX.POS.Domain;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ShiftService : IShiftService
{
    private IQueryable<CashShift> RecentQuery()
    {
        var query = db.CashShifts.AsNoTracking();
        var source = db.OperationSource;
        // Local sources, or remote ones without a user, see every shift. Otherwise a shift shows
        // if it belongs to the actor and sits on the current drawer, on a drawer bound to them
        // while employee accounts are enabled, or was created from this terminal.
        if (source is { Remote: true, UserId: { } actor })
            // الموظف يرى مناوبات صندوقه الحالي وأي مناوبة مفتوحة/سابقة له حتى لو تغيّر الصندوق.
            // مستخدم الجهاز الرئيسي المستقل يبقى عند صندوقه الحالي فقط.
            query = query.Where(x => x.UserId == actor && (x.AccountId == source.CashAccountId
                || (db.AppSettings.Any(s => s.Key == "Finance.EmployeeAccounts.Enabled" && s.Value == "true")
                    && db.EmployeeAccountBindings.Any(b => b.UserId == actor && b.CashAccountId == x.AccountId))
                || db.OperationOrigins.Any(o => o.EntityType == nameof(CashShift) && o.EntityId == x.Id && o.TerminalId == source.TerminalId)));
        return query;
    }

    public Task<IReadOnlyList<ShiftSummary>> GetRecentAsync(int count = 50, CancellationToken ct = default) => ReadRecentAsync(RecentQuery(), count, ct);
}
