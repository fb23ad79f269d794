/*
 * Checks the pending tracked changes and throws InvalidOperationException at the first rule that
 * fails. PrepareSerialIntegrity runs DetectChanges and rejects edits or deletes of purchase return
 * records and serial events. It then checks that each changed serial keeps its identity,
 * normalizes to its stored number and has an added event, and it freezes serialized sale and
 * purchase lines. Last, it gathers every product touched by serials, products, balances or
 * movements and checks its per-warehouse quantities against its in-store serials. It does nothing
 * while Initializing is set.
 */
using SELVOBEX.POS.Domain.Catalog;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Persistence;

public sealed partial class PosDbContext : DbContext
{
    void PrepareSerialIntegrity()
    {
        if (Initializing) return;
        // DetectChanges is needed so that entry states and IsModified flags reflect property edits
        // made since the last scan, because every check below reads them.
        ChangeTracker.DetectChanges();
        if (ChangeTracker.Entries<PurchaseReturnRecord>().Any(x => x.State == EntityState.Modified || x.State == EntityState.Deleted))
            throw new InvalidOperationException("مستند مرتجع الشراء الصادر لا يعدل أو يحذف / Issued purchase return is immutable");
        var serialChanges = ChangeTracker.Entries<ProductSerial>().Where(x => x.State is EntityState.Added or EntityState.Modified or EntityState.Deleted).ToArray();
        // All event entries are kept, not only added ones, so the immutability check and the
        // per-serial event lookup use one snapshot.
        var serialEvents = ChangeTracker.Entries<ProductSerialEvent>().ToArray();
        if (serialEvents.Any(x => x.State is EntityState.Modified or EntityState.Deleted))
            throw new InvalidOperationException("سجل حركة الأجهزة محفوظ ولا يعدل أو يحذف / Serial movement history is immutable");
        foreach (var entry in serialChanges)
        {
            if (entry.State == EntityState.Deleted) throw new InvalidOperationException("لا تحذف سجل الجهاز؛ استخدم حركة إرجاع أو تسوية / Serial records cannot be deleted");
            if (entry.State == EntityState.Modified && (entry.Property(x => x.ProductId).IsModified || entry.Property(x => x.Number).IsModified || entry.Property(x => x.NormalizedNumber).IsModified))
                throw new InvalidOperationException("هوية الجهاز المسجلة لا تعدل / Registered device identity is immutable");
            // This applies to added and modified serials alike: Number is normalized again with
            // SerialNumber.Normalize and must equal the stored NormalizedNumber exactly.
            if (SerialNumber.Normalize(entry.Entity.Number) != entry.Entity.NormalizedNumber) throw new InvalidOperationException("تطبيع الرقم التسلسلي غير مطابق / Serial normalization mismatch");
            // A modified serial needs a new event only when its State or WarehouseId changed, and
            // other edits pass here. An added serial always needs one.
            if (entry.State != EntityState.Added && !entry.Property(x => x.State).IsModified && !entry.Property(x => x.WarehouseId).IsModified) continue;
            // The event is matched by its SerialId equal to the serial's Id, so both must already
            // carry the same key value at this point.
            if (!serialEvents.Any(x => x.State == EntityState.Added && x.Entity.SerialId == entry.Entity.Id))
                throw new InvalidOperationException("حركة الجهاز تحتاج سجل تتبع / Serial state requires a movement event");
        }
        foreach (var entry in ChangeTracker.Entries<SalesInvoiceLine>().Where(x => x.State is EntityState.Modified or EntityState.Deleted))
        {
            // A line counts as serialized when its original SerialNumbersJson was non-null, so
            // lines without serials stay editable. For a serialized line, deleting it or changing
            // any of the five listed properties throws, while a change to any other property
            // passes.
            if (entry.OriginalValues.GetValue<string?>(nameof(SalesInvoiceLine.SerialNumbersJson)) is not null &&
                (entry.State == EntityState.Deleted || new[] { nameof(SalesInvoiceLine.Quantity), nameof(SalesInvoiceLine.ProductId), nameof(SalesInvoiceLine.WarehouseId), nameof(SalesInvoiceLine.UnitSnapshotJson), nameof(SalesInvoiceLine.SerialNumbersJson) }.Any(p => entry.Property(p).IsModified)))
                throw new InvalidOperationException("كمية وهوية أجهزة فاتورة البيع تثبت؛ استخدم المرتجع / Use a return for issued serialized sale lines");
        }
        foreach (var entry in ChangeTracker.Entries<PurchaseInvoiceLine>().Where(x => x.State is EntityState.Modified or EntityState.Deleted))
        {
            if (entry.OriginalValues.GetValue<string?>(nameof(PurchaseInvoiceLine.SerialNumbersJson)) is not null &&
                (entry.State == EntityState.Deleted || new[] { nameof(PurchaseInvoiceLine.Quantity), nameof(PurchaseInvoiceLine.ProductId), nameof(PurchaseInvoiceLine.WarehouseId), nameof(PurchaseInvoiceLine.UnitSnapshotJson), nameof(PurchaseInvoiceLine.SerialNumbersJson) }.Any(p => entry.Property(p).IsModified)))
                throw new InvalidOperationException("استخدم مرتجعًا لأجهزة فاتورة المشتريات / Use a return for serialized purchase lines");
        }
        // The products to check come from changed serials, serial-tracking products that were
        // added or modified, products whose TracksSerialNumbers flag changed, added or modified
        // balances, and added movements of either kind. Distinct makes sure each product is
        // checked only once.
        foreach (var id in serialChanges.Select(x => x.Entity.ProductId)
            .Concat(ChangeTracker.Entries<Product>().Where(x => (x.Entity.TracksSerialNumbers && x.State is EntityState.Modified or EntityState.Added) || (x.State == EntityState.Modified && x.Property(p => p.TracksSerialNumbers).IsModified)).Select(x => x.Entity.Id))
            .Concat(ChangeTracker.Entries<WarehouseBalance>().Where(x => x.State is EntityState.Added or EntityState.Modified).Select(x => x.Entity.ProductId))
            .Concat(ChangeTracker.Entries<WarehouseMovement>().Where(x => x.State == EntityState.Added).Select(x => x.Entity.ProductId))
            .Concat(ChangeTracker.Entries<InventoryMovement>().Where(x => x.State == EntityState.Added).Select(x => x.Entity.ProductId))
            .Distinct().ToArray())
        {
            // The tracked instance is used first so that its unsaved edits are seen, and the
            // database is the fallback. Single throws if no row has this id.
            var product = Products.Local.SingleOrDefault(x => x.Id == id) ?? Products.Single(x => x.Id == id);
            // Skips products that don't track serials and had no serial or tracking-flag change.
            if (!product.TracksSerialNumbers && !serialChanges.Any(x => x.Entity.ProductId == id) && !Entry(product).Property(x => x.TracksSerialNumbers).IsModified) continue;
            // Stored in-store serials are merged with every tracked local serial of the product.
            // DistinctBy drops duplicates by Id, and the second State filter drops local serials
            // whose tracked state is no longer AvailableInStore.
            var known = ProductSerials.Where(x => x.ProductId == id && x.State == ProductSerialState.Available).ToList().Concat(ProductSerials.Local.Where(x => x.ProductId == id)).DistinctBy(x => x.Id).Where(x => x.State == ProductSerialState.Available).ToArray();
            // Turning tracking off is rejected while any in-store serial remains.
            if (!product.TracksSerialNumbers) { if (known.Length > 0) throw new InvalidOperationException("للصنف أجهزة مسجلة؛ لا يوقف التتبع قبل تسوية حركتها / Registered devices still require tracking"); continue; }
            if (Entry(product).State == EntityState.Modified && Entry(product).Property(x => x.UnitId).IsModified)
                throw new InvalidOperationException("الوحدة الأساسية لصنف الأجهزة ثابتة / Device base unit is immutable");
            if (product.IsScaleProduct) throw new InvalidOperationException("الصنف الميزاني لا يتتبع أجهزة فردية / Scale items cannot use device serials");
            // Quantities are first read from the database without tracking. Tracked local rows
            // then overwrite them, so that pending balance changes win.
            var positions = WarehouseBalances.AsNoTracking().Where(x => x.ProductId == id).ToDictionary(x => x.WarehouseId, x => x.Quantity);
            foreach (var row in WarehouseBalances.Local.Where(x => x.ProductId == id)) positions[row.WarehouseId] = row.Quantity;
            foreach (var position in positions)
            {
                // Each warehouse quantity must be a non-negative whole number and at least its
                // count of in-store serials. For example, 3 with 4 serials throws, 2.5 throws, and
                // 5 with 3 serials passes.
                if (position.Value < 0 || position.Value != decimal.Truncate(position.Value) || known.Count(x => x.WarehouseId == position.Key) > position.Value)
                    throw new InvalidOperationException("الحركة تكسر تطابق رصيد الأجهزة والأرقام في المستودع / Movement would break device/serial stock consistency");
            }
            // Every in-store serial's warehouse must have a balance row for this product, even one
            // whose quantity is zero.
            if (known.Any(x => !positions.ContainsKey(x.WarehouseId))) throw new InvalidOperationException("الرقم مسجل في مستودع دون رصيد / Registered device has no warehouse stock");
        }
    }
    public DbSet<ProductSerial> ProductSerials => Set<ProductSerial>();
    public DbSet<ProductSerialEvent> ProductSerialEvents => Set<ProductSerialEvent>();public DbSet<PurchaseReturnRecord> PurchaseReturnRecords => Set<PurchaseReturnRecord>();
}
