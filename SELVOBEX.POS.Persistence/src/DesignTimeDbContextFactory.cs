/*
 * Builds a PosDbContext for design-time tooling against a fixed local SQLite file.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace SELVOBEX.POS.Persistence;

/// Used only by `dotnet ef` tooling, never at runtime.
public sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<PosDbContext>
{
    public PosDbContext CreateDbContext(string[] args)
    {
        // The relative file name resolves against the tool's working directory, and unlike the
        // runtime setup it omits Foreign Keys=True.
        DbContextOptions<PosDbContext> options = new DbContextOptionsBuilder<PosDbContext>()
            .UseSqlite("Data Source=smcopos-design.db")
            .Options;

        return new PosDbContext(options);
    }
}
