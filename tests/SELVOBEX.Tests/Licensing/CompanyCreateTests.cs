/*
 * Judges CompanyCatalog.Create in a per-test temporary root against two kinds of verdict: the
 * trial that a LicenseService reports with no license file, and Valid results built directly with
 * a chosen CompanyLimit. A new catalogue reading the file back shows what Create stored.
 */
using SELVOBEX.POS.Licensing.Companies;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Services;
using PublicKey = SELVOBEX.POS.Licensing.PublicKey;

namespace SELVOBEX.Tests.Licensing;

/// <summary>The settings page's "Create independent database": CompanyCatalog.Create under the licence verdict.</summary>
public class CompanyCreateTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selvobex-company").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// These verdicts are neither signed nor validated; only the company limit changes between
    /// calls.
    /// </summary>
    private static LicenseValidationResult Licensed(int companies) => new(LicenseStatus.Valid, "",
        new LicenseDocument("L-2", "Test", "device", DateTime.UtcNow, DateTime.UtcNow.AddDays(30), false, ["core"], CompanyLimit: companies));

    [Fact]
    public void The_device_trial_cannot_create_a_company()
    {
        var trial = new LicenseService(Path.Combine(_dir, "license", "activation.lic"), PublicKey.Current, null, PublicKey.Retired).GetStatus();
        var catalog = new CompanyCatalog(_dir);

        Assert.Equal(LicenseStatus.Trial, trial.Status);
        Assert.Throws<InvalidOperationException>(() => catalog.Create("Second shop", "Shop", trial));
        // The one entry left is the provisional primary, and no catalogue file is written.
        Assert.Single(catalog.Read());
        Assert.False(File.Exists(Path.Combine(catalog.MetadataRoot, "companies.json")));
    }

    [Fact]
    public void A_licence_for_two_companies_adds_slot_2_and_refuses_a_third()
    {
        var catalog = new CompanyCatalog(_dir);
        var status = Licensed(2);

        // The padded name is stored trimmed.
        var created = catalog.Create("  Second shop ", "Restaurant", status);

        Assert.Equal(2, created.Slot);
        Assert.Equal(2, created.LicensedSeat);
        Assert.Equal("Second shop", created.Name);
        Assert.Equal("Restaurant", created.Activity);
        Assert.False(created.Initialized);
        // Each created company gets its own folder, named by its Id in N format, under the
        // installation's companies folder.
        Assert.Equal(Path.Combine(catalog.InstallationRoot, "companies", created.Id.ToString("N")), catalog.Root(created));
        // Read back from the file by a fresh catalogue, as the login picker does.
        Assert.Equal([1, 2], new CompanyCatalog(_dir).Read().Select(x => x.Slot));
        Assert.Equal(LicenseStatus.Valid, CompanyLicenseService.ForProfile(status, catalog.Get(created.Id)).Status);

        // With slots 1 and 2 taken, a limit of 2 refuses a third company, while the same request
        // under a limit of 3 gets slot 3.
        Assert.Throws<InvalidOperationException>(() => catalog.Create("Third shop", "Shop", status));
        Assert.Equal(2, catalog.Read().Count);
        Assert.Equal(3, catalog.Create("Third shop", "Shop", Licensed(3)).Slot);
    }
}
