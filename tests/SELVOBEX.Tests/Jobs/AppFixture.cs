using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application;
using SELVOBEX.POS.Infrastructure;
using SELVOBEX.POS.Licensing.Companies;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence;
using PublicKey = SELVOBEX.POS.Licensing.PublicKey;

namespace SELVOBEX.Tests.Jobs;

/// <summary>
/// The services joined as the desktop's App joins them (AddApplication, AddInfrastructure,
/// AddPersistence, the company licence on the device trial), on one temporary SQLite file,
/// initialized once per test class.
/// </summary>
public class AppFixture : IAsyncLifetime
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selvobex-app").FullName;
    public string DatabasePath => Path.Combine(Root, "data", "pos.db");
    public ServiceProvider Services { get; private set; } = null!;

    public virtual async Task InitializeAsync()
    {
        var services = new ServiceCollection();
        services.AddApplication();
        services.AddInfrastructure();
        services.AddPersistence(DatabasePath);
        services.AddSingleton<ILicenseService>(new CompanyLicenseService(
            new LicenseService(Path.Combine(Root, "license", "activation.lic"), PublicKey.Current, null, PublicKey.Retired),
            1, false, new CompanyCatalog(Root)));
        Services = services.BuildServiceProvider();
        await InitializeDatabaseAsync();
    }

    public async Task InitializeDatabaseAsync()
    {
        using var scope = Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IDatabaseInitializer>().InitializeAsync();
    }

    /// <summary>A fresh scope (its own PosDbContext), as one screen of the desktop would use.</summary>
    public T Get<T>() where T : notnull
    {
        var scope = Services.CreateScope();
        _scopes.Add(scope);
        return scope.ServiceProvider.GetRequiredService<T>();
    }

    private readonly List<IServiceScope> _scopes = [];

    public async Task DisposeAsync()
    {
        _scopes.ForEach(x => x.Dispose());
        await Services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, true);
    }
}
