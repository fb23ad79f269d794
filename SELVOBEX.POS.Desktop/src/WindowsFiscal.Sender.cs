/*
 * One pass of the background fiscal sender. With phase-2 e-invoicing on and a unit chosen, it
 * sends this unit's waiting documents while the device is online, refreshes the fiscal alerts,
 * publishes the bell count (open documents plus operational alerts) and tells the bell about
 * alerts that appeared in this pass. Passes never overlap: one that finds another running skips.
 * Failures are logged and the next pass tries again. A pass returns how many documents it sent.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.POS.Desktop;

internal static partial class FiscalBackgroundSender
{
    internal static async Task<int> RunOnceAsync(SELVOBEX.POS.Licensing.Services.ILicenseService licenses, CancellationToken ct)
    {
        if (AppServices.Provider is not { } provider || !await Running.WaitAsync(0, CancellationToken.None)) return 0;
        try
        {
            using var scope = provider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            var settings = await db.AppSettings.AsNoTracking()
                .Where(x => x.Key == "Fiscal.Mode" || x.Key == "Fiscal.UnitId")
                .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
            var unitId = settings.GetValueOrDefault("Fiscal.UnitId") ?? "";
            if (settings.GetValueOrDefault("Fiscal.Mode") != "Phase2" || unitId.Length == 0)
            {
                PublishAttention(unitId, 0);
                return 0;
            }
            // The unit source is built from the licence passed to Start, as the close path's is.
            var units = new WindowsFiscalUnitSource(licenses);
            var sent = 0;
            if (WindowsFiscal.Online())
                sent = await new FiscalDispatcher(db, units, new WindowsReportingTransport(), WindowsFiscal.Online).SendPendingAsync(unitId, 200, ct);
            var monitor = new FiscalMonitorService(db, units);
            var fresh = await monitor.RefreshAlertsAsync(DateTime.UtcNow, false, ct);
            var active = await monitor.ActiveAlertsAsync(ct);
            var states = await db.FiscalDocuments.AsNoTracking().Where(x => x.EgsId == unitId).Select(x => x.State).ToListAsync(ct);
            var unreported = states.Count(state => FiscalSendingStatus.Code(state) is FiscalSendingStatus.Waiting or FiscalSendingStatus.Sending or FiscalSendingStatus.Unknown);
            PublishAttention(unitId, CountAttention(unreported, active.Select(x => x.Key)));
            if (fresh.Count > 0) Notified?.Invoke(fresh.Select(x => (x.Level, x.Message)).ToList());
            return sent;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception exception) { App.Log(exception); }
        finally { Running.Release(); }
        return 0;
    }
}
