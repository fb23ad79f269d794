/*
 * Guards an append-only log of sale-price changes and maps the barcode, product-model,
 * remote-catalogue and repair entities. PreparePriceChanges reads the tracked state of pending
 * changes, so it only has an effect if called before saving. It first rejects any edit or delete
 * of existing log rows. It then compares the original and current SalePrice of modified products
 * and unit options and queues one new log row per real change. The static Configure methods each
 * take the ModelBuilder and set lengths, precisions, indexes and keys for one group of entities.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Service;

namespace SELVOBEX.POS.Persistence;

public sealed partial class PosDbContext : DbContext
{
    private void PreparePriceChanges()
    {
        // سجل تغيّر الأسعار بلا مسار تعديل ولا حذف أبداً. / The price change log has no path to edit or delete.
        ChangeTracker.DetectChanges();
        // The explicit DetectChanges above makes entity states reflect direct property edits
        // before this check reads them. The check runs before any new rows are queued, so the rows
        // added below are never caught by it.
        if (ChangeTracker.Entries<SELVOBEX.POS.Domain.Catalog.ProductPriceChange>()
            .Any(x => x.State is EntityState.Modified or EntityState.Deleted))
            throw new InvalidOperationException("سجل تغيّر الأسعار لا يُعدل ولا يُحذف. / The price change log cannot be edited or deleted.");

        // Taken once, so every log row written by one save carries the same timestamp.
        var now = DateTime.UtcNow;
        var pending = new System.Collections.Generic.List<SELVOBEX.POS.Domain.Catalog.ProductPriceChange>();
        // سطر يُضاف عند تغيّر سعر بيع الصنف، بزمن الحفظ وصاحب العملية.
        foreach (var entry in ChangeTracker.Entries<SELVOBEX.POS.Domain.Catalog.Product>().Where(x => x.State == EntityState.Modified))
        {
            var price = entry.Property(x => x.SalePrice);
            // IsModified alone is not enough, because a property set back to its old value, or
            // marked by Update, still counts as modified. For example, SalePrice 10 changed to
            // 12.5 gives OldPrice 10 and NewPrice 12.5, while 10 set to 10 gives no row.
            if (price.IsModified && price.OriginalValue != price.CurrentValue)
                pending.Add(new SELVOBEX.POS.Domain.Catalog.ProductPriceChange
                {
                    ProductId = entry.Entity.Id,
                    OldPrice = price.OriginalValue,
                    NewPrice = price.CurrentValue,
                    CreatedAtUtc = now,
                    CreatedById = entry.Entity.UpdatedById
                });
        }

        // Unit-option rows also record UnitId, so a product's base price and each unit's price
        // keep separate histories. Rows from products leave UnitId unset.
        foreach (var entry in ChangeTracker.Entries<SELVOBEX.POS.Domain.Catalog.ProductUnitOption>().Where(x => x.State == EntityState.Modified))
        {
            var price = entry.Property(x => x.SalePrice);
            if (price.IsModified && price.OriginalValue != price.CurrentValue)
                pending.Add(new SELVOBEX.POS.Domain.Catalog.ProductPriceChange
                {
                    ProductId = entry.Entity.ProductId,
                    UnitId = entry.Entity.UnitId,
                    OldPrice = price.OriginalValue,
                    NewPrice = price.CurrentValue,
                    CreatedAtUtc = now,
                    CreatedById = entry.Entity.UpdatedById
                });
        }

        // AddRange marks the queued rows as Added, so they are inserted in the same save as the
        // price edits that produced them.
        if (pending.Count > 0)
            ProductPriceChanges.AddRange(pending);
    }
    public DbSet<ProductBarcode> ProductBarcodes => Set<ProductBarcode>();

    private static void ConfigureProductBarcodes(ModelBuilder model) =>
        model.Entity<ProductBarcode>(e =>
        {
            // SQLite NOCASE collation makes the unique index below ignore ASCII letter case, so
            // "ab12" and "AB12" count as the same barcode.
            e.Property(x => x.Barcode).HasMaxLength(64).UseCollation("NOCASE");
            e.Property(x => x.Note).HasMaxLength(120);
            e.HasIndex(x => x.Barcode).IsUnique();
            e.HasIndex(x => x.ProductId);
            // Restrict stops a product from being deleted while any barcode still points to it.
            e.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });

    public DbSet<ProductModel> ProductModels => Set<ProductModel>();
    public DbSet<ProductModelVariant> ProductModelVariants => Set<ProductModelVariant>();

    private static void ConfigureProductModels(ModelBuilder model)
    {
        model.Entity<ProductModel>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(160);
            e.Property(x => x.NameEn).HasMaxLength(160);
            e.Property(x => x.Sizes).HasMaxLength(1000);
            e.Property(x => x.Colors).HasMaxLength(1000);
            e.HasIndex(x => x.Name);
        });
        model.Entity<ProductModelVariant>(e =>
        {
            e.Property(x => x.Size).HasMaxLength(40);
            e.Property(x => x.Color).HasMaxLength(60);
            // A product can belong to at most one variant.
            e.HasIndex(x => x.ProductId).IsUnique();
            // A model can hold at most one variant for each size and colour pair. A second one
            // fails on save.
            e.HasIndex(x => new { x.ModelId, x.Size, x.Color }).IsUnique();
        });
    }

    public DbSet<RemoteCatalogRequest> RemoteCatalogRequests => Set<RemoteCatalogRequest>();

    private static void ConfigureRemoteCatalog(ModelBuilder model)
    {
        model.Entity<RemoteCatalogRequest>(e =>
        {
            // The same external request from one source can be stored only once. A repeated insert
            // fails on save.
            e.HasIndex(r => new { r.SourceId, r.ExternalId }).IsUnique();
            e.HasIndex(r => new { r.SourceId, r.State });
            // Links SubmitterId to User without a navigation property. Restrict blocks deleting a
            // user who submitted requests.
            e.HasOne<User>().WithMany().HasForeignKey(r => r.SubmitterId).OnDelete(DeleteBehavior.Restrict);
            e.Property(r => r.ExternalId).HasMaxLength(96);
            e.Property(r => r.SourceId).HasMaxLength(96);
            e.Property(r => r.PolicyStamp).HasMaxLength(64);
            e.Property(r => r.PayloadSha256).HasMaxLength(64);
            e.Property(r => r.PayloadJson).HasMaxLength(131072);
            e.Property(r => r.Result).HasMaxLength(4000);
            e.Property(r => r.State).HasMaxLength(16);
        });
    }

    public DbSet<RepairOrder> RepairOrders => Set<RepairOrder>();
    public DbSet<RepairOrderEvent> RepairOrderEvents => Set<RepairOrderEvent>();
    public DbSet<RepairOrderPart> RepairOrderParts => Set<RepairOrderPart>();
    public DbSet<RepairTechnician> RepairTechnicians => Set<RepairTechnician>();

    private static void ConfigureRepairs(ModelBuilder model)
    {
        model.Entity<RepairOrder>(e =>
        {
            e.Property(x => x.Number).HasMaxLength(32);
            e.Property(x => x.CustomerName).HasMaxLength(200);
            e.Property(x => x.Phone).HasMaxLength(40);
            e.Property(x => x.Device).HasMaxLength(200);
            e.Property(x => x.SerialNumber).HasMaxLength(80);
            e.Property(x => x.Problem).HasMaxLength(1000);
            e.Property(x => x.Accessories).HasMaxLength(400);
            e.Property(x => x.Condition).HasMaxLength(400);
            e.Property(x => x.Technician).HasMaxLength(120);
            e.Property(x => x.Diagnosis).HasMaxLength(1000);
            e.Property(x => x.LabourAmount).HasPrecision(18, 4);
            e.Property(x => x.CommissionPercent).HasPrecision(9, 4);
            e.Property(x => x.CommissionBase).HasMaxLength(12);
            e.Property(x => x.CommissionCancelReason).HasMaxLength(500);
            // Status is stored as its string form rather than a number, and the event table below
            // uses the same conversion.
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.EstimatedCost).HasPrecision(18, 4);
            e.Property(x => x.SalesInvoiceNumber).HasMaxLength(64);
            // رقم فريد، وحالة.
            e.HasIndex(x => x.Number).IsUnique();
            // Serves lookups by status ordered or filtered by creation time.
            e.HasIndex(x => new { x.Status, x.CreatedAtUtc });
            e.HasIndex(x => x.Phone);
            e.HasIndex(x => x.SerialNumber);
            // Serves lookups of one technician's orders by closing time, with TechnicianId as the
            // leading column.
            e.HasIndex(x => new { x.TechnicianId, x.ClosedAtUtc });
            e.HasIndex(x => x.SalesInvoiceId);
            // Indexes the self reference used to find rework orders of an earlier order.
            e.HasIndex(x => x.ReworkOfId);
        });
        model.Entity<RepairOrderEvent>(e =>
        {
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.Note).HasMaxLength(500);
            e.HasIndex(x => x.RepairOrderId);
        });
        model.Entity<RepairOrderPart>(e =>
        {
            e.Property(x => x.ProductNumber).HasMaxLength(64);
            e.Property(x => x.ProductName).HasMaxLength(300);
            e.Property(x => x.Quantity).HasPrecision(18, 4);
            e.Property(x => x.UnitPrice).HasPrecision(18, 4);
            e.HasIndex(x => x.RepairOrderId);
        });
        // قائمة الفنيين: كل مستخدم مرة واحدة، بنصيب ثابت.
        model.Entity<RepairTechnician>(e =>
        {
            e.Property(x => x.CommissionPercent).HasPrecision(9, 4);
            e.HasIndex(x => x.UserId).IsUnique();
        });
    }
}
