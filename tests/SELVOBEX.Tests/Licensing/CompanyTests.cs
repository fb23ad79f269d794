/*
 * Covers several companies on one installation under a per-test temporary root. Catalog and Device
 * build a new object on each use, so every assertion reads state that CompanyCatalog and
 * LicenseService kept under the root rather than in memory. Trial verdicts come from
 * LicenseService with no license file. Licensed verdicts come from codes for this device, signed
 * with a generated key and judged by ActivationCodeCodec. The tests follow companies through the
 * provisional primary, recovery, archiving, replacement and reactivation, and check the slot rules
 * of CompanyLicenseService.
 */
using System.Security.Cryptography;
using SELVOBEX.POS.Licensing.Companies;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Security;
using SELVOBEX.POS.Licensing.Services;
using static SELVOBEX.POS.Licensing.Companies.CompanyLicenseService;
using PublicKey = SELVOBEX.POS.Licensing.PublicKey;

namespace SELVOBEX.Tests.Licensing;

/// <summary>Several companies on one installation: the catalogue on a temporary root and the per-company licence rules.</summary>
public class CompanyTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("selvobex-co").FullName;
    private CompanyCatalog Catalog => new(_root);
    private LicenseService Device => new(Path.Combine(_root, "license", "activation.lic"), PublicKey.Current, null, PublicKey.Retired);

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>A licence for this device for the given number of companies, signed by a key this test makes and judged by the codec.</summary>
    private static LicenseValidationResult Licensed(int companies)
    {
        // The verdict's license id is "L-" plus the limit, so Licensed(2) carries L-2, which the
        // history check later expects.
        using var rsa = RSA.Create(2048);
        var (device, now) = (DeviceFingerprint.GetCurrentDeviceId(), DateTime.UtcNow);
        var code = ActivationCodeCodec.Create(new("L-" + companies, "Test", device, now.AddMinutes(-5), now.AddDays(30), false, ["core"], CompanyLimit: companies), rsa.ExportPkcs8PrivateKeyPem());
        return ActivationCodeCodec.Validate(code, rsa.ExportSubjectPublicKeyInfoPem(), device, now);
    }

    [Fact]
    public void A_fresh_installation_reports_one_provisional_primary_until_its_database_names_it()
    {
        var provisional = Assert.Single(Catalog.Read());
        // Two separate reads give the same provisional Id even though nothing has been stored yet.
        Assert.Equal((1, false, provisional.Id), (provisional.Slot, provisional.Initialized, Catalog.Read()[0].Id));
        Assert.False(File.Exists(Path.Combine(Catalog.MetadataRoot, "companies.json")));
        // EnsurePrimary keeps the provisional Id and trims the name; MarkInitialized with a blank
        // name leaves "Shop" in place and only sets Initialized.
        var stored = Catalog.EnsurePrimary(null, " Shop ", null, false);
        Catalog.MarkInitialized(stored.Id, " ");
        Assert.Equal((provisional.Id, "Shop", true), (stored.Id, Catalog.Get(stored.Id).Name, Catalog.Get(stored.Id).Initialized));
        Assert.Equal(stored.Id, CompanyLocation.Identity(_root));
        // Once the primary is stored, a different identity for it is refused.
        Assert.Throws<InvalidDataException>(() => Catalog.EnsurePrimary(Guid.NewGuid(), "Other", null, true));
    }

    [Fact]
    public void A_primary_database_that_brings_its_own_identity_replaces_the_provisional_primary()
    {
        var identity = Guid.NewGuid();

        // On an empty installation, a given identity becomes the primary in slot 1.
        var stored = Catalog.EnsurePrimary(identity, "Shop", "Retail", true);

        Assert.Equal((identity, 1, true), (stored.Id, stored.Slot, stored.Initialized));
        Assert.Equal(identity, Assert.Single(Catalog.Read()).Id);
    }

    [Fact]
    public void A_recovered_company_is_unavailable_on_the_trial_and_archiving_keeps_its_seat()
    {
        // An empty name and activity are accepted; the recovery takes the next slot, 2, and seat
        // 2, and Resolve maps its folder back to this root and slot.
        var recovered = Catalog.RegisterRecovery(Guid.NewGuid(), "", "", archived: false);
        var (installation, slot) = CompanyLocation.Resolve(Catalog.Root(recovered));
        Assert.Equal((2, true, 2), (recovered.Slot, recovered.Recovered, recovered.LicensedSeat));
        Assert.Equal((_root, 2), (installation, slot));
        Assert.Equal(LicenseStatus.CompanyUnavailable, ForRoot(Device.GetStatus(), Catalog.Root(recovered)).Status);
        Assert.Equal(LicenseStatus.CompanyUnavailable, new CompanyLicenseService(Device, 2, false, Catalog).GetStatus().Status);
        // Archiving frees the licensed seat but keeps seat 2 reserved, and the primary itself
        // cannot be archived.
        Catalog.ArchiveOnly(recovered.Id);
        var archived = Catalog.Get(recovered.Id);
        Assert.Equal((true, null, 2), (archived.Archived, archived.LicensedSeat, archived.ReservedSeat));
        Assert.Equal(LicenseStatus.CompanyArchived, ForProfile(Licensed(2), archived).Status);
        Assert.Throws<InvalidOperationException>(() => Catalog.ArchiveOnly(Catalog.Read()[0].Id));
    }

    [Fact]
    public void The_trial_runs_only_the_primary_and_a_licence_runs_slots_up_to_its_limit()
    {
        // The trial runs only the primary slot, and not when it is marked recovered; a two-company
        // licence runs slots up to 2, and slot 51 is outside the range ForSlot accepts.
        var (trial, two) = (Device.GetStatus(), Licensed(2));
        Assert.Equal(LicenseStatus.Trial, ForSlot(trial, 1).Status);
        Assert.Equal(LicenseStatus.CompanyUnavailable, ForSlot(trial, 2).Status);
        Assert.Equal(LicenseStatus.CompanyUnavailable, ForSlot(trial, 1, recovered: true).Status);
        Assert.Equal(LicenseStatus.Valid, ForSlot(two, 2).Status);
        Assert.Equal(LicenseStatus.CompanyUnavailable, ForSlot(two, 3).Status);
        Assert.Equal((false, true, false), (CanCreate(trial, 2), CanCreate(two, 2), CanCreate(two, 3)));
        Assert.Throws<ArgumentOutOfRangeException>(() => ForSlot(two, 51));
    }

    [Fact]
    public void A_trial_may_not_trade_seats_and_a_licence_replaces_each_seat_once()
    {
        var old = Catalog.RegisterRecovery(Guid.NewGuid(), "Old", "Retail", false);
        Catalog.ArchiveOnly(old.Id);
        var (actor, two, operation) = (Guid.NewGuid(), Licensed(2), Guid.NewGuid());
        // The default backup hash is 64 characters long; a three-character one is refused with
        // ArgumentException.
        CompanyProfile Replace(Guid id, LicenseValidationResult status, Guid op, string hash = "") =>
            Catalog.Replace(id, "New shop", "Retail", status, actor, "Moved to a new branch", "backup.zip", hash == "" ? new string('a', 64) : hash, op);
        CompanyProfile Reactivate(LicenseValidationResult status) => Catalog.Reactivate(old.Id, status, actor, "Branch reopened", Guid.NewGuid());
        Assert.Throws<InvalidOperationException>(() => Replace(old.Id, Device.GetStatus(), Guid.NewGuid()));
        Assert.Throws<InvalidOperationException>(() => Reactivate(Device.GetStatus()));
        Assert.Throws<ArgumentException>(() => Replace(old.Id, two, Guid.NewGuid(), "123"));
        // The replacement takes the next free slot, 3, but inherits the old company's seat 2 and
        // starts uninitialized. Repeating it with the same operation id returns an equal profile
        // and adds no second history entry.
        var created = Replace(old.Id, two, operation);
        Assert.Equal((3, 2, false), (created.Slot, created.LicensedSeat, created.Initialized));
        Assert.Equal(created, Replace(old.Id, two, operation));
        Assert.Equal(("Replace", "L-2", 2), (Catalog.History().Single().Action, Catalog.History().Single().LicenseId, Catalog.History().Single().Seat));
        // Seat 2 can be replaced only once; with it taken, reactivation needs a three-company
        // licence and then gets seat 3.
        Assert.Throws<InvalidOperationException>(() => Replace(created.Id, two, Guid.NewGuid()));
        Assert.Throws<InvalidOperationException>(() => Reactivate(two));
        Assert.Equal(3, Reactivate(Licensed(3)).LicensedSeat);
    }
}
