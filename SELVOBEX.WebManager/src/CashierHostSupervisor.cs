/*
 * Drives one LAN cashier host and a background fiscal send from repeated TickAsync calls. Each
 * tick checks the company database, its workstation options and the licence, then stops, starts or
 * restarts the host and records a Status snapshot. Failures become an error status instead of
 * escaping, except cancellation of the caller's token. Separately, at most once per FiscalInterval
 * and never while a previous pass is unfinished, a detached task sends pending invoices when
 * fiscal mode is Phase2. DisposeAsync cancels that pass, stops the host and waits for the task.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.WebManager;

/// <summary>
/// Starts, stops, and restarts the LAN endpoint according to the Main workstation's database settings.
/// </summary>
public sealed class CashierHostSupervisor(
    string root, ILicenseService license, IFiscalUnitSource? units, IFiscalReportingTransport? transport, Func<bool> online, Func<System.Security.Cryptography.X509Certificates.X509Certificate2>? certificate = null, bool loopbackOnly = false, string? database = null) : IAsyncDisposable
{
    /// <summary>
    /// Minimum period between fiscal dispatch passes.
    /// </summary>
    public static readonly TimeSpan FiscalInterval = TimeSpan.FromMinutes(1);

    readonly string root = root;
    /// <summary>
    /// Without an explicit path, the database is the one CashierServiceIdentity derives from root.
    /// </summary>
    readonly string database = database ?? CashierServiceIdentity.ForRoot(root).Database;
    readonly ILicenseService license = license;
    readonly IFiscalUnitSource? units = units;
    readonly IFiscalReportingTransport? transport = transport;
    readonly Func<bool> online = online;
    readonly Func<System.Security.Cryptography.X509Certificates.X509Certificate2>? certificate = certificate;
    readonly bool loopbackOnly = loopbackOnly;
    CentralCashierHost? host;
    CentralCashierOptions? running;
    /// <summary>
    /// MinValue makes the first tick start a fiscal pass at once.
    /// </summary>
    DateTime nextFiscal = DateTime.MinValue;
    Task? fiscalTask;
    CancellationTokenSource? fiscalStop;

    public CashierServiceStatus Status { get; private set; } = new("stopped", null, DateTime.UtcNow);
    public bool Hosting => host is not null;

    /// <summary>
    /// Each call builds a fresh unpooled context that the caller disposes, so no connection
    /// outlives its use.
    /// </summary>
    PosDbContext Open() => new(
        new DbContextOptionsBuilder<PosDbContext>().UseSqlite($"Data Source={database};Foreign Keys=True;Pooling=False").Options, license);

    /// <summary>Runs on the worker cadence; cheap while stopped and idempotent while running.</summary>
    public async Task TickAsync(DateTime now, CancellationToken ct)
    {
        try
        {
            await HostAsync(now, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception error)
        {
            // With a host up, the error is attached to the existing running status, keeping its
            // port and certificate fields; with no host it becomes a plain error status.
            Status = host is null
                ? new("error", Describe(error), now)
                : Status with { At = now, Error = Describe(error) };
        }

        // Example: a pass started at 10:00:30 sets the next due time to 10:01:30. If that pass is
        // still running at 10:01:30, nextFiscal stays unchanged, so a new pass starts on the first
        // tick after it completes.
        if (now >= nextFiscal && (fiscalTask is null || fiscalTask.IsCompleted))
        {
            nextFiscal = now + FiscalInterval;
            // Replacing the token must not cancel anything queued; only disposal does.
            fiscalStop?.Dispose();
            // Linked to the tick's token, so the caller's cancellation stops the pass as well as
            // DisposeAsync.
            fiscalStop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var token = fiscalStop.Token;
            // All exceptions are swallowed inside, so fiscalTask never faults, DisposeAsync can
            // await it without throwing, and the next interval simply tries again.
            fiscalTask = Task.Run(async () =>
            {
                try { await SendFiscalAsync(token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
                catch (Exception) { }
            }, CancellationToken.None);
        }
    }

    /// <summary>
    /// Each refusing check stops any running host before setting its status, so a listener never
    /// survives a missing database, disabled options or a lost licence.
    /// </summary>
    async Task HostAsync(DateTime now, CancellationToken ct)
    {
        if (!System.IO.File.Exists(database))
        {
            await StopHostAsync();
            Status = new("disabled", "قاعدة المنشأة غير موجودة / Company database is missing", now);
            return;
        }
        CentralCashierOptions options;
        // The context is disposed before the host starts; the host receives the database path, not
        // this context.
        await using (var db = Open())
        {
            var administration = new WorkstationAdministration(db, license);
            options = await administration.OptionsAsync(ct);
        }
        if (!options.Enabled)
        {
            await StopHostAsync();
            Status = new("disabled", null, now);
            return;
        }
        if (!CentralFeaturePolicy.Allows(license.GetStatus(), true))
        {
            await StopHostAsync();
            Status = new("unlicensed", "ميزة الكاشيرات غير متاحة في الترخيص الحالي / Central cashier entitlement unavailable", now);
            return;
        }

        // A host is restarted when the options differ from those it was started with, or when less
        // than RenewBefore remains before its certificate's expiry.
        if (host is not null && (options != running || host.CertificateNotAfterUtc - now < CentralCertificateVault.RenewBefore))
        {
            // Changed options or a certificate nearing expiry restart the listener.
            await StopHostAsync();
        }
        if (host is null)
        {
            try
            {
                host = await CentralCashierHost.StartAsync(
                    database, options, license, certificate ?? (() => CentralCertificateVault.LoadForHost(root, DateTimeOffset.UtcNow)), units, ct, loopbackOnly);
                // running is recorded only after a successful start, so a failed start leaves both
                // fields null and the next tick retries.
                running = options;
            }
            catch (CentralHostBusyException)
            {
                // Both service and Main-workstation software may wake: one listener owns the port,
                // and the other retries on later ticks.
                Status = new("standby", null, now, options.Port);
                return;
            }
        }
        Status = new("running", null, now, options.Port, host.CertificateSha256, host.PublicKeySha256, host.CertificateNotAfterUtc);
    }

    async Task SendFiscalAsync(CancellationToken ct)
    {
        if (units is null || transport is null || !System.IO.File.Exists(database))
        {
            return;
        }
        await using var db = Open();
        var settings = await db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Fiscal.Mode" || x.Key == "Fiscal.UnitId")
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        // Any mode other than exactly Phase2, including a missing key, skips sending.
        if (settings.GetValueOrDefault("Fiscal.Mode") != "Phase2")
        {
            return;
        }
        var unitId = settings.GetValueOrDefault("Fiscal.UnitId");
        // A missing or empty unit id skips sending.
        if (unitId is { Length: > 0 })
        {
            await new FiscalDispatcher(db, units, transport, online, null).SendPendingAsync(unitId, 200, ct);
        }
    }

    static string Describe(Exception error)
    {
        // Licence, database-permission, and certificate failures recur every tick until the remedy
        // lands, so the persistent banner carries the actionable bilingual sentence rather than
        // only the raw exception message each path produced on its own.
        if (error is System.Security.Cryptography.CryptographicException)
        {
            return "تعذر فتح شهادة الاتصال أو خزنة الضريبة بحساب الخدمة؛ أعد تجهيز الخدمة من البرنامج / The service account cannot open the connection certificate or tax vault; prepare the service again";
        }
        if (error is UnauthorizedAccessException)
        {
            // Messages already containing the " / " bilingual separator pass through unchanged.
            return error.Message.Contains(" / ", StringComparison.Ordinal) ? error.Message
                : "صلاحيات ملفات البيانات لا تسمح للخدمة؛ أعد تجهيزها من البرنامج / Data folder permissions do not allow the service; prepare it again";
        }
        // Other exceptions show their own message, cut to its first 500 characters.
        return error.Message.Length > 500 ? error.Message[..500] : error.Message;
    }

    async Task StopHostAsync()
    {
        var stopped = host;
        // Fields are cleared before disposal, so even if disposal throws the supervisor counts as
        // stopped and the next tick starts fresh.
        host = null;
        running = null;
        if (stopped is not null)
        {
            await stopped.DisposeAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets a running fiscal pass end while the host shuts down.
        fiscalStop?.Cancel();
        await StopHostAsync();
        if (fiscalTask is not null)
        {
            await fiscalTask;
        }
        // Disposed only after the task finishes, because the pass still holds its token until
        // then.
        fiscalStop?.Dispose();
        Status = new("stopped", null, DateTime.UtcNow);
    }
}
