/*
 * The run loop of the connected-cashier service (--cashier <profile.json>). Every five seconds it
 * ticks CashierHostSupervisor, which starts, restarts or stops the LAN cashier host from the
 * company's settings and licence, and writes the supervisor's status to the status file the desktop
 * polls. Each tick also runs CompanyBackgroundRunner (backups, closing and consistency reports,
 * Telegram delivery). The licence is the device activation of the installation judged for this
 * company. On shutdown the host is stopped and a "stopped" status is written. The supervisor also
 * sends pending tax documents through the device's unit source (the unit vault under the company
 * folder) and reporting transport, as the desktop does.
 */
using System.Net.NetworkInformation;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using SELVOBEX.POS.Infrastructure.Delivery;
using SELVOBEX.POS.Infrastructure.Fiscal;
using SELVOBEX.POS.Licensing.Companies;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Zatca;
using SELVOBEX.WebManager;

namespace SELVOBEX.WebService;

internal sealed class CashierWorker(CashierProfile profile) : BackgroundService
{
    static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    /// <summary>The Telegram Bot API, the one outside host the background jobs talk to.</summary>
    const string TelegramApi = "https://api.telegram.org/bot";

    /// <summary>The installation's activation file, judged for this company's seat.</summary>
    static ILicenseService License(string root)
    {
        var (installation, slot) = CompanyLocation.Resolve(root);
        return new CompanyLicenseService(new LicenseService(Path.Combine(installation, "license", "activation.lic"), WebWorker.ProductionKey, null, SELVOBEX.POS.Licensing.PublicKey.Retired),
            slot, false, new CompanyCatalog(installation));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var identity = profile.Identity;
        ILicenseService license;
        // A company folder the catalog does not know is reported and retried, like every other
        // failure, instead of ending the service.
        while (true)
        {
            try { license = License(profile.OwnerRoot); break; }
            catch (Exception error) when (error is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException)
            {
                Write(new CashierServiceStatus("error", error.Message, DateTime.UtcNow), identity.StatusFile);
                try { await Task.Delay(Interval, stoppingToken); } catch (OperationCanceledException) { return; }
            }
        }
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        var supervisor = new CashierHostSupervisor(profile.OwnerRoot, license, new DeviceFiscalUnitSource(license, e => new ZatcaProtectedVault(e, profile.OwnerRoot)),
            new DeviceReportingTransport(), NetworkInterface.GetIsNetworkAvailable);
        var background = new CompanyBackgroundRunner(profile.OwnerRoot, license, () => ServiceBackgroundFiles.Read(profile.OwnerRoot),
            (job, settings, ct) => SendAsync(http, job, settings, ct), (settings, ct) => BackupAsync(identity.Database, settings, ct));
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var now = DateTime.UtcNow;
                await supervisor.TickAsync(now, stoppingToken);
                Write(supervisor.Status, identity.StatusFile);
                // The background pass reports its own failures in its status file; anything that
                // escapes must not stop the cashier host.
                try { await background.TickAsync(now, stoppingToken); }
                catch (Exception) when (!stoppingToken.IsCancellationRequested) { }
                await Task.Delay(Interval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally
        {
            await supervisor.DisposeAsync();
            Write(supervisor.Status, identity.StatusFile);
        }
    }

    static void Write(CashierServiceStatus status, string file)
    {
        try { status.Write(file); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Sends one queued report chunk to the configured Telegram chat; a refusal throws and is retried.</summary>
    static async Task SendAsync(HttpClient http, ServiceDeliveryJob job, ServiceBackgroundSettings settings, CancellationToken ct)
    {
        if (job.Channel != "telegram") throw new InvalidOperationException("Unsupported delivery channel");
        using var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["chat_id"] = settings.ChatId, ["text"] = job.Text });
        using var response = await http.PostAsync(TelegramApi + settings.BotToken + "/sendMessage", content, ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Copies the database with SQLite's online backup into the backup folder, checks the copy's
    /// integrity and keeps the newest Keep copies. Returns the verified file.
    /// </summary>
    static async Task<string> BackupAsync(string database, ServiceBackgroundSettings settings, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(settings.BackupFolder)) throw new InvalidOperationException("Backup folder is not set");
        var folder = Path.GetFullPath(settings.BackupFolder);
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, $"SELVOBEX-{DateTime.UtcNow:yyyyMMdd-HHmmss}.db");
        await using (var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = database, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
        await using (var copy = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = target, Pooling = false }.ToString()))
        {
            await source.OpenAsync(ct);
            await copy.OpenAsync(ct);
            source.BackupDatabase(copy);
            await using var check = copy.CreateCommand();
            check.CommandText = "PRAGMA integrity_check";
            if (await check.ExecuteScalarAsync(ct) as string != "ok")
            {
                await copy.CloseAsync();
                File.Delete(target);
                throw new InvalidDataException("Backup copy failed its integrity check");
            }
        }
        foreach (var old in Directory.EnumerateFiles(folder, "SELVOBEX-*.db").Order(StringComparer.Ordinal).Reverse().Skip(Math.Max(1, settings.Keep)))
            File.Delete(old);
        return target;
    }
}
