/*
 * Registers the price-change log, keeping old and new prices to four decimal places.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Persistence;

public sealed partial class PosDbContext
{
    /// <summary>
    /// سجل تغيير السعر السياقي: لماذا تغير السعر ومن غيره ومتى
    /// (اللقطة في SalesInvoiceLine تبقى العقد البيعي المقفل، هذا يضيف السياق)
    /// </summary>
    public DbSet<ProductPriceChange> ProductPriceChanges => Set<ProductPriceChange>();

    private static void ConfigureProductPriceChanges(ModelBuilder model) =>
        model.Entity<ProductPriceChange>(e =>
        {
            e.Property(x => x.OldPrice).HasPrecision(18, 4);
            e.Property(x => x.NewPrice).HasPrecision(18, 4);
            // The composite index leads with CreatedAtUtc to serve scans by time across all
            // products. The separate ProductId index serves a single product's history.
            e.HasIndex(x => new { x.CreatedAtUtc, x.ProductId });
            e.HasIndex(x => x.ProductId);
        });
}
