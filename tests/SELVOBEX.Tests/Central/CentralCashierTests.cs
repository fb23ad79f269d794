using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Infrastructure.Central;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
using SELVOBEX.Tests.Jobs;
using SELVOBEX.WebManager;

namespace SELVOBEX.Tests.Central;

/// <summary>
/// Connected cashiers: the primary's /central host on a loopback port over the shop's database,
/// started as the desktop starts it (primary mode saved, then CentralCashierHost.StartAsync), and
/// a remote cashier's CentralClient pinned to the invitation's certificate.
/// </summary>
public class CentralCashierTests(ShopFixture shop) : IClassFixture<ShopFixture>
{
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private readonly int _port = FreePort();

    /// <summary>
    /// The device's licence service with the verdict a signed code listing "central" and two
    /// terminals gives: the test begins behind the licence check.
    /// </summary>
    private sealed class CentralVerdict(ILicenseService device) : ILicenseService
    {
        public string DeviceId => device.DeviceId;
        public LicenseValidationResult GetStatus() => new(LicenseStatus.Valid, "",
            new LicenseDocument("T", "Test", device.DeviceId, DateTime.UtcNow, DateTime.UtcNow.AddDays(30), false, ["core", "central"], TerminalLimit: 2));
        public LicenseValidationResult Activate(string activationCode) => device.Activate(activationCode);
    }

    /// <summary>The cashier's pending-write store, kept in memory.</summary>
    private sealed class MemoryPending : ICentralPendingStore
    {
        private CentralPendingOperation? _saved;
        public CentralPendingOperation? Read() => _saved;
        public void Save(CentralPendingOperation operation) => _saved = operation;
        public void Clear(Guid expected) => _saved = _saved?.Request.RequestId == expected ? null : _saved;
    }

    /// <summary>Primary mode saved as the settings window saves it (ConfigureAsync by the signed-in owner).</summary>
    private async Task<CentralCashierOptions> PrimaryModeAsync(ILicenseService license) =>
        await new WorkstationAdministration(shop.Get<PosDbContext>(), license).ConfigureAsync(true, _port, "Main", "Main branch", shop.Admin);

    private static CentralClient Cashier(CentralConnectionInvitation invitation, Guid? terminal = null) => new(invitation, terminal ?? Guid.NewGuid(),
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(), "D2-" + Guid.NewGuid().ToString("N").ToUpperInvariant(), new MemoryPending());

    private static X509Certificate2 NoCertificate() => throw new InvalidOperationException("no certificate is loaded on the trial");

    [Fact]
    public async Task On_the_device_trial_primary_mode_the_host_and_the_service_supervisor_refuse()
    {
        var trial = shop.Get<ILicenseService>();

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => PrimaryModeAsync(trial));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => CentralCashierHost.StartAsync(shop.DatabasePath,
            new CentralCashierOptions(true, _port, Guid.NewGuid(), Guid.NewGuid()), trial, NoCertificate, loopbackOnly: true));

        // Primary mode saved under a licence that later ends: the service's supervisor starts nothing.
        await PrimaryModeAsync(new CentralVerdict(trial));
        await using var supervisor = new CashierHostSupervisor(shop.Root, trial, null, null, () => false,
            NoCertificate, loopbackOnly: true, database: shop.DatabasePath);
        await supervisor.TickAsync(DateTime.UtcNow, CancellationToken.None);
        Assert.Equal("unlicensed", supervisor.Status.State);
        Assert.False(supervisor.Hosting);
    }

    [Fact]
    public async Task Behind_a_central_licence_a_cashier_pairs_signs_in_reads_and_sells_on_its_drawer()
    {
        var license = new CentralVerdict(shop.Get<ILicenseService>());
        var options = await PrimaryModeAsync(license);
        var pfx = CentralCertificateVault.Create(DateTimeOffset.UtcNow);
        await using var host = (await CentralCashierHost.StartAsync(shop.DatabasePath, options, license,
            () => CentralCertificateVault.Serving(pfx), loopbackOnly: true))!;
        var branch = (await new WorkstationAdministration(shop.Get<PosDbContext>(), license).TerminalsAsync()).Single(x => x.IsPrimary).BranchId;
        var invitation = await host.CreateInvitationAsync(shop.Admin, branch, "Till 2", $"https://127.0.0.1:{_port}/");
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        using var cashier = new CentralClient(invitation, Guid.NewGuid(), secret, "D2-" + secret[..32].ToUpperInvariant(), new MemoryPending());

        var paired = await cashier.PairAsync(invitation.Code);
        Assert.Equal(options.CompanyId, paired.CompanyId);
        Assert.Equal("Till 2", paired.TerminalName);
        Assert.Contains(ShopFixture.User, await cashier.GetLoginNamesAsync());
        Assert.Equal(403, (await Assert.ThrowsAsync<CentralConnectionException>(() => cashier.LoginAsync(ShopFixture.User, "wrong"))).Status);
        Assert.Null(cashier.Session);
        var reply = await cashier.LoginAsync(ShopFixture.User, ShopFixture.Password);
        Assert.Equal(shop.Admin, reply.Session!.UserId);

        var read = typeof(ILookupService).GetMethod(nameof(ILookupService.GetCategoriesAsync))!;
        var categories = (IReadOnlyList<LookupItem>)(await cashier.InvokeAsync(typeof(ILookupService), read, []))!;
        Assert.Contains(categories, x => x.NameEn == "Drinks");

        // A sale before a shift is open is refused and not applied; the till then opens its shift
        // on the cash drawer pairing gave it, as the shift window picks it, and the same sale
        // lands in the primary's database.
        var sales = (ISalesService)CentralServiceProxyFactory.Create(typeof(ISalesService), cashier);
        var sale = new CompleteSaleInput(null, [new SaleLineInput(shop.Product, 1m, 115m, 0m)], [new SalePaymentInput(PaymentMethod.Cash, 115m)], null, RequestId: Guid.NewGuid());
        Assert.Equal("notApplied", (await Assert.ThrowsAsync<CentralConnectionException>(() => sales.CompleteAsync(sale, shop.Admin))).Code);
        var drawer = (await ((IFinanceService)CentralServiceProxyFactory.Create(typeof(IFinanceService), cashier)).GetAccountsAsync())
            .Single(x => x.IsActive && x.Type == AccountType.Cash);
        var shifts = (IShiftService)CentralServiceProxyFactory.Create(typeof(IShiftService), cashier);
        var shift = await shifts.OpenAsync(shop.Admin, drawer.Id, 100m, "");
        Assert.Equal(115m, (await sales.CompleteAsync(sale, shop.Admin)).GrandTotal);
        Assert.Equal(drawer.Id, await shop.ReadAsync(db => db.SalesInvoices.Where(x => x.Id == sale.RequestId)
            .Select(x => db.CashShifts.Single(s => s.Id == x.CashShiftId).AccountId).SingleAsync()));
        // The till's shift list holds the shift it opened.
        Assert.Contains(await shifts.GetRecentAsync(50), x => x.Id == shift.Id);

        // A client without the modern read-schema header gets the display context in the legacy shape.
        using var legacy = new HttpClient(new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = delegate { return true; } } });
        using var display = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(invitation.Endpoint), "/central/display"));
        display.Headers.Add("X-SELVOBEX-Company", options.CompanyId.ToString()); display.Headers.Add("X-SELVOBEX-Terminal", paired.TerminalId.ToString());
        display.Headers.Add("X-SELVOBEX-Secret", secret); display.Headers.Add("X-SELVOBEX-Device", "D2-" + secret[..32].ToUpperInvariant());
        display.Headers.Authorization = new("Bearer", reply.Session.Token);
        var context = await (await legacy.SendAsync(display)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<CentralDisplayContext>(CentralRpc.Json);
        Assert.Equal("Valid", context!.Entitlement.Status);
        await cashier.LogoutAsync();
        Assert.Null(cashier.Session);

        // Refused: the used code does not pair a second device, an unpaired device is told to pair,
        // and a client pinned to another certificate does not connect at all.
        using var stranger = Cashier(invitation);
        Assert.Equal(403, (await Assert.ThrowsAsync<CentralConnectionException>(() => stranger.PairAsync(invitation.Code))).Status);
        Assert.Equal("pairing", (await Assert.ThrowsAsync<CentralConnectionException>(() => stranger.GetLoginNamesAsync())).Code);
        var other = CentralCertificateVault.Public(CentralCertificateVault.Create(DateTimeOffset.UtcNow));
        using var impostor = Cashier(invitation with { CertificateSha256 = CentralPairingInvitations.CertificateSha256(other),
            PublicKeySha256 = CentralPairingInvitations.PublicKeySha256(other) }, paired.TerminalId);
        await Assert.ThrowsAsync<HttpRequestException>(() => impostor.GetLoginNamesAsync());
    }
}
