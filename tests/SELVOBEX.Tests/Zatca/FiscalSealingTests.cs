using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Infrastructure.Fiscal;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
using SELVOBEX.POS.Zatca;
using SELVOBEX.Tests.Jobs;

namespace SELVOBEX.Tests.Zatca;

/// <summary>
/// The e-invoicing job against the stand-in authority: the unit is linked step by step as the
/// linking window does it (CSR and OTP, compliance certificate, sample checks, production
/// certificate), phase 2 is switched on by FiscalActivationService as the window's last step does,
/// each sale is sealed by the device's unit source (DeviceFiscalUnitSource) through SalesService and
/// sent by FiscalDispatcher over the device's reporting transport, as the desktop and the service do.
/// </summary>
[Collection(AuthorityEndpoints.Name)]
public class FiscalSealingTests(ShopFixture shop, LocalAuthority authority) : IClassFixture<ShopFixture>
{
    /// <summary>The verdict a signed code with "tax" gives: the test begins behind the licence check.</summary>
    private sealed class TaxVerdict(ILicenseService device) : ILicenseService
    {
        public string DeviceId => device.DeviceId;
        public LicenseValidationResult GetStatus() => new(LicenseStatus.Valid, "",
            new LicenseDocument("T", "Test", device.DeviceId, DateTime.UtcNow, DateTime.UtcNow.AddDays(30), false, ["core", "tax"]));
        public LicenseValidationResult Activate(string activationCode) => device.Activate(activationCode);
    }

    /// <summary>A context whose own commercial check reads the given licence service, as the desktop's context reads its own.</summary>
    private PosDbContext Db(ILicenseService licenses) => new(shop.Get<DbContextOptions<PosDbContext>>(), licenses);

    private Task<CompletedSale> SellAsync(ILicenseService licenses, IFiscalUnitSource units, Guid? customer = null, TaxInvoiceType type = TaxInvoiceType.Simplified) =>
        new SalesService(Db(licenses), licenses, units, shop.Get<ICurrentUser>()).CompleteAsync(new CompleteSaleInput(customer,
            [new SaleLineInput(shop.Product, 1m, 115m, 0m)], [new SalePaymentInput(PaymentMethod.Cash, 115m)], null, InvoiceType: type), shop.Admin);

    [Fact]
    public async Task A_linked_unit_switched_to_phase_2_has_its_simplified_sale_reported_and_its_standard_sale_cleared()
    {
        var vault = new MemoryVault(ZatcaEnvironment.Simulation);
        var trial = shop.Get<ILicenseService>();
        var licensed = new TaxVerdict(trial);
        var trialUnits = new DeviceFiscalUnitSource(trial, _ => vault);
        var units = new DeviceFiscalUnitSource(licensed, _ => vault);
        var link = ZatcaOnboardingTests.Link(vault);

        link.Prepare(ZatcaOnboardingTests.Profile(LocalAuthority.Vat));
        await link.ObtainComplianceAsync(authority.Portal.NewOtp(LocalAuthority.Vat));
        link.PrepareSamples(ZatcaOnboardingTests.Address);
        await link.RunChecksAsync();
        await link.RequestFinalAsync();
        Assert.True(link.UnitReady);

        // On the trial: Phase 2 is not switched on.
        Assert.Contains("subscription", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new FiscalActivationService(Db(trial), trial, trialUnits).ActivateAsync("simulation", null, shop.Admin))).Message);
        var activation = new FiscalActivationService(Db(licensed), licensed, units);
        await activation.SyncCompanyFromUnitAsync("simulation", shop.Admin);
        await activation.ActivateAsync("simulation", null, shop.Admin);
        Assert.Equal("Phase2", await activation.CurrentModeAsync());

        await shop.ShiftAsync();
        Assert.Contains("subscription", (await Assert.ThrowsAsync<InvalidOperationException>(() => SellAsync(trial, trialUnits))).Message);
        var buyer = await shop.Get<IPartnerService>().SaveCustomerAsync(new PartnerInput(null, null, "Buyer Co", null, "311111111100003", "1010020000",
            "Riyadh", 0m, 0m, null, true, "Street", "1234", "District", "Riyadh", "12345", "SA", null, null, null), shop.Admin);
        var simplified = await SellAsync(licensed, units);
        var standard = await SellAsync(licensed, units, buyer, TaxInvoiceType.Standard);

        Assert.Equal(2, await new FiscalDispatcher(Db(licensed), units, new DeviceReportingTransport(), () => true)
            .SendPendingAsync(link.PreparedProfile()!.UnitId));
        var documents = await shop.ReadAsync(db => db.FiscalDocuments.AsNoTracking().OrderBy(x => x.InvoiceCounter).ToListAsync());
        Assert.Equal([(simplified.Id, 1L, FiscalSubmissionState.Reported), (standard.Id, 2L, FiscalSubmissionState.Cleared)],
            documents.Select(x => (x.SalesInvoiceId, x.InvoiceCounter, x.State)));
        Assert.NotNull(documents[1].AuthorityXml);
        var qr = ZatcaXml.ReadQr(documents[0].QrPayload);
        string Tag(int tag) => Encoding.UTF8.GetString(qr[tag]);
        Assert.Equal(("Seller Co", LocalAuthority.Vat, 115m, 15m), (Tag(1), Tag(2),
            decimal.Parse(Tag(4), CultureInfo.InvariantCulture), decimal.Parse(Tag(5), CultureInfo.InvariantCulture)));
    }
}
