/*
 * Copies products and customers from one shop into another installation. The ShopFixture is the
 * source, and each test gets its own new target through a private AppFixture with one owner
 * account created on it. Stage takes a copy of the source file with SQLite's online backup. Both
 * tests follow the same order of calls: preview the staged file, then import it with the hash the
 * preview returned.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.Tests.Jobs;

/// <summary>
/// Data transfer from another shop's database: the shop (ShopFixture) is the source, staged as the
/// transfer window stages a .db file, and a second new installation is the target.
/// </summary>
public class DataTransferTests(ShopFixture source) : IClassFixture<ShopFixture>, IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance of this class for each test, so every test starts from an empty
    /// target.
    /// </summary>
    private readonly AppFixture _target = new();
    private Guid _owner;

    public async Task InitializeAsync()
    {
        await _target.InitializeAsync();
        await new InitialAdminSetup(_target.Get<PosDbContext>(), _target.Get<IPasswordHasher>()).CompleteAsync("Other owner", "other", "5678");
        _owner = await _target.Get<PosDbContext>().Users.Where(x => x.UserName == "other").Select(x => x.Id).SingleAsync();
    }

    public Task DisposeAsync() => _target.DisposeAsync();

    /// <summary>A single-file copy of the source database by SQLite's online backup.</summary>
    private string Stage()
    {
        var staged = Path.Combine(_target.Root, "source-" + Guid.NewGuid().ToString("N") + ".db");
        // The source is opened read-only and without pooling, so both connections let go of their
        // files when they are disposed.
        using var from = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = source.DatabasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        using var to = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = staged, Pooling = false }.ToString());
        from.Open(); to.Open();
        from.BackupDatabase(to);
        DatabaseJournal.SingleFile(to);
        return staged;
    }

    [Fact]
    public async Task The_import_copies_products_and_customers_once()
    {
        var staged = Stage();
        var selection = new DataTransferSelection(Products: true, Customers: true, Suppliers: false);
        // The preview returns the counts and the SHA-256 that the import must be given back.
        var preview = await _target.Get<IDataTransfer>().PreviewAsync(staged, selection, _owner);

        var first = await _target.Get<IDataTransfer>().ImportAsync(staged, preview.Sha256, selection, _owner);
        // A second import of the same file with the same hash copies nothing and returns zero
        // counts.
        var again = await _target.Get<IDataTransfer>().ImportAsync(staged, preview.Sha256, selection, _owner);

        Assert.Equal((preview.Products, preview.Customers), (first.Products, first.Customers));
        Assert.Equal((0, 0), (again.Products, again.Customers));
        // The target began with no products, so its count after the import equals the preview.
        Assert.Equal(preview.Products, await _target.Get<PosDbContext>().Products.CountAsync());
    }

    [Fact]
    public async Task The_preview_counts_the_source_refuses_a_changed_file_and_its_own_database()
    {
        // Ensures the source has at least one customer before staging.
        await source.Get<IPartnerService>().SaveCustomerAsync(new PartnerInput(null, null, "Ali Transfer", "0500000000", null, null, "Riyadh",
            0m, 0m, null, true, null, null, null, null, null, null, null, null, null), source.Admin);
        var staged = Stage();
        var selection = new DataTransferSelection(Products: true, Customers: true, Suppliers: false);

        var preview = await _target.Get<IDataTransfer>().PreviewAsync(staged, selection, _owner);

        Assert.Equal(await source.ReadAsync(db => db.Products.CountAsync(x => !x.IsDeleted)), preview.Products);
        Assert.Equal(await source.ReadAsync(db => db.Customers.CountAsync(x => !x.IsDeleted)), preview.Customers);
        Assert.True(preview.Products >= 1 && preview.Customers >= 1);
        // A hash that differs from the preview's is refused as invalid data.
        await Assert.ThrowsAsync<InvalidDataException>(() => _target.Get<IDataTransfer>().ImportAsync(staged, new string('0', 64), selection, _owner));
        // The source previewing a copy of its own database is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => source.Get<IDataTransfer>().PreviewAsync(staged, selection, source.Admin));
        // Neither refused attempt leaves a transfer batch record on the target.
        Assert.Equal(0, await _target.Get<PosDbContext>().DataTransferBatches.CountAsync());
    }
}
