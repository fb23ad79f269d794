/*
 * Maps the append-only cost history and checks it before a save. PrepareInventoryCostAudit rejects
 * any edit or deletion of an existing event. It then adds one event for each new product, and for
 * each product whose Cost changed, unless the same save already adds an event for that product.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Inventory;

namespace SELVOBEX.POS.Persistence;

public sealed partial class PosDbContext
{
    /// <summary>
    /// سجل التكلفة المالي: الرقابة بالكميات تبقى في StockAdjustment،
    /// أما هذا الجدول فيسجل لماذا تغيرت قيمة الصنف في دفتر التكاليف.
    /// </summary>
    public DbSet<InventoryCostEvent> InventoryCostEvents => Set<InventoryCostEvent>();

    private static void ConfigureInventoryCosts(ModelBuilder model)
    {
        model.Entity<InventoryCostEvent>(entity =>
        {
            entity.HasOne<Product>()
                .WithMany()
                .HasForeignKey(x => x.ProductId)
                .OnDelete(DeleteBehavior.Cascade);

            entity.HasIndex(x => new { x.ProductId, x.PostedAtUtc });
            // Sequence must be unique per product, and the automatic events take the product's
            // highest stored Sequence plus one.
            entity.HasIndex(x => new { x.ProductId, x.Sequence }).IsUnique();
            entity.HasIndex(x => new { x.ProductId, x.Kind });
            entity.HasIndex(x => new { x.ReferenceType, x.ReferenceId });

            entity.Property(x => x.ReferenceType).HasMaxLength(64);
            entity.Property(x => x.Reason).HasMaxLength(500);
            // Quantities keep twelve decimal places, and costs and values keep ten, both within 28
            // total digits.
            foreach (var name in new[] { nameof(InventoryCostEvent.QuantityBefore), nameof(InventoryCostEvent.QuantityAfter) })
            {
                entity.Property<decimal>(name).HasPrecision(28, 12);
            }
            foreach (var name in new[]
            {
                nameof(InventoryCostEvent.CostBefore),
                nameof(InventoryCostEvent.CostAfter),
                nameof(InventoryCostEvent.ValueBefore),
                nameof(InventoryCostEvent.ValueAfter),
                nameof(InventoryCostEvent.InventoryValueChange),
                nameof(InventoryCostEvent.RealizedCostVariance)
            })
            {
                entity.Property<decimal>(name).HasPrecision(28, 10);
            }
        });
    }

    /// <summary>
    /// يمنع تعديل سجل التكلفة أو حذفه، ويضيف حدث تكلفة لكل صنف جديد
    /// أو صنف تغيرت تكلفته ما لم يُضف له حدث صريح في نفس الحفظ.
    /// </summary>
    private void PrepareInventoryCostAudit()
    {
        // When Initializing is true, the whole audit is skipped, so neither the append-only check
        // nor the automatic events run.
        if (Initializing) return;
        // Any tracked event in the Modified or Deleted state fails the whole save, so a correction
        // must be recorded as a new event.
        if (ChangeTracker.Entries<InventoryCostEvent>().Any(x =>
            x.State is EntityState.Deleted or EntityState.Modified))
            throw new InvalidOperationException(
                "سجل التكلفة يحفظ أصله؛ أضف تسوية جديدة / Cost history is append-only");

        // Only creation or a change to Cost qualifies, so a product whose quantity alone changes
        // gets no event here. ToArray takes a snapshot, so adding events inside the loop does not
        // alter what is being enumerated.
        var costChanged = ChangeTracker.Entries<Product>()
            .Where(x => x.State == EntityState.Added ||
                        (x.State == EntityState.Modified && x.Property(p => p.Cost).IsModified))
            .ToArray();
        // الأصناف التي أُضيف لها حدث تكلفة صراحة لا يُكرر لها السجل.
        var explicitCostEvents = ChangeTracker.Entries<InventoryCostEvent>()
            .Where(x => x.State == EntityState.Added)
            .Select(x => x.Entity.ProductId)
            .ToHashSet();

        foreach (var entry in costChanged)
        {
            var product = entry.Entity;
            if (explicitCostEvents.Contains(product.Id)) continue;

            var isCreate = entry.State == EntityState.Added;
            // New products start from zero quantity and zero cost, while existing ones use the
            // values loaded before this save. For example, 10 units at cost 4 re-costed to 5 give
            // ValueBefore 40, ValueAfter 50 and InventoryValueChange 10, before
            // InventoryAverageCost.Round is applied.
            var quantityBefore = isCreate
                ? decimal.Zero
                : entry.OriginalValues.GetValue<decimal>(nameof(Product.CurrentQuantity));
            var costBefore = isCreate
                ? decimal.Zero
                : entry.OriginalValues.GetValue<decimal>(nameof(Product.Cost));
            var valueBefore = InventoryAverageCost.Round(quantityBefore * costBefore);
            var valueAfter = InventoryAverageCost.Round(product.CurrentQuantity * product.Cost);

            // Sequence reads only stored events: with events 1 to 3 saved it becomes 4, and with
            // none the null maximum falls back to 1. ProvisionalOpening is true only for a new
            // product with stock but zero cost, for example 5 units at cost 0.
            InventoryCostEvents.Add(new InventoryCostEvent
            {
                ProductId = product.Id,
                Sequence = isCreate ? 1 : InventoryCostEvents
                    .Where(x => x.ProductId == product.Id)
                    .Max(x => (long?)x.Sequence) + 1 ?? 1,
                Kind = isCreate
                    ? InventoryCostEventKind.Opening
                    : InventoryCostEventKind.UnclassifiedCostChange,
                QuantityBefore = quantityBefore,
                QuantityAfter = product.CurrentQuantity,
                CostBefore = costBefore,
                CostAfter = product.Cost,
                ValueBefore = valueBefore,
                ValueAfter = valueAfter,
                InventoryValueChange = valueAfter - valueBefore,
                ReferenceType = nameof(Product),
                ReferenceId = product.Id,
                ProvisionalOpening = isCreate &&
                    product.CurrentQuantity != decimal.Zero &&
                    product.Cost == decimal.Zero,
                Reason = isCreate
                    ? "رصيد افتتاحي لصنف جديد / New product opening"
                    : "تغيير تكلفة يحتاج مراجعة / Unclassified cost change",
                CreatedById = product.UpdatedById ?? product.CreatedById
            });
        }
    }
}
