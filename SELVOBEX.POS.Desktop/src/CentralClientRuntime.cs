/*
 * Holds the process-wide connection to the central server. Initialize builds the client from a
 * saved profile and loads its pending store, and a paired terminal also gets a one-minute
 * heartbeat. Register wires server-backed services into the container using that client, so it
 * must run after Initialize. SignedInAsync refreshes display data, the settings cache and terminal
 * designs after login, and Stop tears everything down. CentralLocalSettings wraps the server
 * settings service: three print keys live in a protected device file, every other key goes to the
 * server, and logo keys resolve through the media cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Infrastructure.Central;
using SELVOBEX.POS.Persistence;
using AppPaths = SELVOBEX.POS.Desktop.AppPaths;

namespace SELVOBEX.POS.Desktop;

internal static class CentralClientRuntime {
    internal static CentralClient? Client { get; private set; }
    internal static CentralClientProfile? Profile { get; private set; }
    internal static CentralDisplayServices? Display { get; private set; }
    internal static bool IsRemote => Client is not null;
    /// <summary>
    /// Without a client every capability counts as supported; with one, the capability must appear
    /// in the display context, and a missing context yields false.
    /// </summary>
    internal static bool Supports(string capability) => !IsRemote || Display?.Context?.Capabilities?.Contains(capability) == true;
    private static CancellationTokenSource? heartbeat;

    internal static void Initialize(CentralClientProfile profile) {
        // Initializing again first cancels the old heartbeat and disposes the old client.
        if (Client is not null) Stop();
        var root = CentralConnectionFiles.DataRoot(profile);
        var pending = new CentralDiskPendingStore(root, profile.Invitation.CompanyId, profile.TerminalId);
        // The store reads its saved entries before the client is given it.
        pending.Read();
        Client = new CentralClient(profile.Invitation, profile.TerminalId, profile.Secret,
            SELVOBEX.POS.Licensing.Security.DeviceFingerprint.GetCurrentDeviceId(), pending);
        // When the client learns the server's public key, it is written into the saved connection
        // file only if that file still describes this terminal and company and holds no key yet,
        // so an existing key is never replaced. Failures are logged, not thrown.
        Client.PublicKeyLearned += key => {
            try {
                var saved = CentralConnectionFiles.Read();
                if (saved is not null && saved.TerminalId == profile.TerminalId &&
                    saved.Invitation.CompanyId == profile.Invitation.CompanyId &&
                    saved.Invitation.PublicKeySha256 is null) {
                    CentralConnectionFiles.Save(saved with { Invitation = saved.Invitation with { PublicKeySha256 = key } });
                }
            } catch (Exception ex) { App.Log(ex); }
        };
        Profile = profile;
        Display = new CentralDisplayServices(Client, SELVOBEX.POS.Licensing.Security.DeviceFingerprint.GetCurrentDeviceId());
        AppPaths.SelectedCompanyRoot = root;
        Directory.CreateDirectory(root);
        if (profile.Paired && !App.IsVisualCheck) {
            heartbeat = new CancellationTokenSource();
            // The token and client are captured in locals, so the loop keeps using this connection
            // after Stop clears Client, and cancelling the token is what ends it.
            var token = heartbeat.Token; var connection = Client;
            _ = Task.Run(async () => {
                using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
                // Each tick calls GetLoginNamesAsync as the heartbeat and then requests an update
                // notice. Any failure other than this token's cancellation is ignored so the next
                // tick still runs. The loop exits quietly only when this token was cancelled.
                try { while (await timer.WaitForNextTickAsync(token)) try { await connection.GetLoginNamesAsync(token); CentralUpdateNotice.Request(); } catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested) {} } catch (OperationCanceledException) when (token.IsCancellationRequested) {}
            });
        }
    }

    internal static void Register(Microsoft.Extensions.DependencyInjection.IServiceCollection services) {
        // Client! assumes Initialize has run; otherwise a null client is passed on.
        CentralServiceRegistration.AddCentralServices(services, Client!);
        services.AddSingleton<ICentralServiceHooks>(_ => new CentralMediaCache(Client!, AppPaths.Root));
        // The cast of ICentralServiceHooks to CentralMediaCache holds because the registration
        // above always creates that type.
        services.AddSingleton<IApplicationSettingsService>(provider => new CentralLocalSettings(
            (IApplicationSettingsService)CentralServiceProxyFactory.Create(typeof(IApplicationSettingsService), Client!, provider.GetRequiredService<ICentralServiceHooks>()),
            provider.GetRequiredService<SELVOBEX.POS.Application.Abstractions.ICurrentUser>(),
            (CentralMediaCache)provider.GetRequiredService<ICentralServiceHooks>()));
        services.AddSingleton<SELVOBEX.POS.Licensing.Services.ILicenseService>(Display!);
        services.AddSingleton<SELVOBEX.POS.Application.Sales.IFiscalUnitSource>(Display!);
        PresentationRegistration.AddPersonalPresentation(services);
        foreach (var view in new[] { typeof(LoginWindow), typeof(PosWindow), typeof(PaymentWindow), typeof(ProductDialog), typeof(PartnerDialog), typeof(SalesHistoryWindow), typeof(ShiftWindow), typeof(ReportsWindow), typeof(FinanceWindow), typeof(BarcodePrintWindow) })
            services.AddTransient(view);
    }

    internal static async Task SignedInAsync() {
        try {
            var connection = Client;
            if (connection is not null) await connection.RecoverReminderInteractionAsync();
        } catch (Exception ex) { App.Log(ex); }
        // The display refresh and the settings cache load are not caught, so their failures reach
        // the caller, while design failures below are only logged.
        await Display!.RefreshAsync(); await AppSettingsCache.LoadAsync(AppServices.Get<IApplicationSettingsService>());
        try { await TerminalDesigns.ApplyAsync(AppServices.Get<IApplicationSettingsService>()); }
        catch (Exception ex) { App.Log(ex); }
    }

    internal static void Stop() {
        // The heartbeat is cancelled before disposal so its loop sees cancellation.
        heartbeat?.Cancel(); heartbeat?.Dispose(); heartbeat = null;
        Client?.Dispose(); Client = null; Display = null; Profile = null;
    }
}

internal sealed class CentralLocalSettings(IApplicationSettingsService remote,
    SELVOBEX.POS.Application.Abstractions.ICurrentUser user, CentralMediaCache media) : IApplicationSettingsService {
    private readonly CentralProtectedFile<Dictionary<string, string>> file = new(Path.Combine(AppPaths.Root, "device-settings.dpapi"), "SELVOBEX.central.print.v1");
    private static bool Local(string key) => key is "Print.Routes" or "POS.PrintAfterPayment" or "Print.TerminalDesignApplied";
    /// <summary>
    /// Only routes and the design flag are accepted, with no user or permission check, and values
    /// over 200000 characters are rejected.
    /// </summary>
    internal void SetFromPrimary(string key, string value) {
        if (key is not ("Print.Routes" or "Print.TerminalDesignApplied") || value.Length > 200000) throw new ArgumentException("Invalid device setting");
        file.Update(values => { values ??= []; values[key] = value; return values; });
    }
    public async Task<string> GetAsync(string key, CancellationToken cancellationToken = default) {
        // A stored value wins. Otherwise POS.PrintAfterPayment defaults to "false", and any other
        // local key gets a single cashier route serialized as JSON.
        if (Local(key)) return file.Read()?.TryGetValue(key, out var value) == true ? value
            : key == "POS.PrintAfterPayment" ? "false"
            : System.Text.Json.JsonSerializer.Serialize(new[] { new PrinterRoute("cashier", "", "ar", "80mm", "Standard", false, 1, [], "windows", "", 9100, "GENERIC", "DEFAULT", false, 0, "{}", "", "") });
        // These printer-name keys always read as empty without contacting the server.
        if (key is "Print.ReceiptPrinter" or "Print.KitchenPrinter" or "Print.ExtraPrinter") return "";
        var current = await remote.GetAsync(key, cancellationToken);
        // The server value is handed to the media cache, and a null result becomes an empty
        // string.
        if (key == "Company.LogoPath") return await media.ReadAsync("companyLogo", null, current, cancellationToken) ?? "";
        if (key == "Company.FooterLogoPath") return await media.ReadAsync("footerLogo", null, current, cancellationToken) ?? "";
        return current;
    }
    public Task SetAsync(string key, string value, Guid userId, CancellationToken cancellationToken = default) {
        if (!Local(key)) return remote.SetAsync(key, value, userId, cancellationToken);
        // Local writes require the passed userId to match the signed-in user and that user to hold
        // settings.manage; remote writes are forwarded as they are.
        if (user.UserId != userId || !user.HasPermission("settings.manage")) throw new UnauthorizedAccessException("Settings permission required");
        if (value.Length > 200000) throw new ArgumentException("Invalid device setting size");
        file.Update(values => { values ??= []; values[key] = value; return values; });
        return Task.CompletedTask;
    }
}
