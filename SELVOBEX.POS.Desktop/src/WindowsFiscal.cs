/*
 * Wraps the shared device fiscal workflow for Windows and supplies a ZatcaUnitVault for each
 * environment. The unit source and reporting transport delegate every call to their Infrastructure
 * counterparts. FiscalBackgroundSender runs RunOnceAsync on a thread-pool loop every minute, and
 * Kick and SendNowAsync add extra passes. The sender also holds the bell count for one unit,
 * written by PublishAttention and cleared by Stop; both raise Changed.
 */
using System.Net.Http;
using SELVOBEX.POS.Infrastructure.Fiscal;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Zatca;

namespace SELVOBEX.POS.Desktop;

/// <summary>Windows facade over the shared device-fiscal workflow.</summary>
internal static class WindowsFiscal
{
    internal static HttpClient Http => DeviceFiscal.Http;

    internal static bool Online() => DeviceFiscal.Online();

    internal static bool ProductionLicensed(ILicenseService licenses)
        => DeviceFiscal.ProductionLicensed(licenses);

    /// <summary>
    /// A new vault is created for the given environment on every call.
    /// </summary>
    internal static ZatcaUnitLink Link(ZatcaEnvironment environment, ILicenseService licenses)
        => DeviceFiscal.Link(new ZatcaUnitVault(environment), licenses);

    internal static SELVOBEX.POS.Application.Sales.FiscalUnitSeller Seller(ZatcaUnitLink link)
        => DeviceFiscal.Seller(link);
}

/// <summary>
/// Close-path fiscal unit source backed by the device vault.
/// </summary>
internal sealed class WindowsFiscalUnitSource : Application.Sales.IFiscalUnitSource
{
    private readonly Infrastructure.Fiscal.DeviceFiscalUnitSource inner;

    public WindowsFiscalUnitSource(SELVOBEX.POS.Licensing.Services.ILicenseService licenses)
    {
        // The inner source builds a vault for each environment through this factory; the static
        // lambda captures nothing.
        inner = new Infrastructure.Fiscal.DeviceFiscalUnitSource(licenses, static e => new ZatcaUnitVault(e));
    }

    public bool ProductionIssuingAllowed() => inner.ProductionIssuingAllowed();
    public DateTime? CertificateNotAfterUtc(string environmentKey) =>
        inner.CertificateNotAfterUtc(environmentKey);
    public Application.Sales.IFiscalUnitSigner? Open(string environmentKey) => inner.Open(environmentKey);
}

/// <summary>Reporting transport over the shared device transport.</summary>
internal sealed class WindowsReportingTransport : Application.Sales.IFiscalReportingTransport
{
    private readonly Infrastructure.Fiscal.DeviceReportingTransport inner = new();

    public Task<(int Status, string Body)> SendAsync(string url, string json, string? authorization,
        CancellationToken ct) => inner.SendAsync(url, json, authorization, ct);

    public Task<Application.Sales.FiscalTransportReply> SendWithMetadataAsync(
        string url, string json, string? authorization, CancellationToken ct) =>
        inner.SendWithMetadataAsync(url, json, authorization, ct);
}

/// <summary>
/// Background redelivery of pending fiscal documents, and the attention
/// count shown by the sidebar notification bell.
/// </summary>
internal static partial class FiscalBackgroundSender
{
    internal static event Action? Changed;
    internal static event Action<IReadOnlyList<(string Level, string Message)>>? Notified;
    /// <summary>
    /// Token source for the running loop; Kick borrows its token, and Stop cancels it.
    /// </summary>
    private static CancellationTokenSource? _stop;
    /// <summary>Freshly published awareness belongs to exactly one sign-in/unit session.</summary>
    private static BellAttention? _attention;
    /// <summary>
    /// One permit; SendNowAsync waits on it to let a pass already in progress finish.
    /// </summary>
    private static readonly SemaphoreSlim Running = new(1, 1);

    private sealed record BellAttention(string UnitId, int Count);

    /// <summary>Fiscal obligations plus unresolved known/unknown operational awareness.</summary>
    internal static int CountAttention(
        int unreported,
        IEnumerable<string> activeAlertKeys)
    {
        // Example: unreported 3 and keys ["pending-1", "net-down", "net-down", "overdue-2"].
        // Distinct leaves three keys, and only "net-down" lacks an excluded prefix, so the result
        // is 3 + 1 = 4. A negative unreported counts as 0.
        var awareness = activeAlertKeys.Distinct(StringComparer.Ordinal)
            .Count(key => !key.StartsWith("pending-", StringComparison.Ordinal) &&
                          !key.StartsWith("overdue-", StringComparison.Ordinal) &&
                          !key.StartsWith("unknown-", StringComparison.Ordinal) &&
                          !key.StartsWith("rejected-", StringComparison.Ordinal));
        return Math.Max(0, unreported) + awareness;
    }

    internal static int AlertCount
    {
        get
        {
            // A snapshot from a prior login/unit is ignored.
            var attention = Volatile.Read(ref _attention);
            // After a unit change, AppSettingsCache.UnitId no longer matches and the bell reads 0
            // until a new count is published.
            return attention != null && attention.UnitId == AppSettingsCache.UnitId ? attention.Count : 0;
        }
    }

    /// <summary>
    /// Publishes the attention count for a unit.
    /// </summary>
    internal static void PublishAttention(string unitId, int count)
    {
        // The record is replaced whole, so readers on other threads see unit and count together;
        // negative counts are stored as 0.
        Volatile.Write(ref _attention, new BellAttention(unitId, Math.Max(0, count)));
        Changed?.Invoke();
    }

    // Runs a redelivery pass every minute until stopped.
    internal static void Start(SELVOBEX.POS.Licensing.Services.ILicenseService licenses)
    {
        // Remote clients never start the redelivery loop.
        if (CentralClientRuntime.IsRemote) return;
        _stop = new CancellationTokenSource();
        var ct = _stop.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // The first pass runs immediately, then each following pass runs one minute after
                // the previous one ends.
                await RunOnceAsync(licenses, ct);
                // Cancelling during the delay ends the loop instead of throwing out of the task.
                try { await Task.Delay(TimeSpan.FromMinutes(1), ct); }
                catch (OperationCanceledException) { break; }
            }
        }, ct);
    }

    internal static void Stop()
    {
        _stop?.Cancel();
        // Clearing the snapshot makes AlertCount return 0 until a unit publishes again; Changed
        // lets the bell refresh.
        Volatile.Write(ref _attention, null);
        Changed?.Invoke();
    }

    /// <summary>
    /// Fire-and-forget pass so a send requested from the UI does not wait
    /// out the next timer tick.
    /// </summary>
    internal static void Kick(SELVOBEX.POS.Licensing.Services.ILicenseService licenses)
    {
        // Uses the loop's token when Start has run, otherwise an uncancellable token; there is no
        // IsRemote check here.
        _ = Task.Run(() => RunOnceAsync(licenses, _stop?.Token ?? CancellationToken.None));
    }

    /// <summary>
    /// Awaited variant for the at-quit drain: waits up to 20s for a running
    /// pass to finish, then runs one more pass.
    /// </summary>
    internal static async Task SendNowAsync(SELVOBEX.POS.Licensing.Services.ILicenseService licenses)
    {
        if (CentralClientRuntime.IsRemote) return;
        // The permit is released as soon as it is taken, so this only waits. On a 20-second
        // timeout, the pass below still runs.
        if (await Running.WaitAsync(TimeSpan.FromSeconds(20))) Running.Release();
        // CancellationToken.None keeps a prior Stop from cutting short this final pass.
        await Task.Run(() => RunOnceAsync(licenses, CancellationToken.None));
    }
}
