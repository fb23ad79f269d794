using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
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
/// Phase-2 sealing on the shop's database: the unit is linked against the fake authority and
/// activated by FiscalOneStepLinking, then each simplified sale is sealed by the device's unit
/// source (DeviceFiscalUnitSource) through SalesService.
/// </summary>
[Collection(AuthorityEndpoints.Name)]
public class FiscalSealingTests(ShopFixture shop) : IClassFixture<ShopFixture>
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

    private Task<CompletedSale> SellAsync(ILicenseService licenses, IFiscalUnitSource units) =>
        new SalesService(Db(licenses), licenses, units, shop.Get<ICurrentUser>()).CompleteAsync(
            new CompleteSaleInput(null, [new SaleLineInput(shop.Product, 1m, 115m, 0m)], [new SalePaymentInput(PaymentMethod.Cash, 115m)], null), shop.Admin);

    [Fact]
    public async Task A_linked_unit_seals_simplified_sales_chained_by_counter_and_hash_with_a_verifying_signature_and_qr()
    {
        using var authority = new FakeAuthority();
        var vault = new MemoryVault(ZatcaEnvironment.Simulation);
        var trial = shop.Get<ILicenseService>();
        var licensed = new TaxVerdict(trial);
        var trialUnits = new DeviceFiscalUnitSource(trial, _ => vault);
        var units = new DeviceFiscalUnitSource(licensed, _ => vault);
        var link = ZatcaOnboardingTests.Link(vault);
        var request = new FiscalOneStepLinking.Request("simulation", "Seller Co", FakeAuthority.Vat, "Main", "Retail", "0100",
            ZatcaOnboardingTests.Address, FakeAuthority.Otp, ConfirmedFinal: true);

        // On the trial: no production issuing, and Phase 2 is not activated.
        Assert.False(trialUnits.ProductionIssuingAllowed());
        Assert.Contains("subscription", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new FiscalActivationService(Db(trial), trial, trialUnits).ActivateAsync("simulation", null, shop.Admin))).Message);

        await new FiscalOneStepLinking(Db(licensed), licensed, units).RunAsync(link, request, shop.Admin);
        Assert.True(link.UnitReady);
        Assert.Equal("Phase2", await new FiscalActivationService(Db(licensed), licensed, units).CurrentModeAsync());

        await shop.ShiftAsync();
        Assert.Contains("subscription", (await Assert.ThrowsAsync<InvalidOperationException>(() => SellAsync(trial, trialUnits))).Message);
        var first = await SellAsync(licensed, units);
        var second = await SellAsync(licensed, units);

        var documents = await shop.ReadAsync(db => db.FiscalDocuments.AsNoTracking().OrderBy(x => x.InvoiceCounter).ToListAsync());
        Assert.Equal([(first.Id, 1L), (second.Id, 2L)], documents.Select(x => (x.SalesInvoiceId, x.InvoiceCounter)));
        Assert.Equal(ZatcaXml.Genesis, documents[0].PreviousInvoiceHash);
        Assert.Equal(documents[0].InvoiceHash, documents[1].PreviousInvoiceHash);
        using var identity = link.UnitIdentity();
        Assert.Equal(authority.Production!.RawData, identity.Certificate.RawData);
        foreach (var document in documents)
        {
            Assert.Equal((TaxInvoiceType.Simplified, FiscalSubmissionState.PendingReporting), (document.InvoiceType, document.State));
            var envelope = ZatcaXml.ReadEnvelope(document.SignedXml!, FakeAuthority.Vat);
            Assert.Equal((document.InvoiceCounter, document.PreviousInvoiceHash, document.InvoiceHash, false),
                (envelope.Icv, envelope.Pih, envelope.Hash, envelope.Standard));
            ZatcaXml.VerifySignature(envelope, identity.Certificate);
            var qr = ZatcaXml.ReadQr(document.QrPayload);
            string Tag(int tag) => Encoding.UTF8.GetString(qr[tag]);
            Assert.Equal(("Seller Co", FakeAuthority.Vat, envelope.Hash), (Tag(1), Tag(2), Tag(6)));
            Assert.Equal((115m, 15m), (decimal.Parse(Tag(4), CultureInfo.InvariantCulture), decimal.Parse(Tag(5), CultureInfo.InvariantCulture)));
        }
    }
}
