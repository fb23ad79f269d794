/*
 * Adds the instalment-provider lookup to the sales service, running three checks in order and
 * returning an empty list at the first failure, before any provider row is read.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Zatca;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class SalesService : ISalesService, IEarlierSaleService, IInstallmentSales
{
    public async Task<IReadOnlyList<InstallmentProviderChoice>> InstallmentProvidersAsync(Guid actor, CancellationToken ct)
    {
        // The || chain stops at the first failing check, so later checks are awaited only when
        // earlier ones pass.
        if (!await PermissionQueries.HasPermissionAsync(db, actor, "sales.create", ct)
            || !await PermissionQueries.HasPermissionAsync(db, actor, "installments.sell", ct)
            || !await InstallmentPolicy.EligibleAsync(db, ct))
        {
            return [];
        }
        // Runs without change tracking; an enabled provider still drops out when its receivable
        // account is inactive.
        return await db.InstallmentProviders.AsNoTracking()
            .Where(p => p.Enabled && p.ReceivableAccount.IsActive)
            .OrderBy(p => p.Name)
            .Select(p => new InstallmentProviderChoice(p.Id, p.Name))
            .ToListAsync(ct);
    }
}
