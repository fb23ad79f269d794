/*
 * Before a save, each newly added inventory movement becomes a warehouse movement, and
 * per-warehouse balance rows are rewritten to sum to the item's quantity. PrepareWarehousePostings
 * gathers added movements and new or re-quantified products, then checks stored balances against
 * stored quantity. It applies each product's movements in the order OrderStockMovements returns,
 * which links them by before and after balances into one chain. Any inconsistency throws before
 * balances or movement rows are staged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Inventory;

namespace SELVOBEX.POS.Persistence;

public sealed partial class PosDbContext : DbContext
{
    /// <summary>Posts stock drafts as one ordered ledger chain.</summary>
    private void PrepareWarehousePostings()
    {
        InventoryMovement[] movements = ChangeTracker.Entries<InventoryMovement>()
            .Where(x => x.State == EntityState.Added).Select(x => x.Entity).ToArray();
        // Because && binds tighter than ||, every added product is included, but a modified one
        // only when CurrentQuantity itself changed.
        var productEntries = ChangeTracker.Entries<Product>()
            .Where(x => x.State == EntityState.Added || x.State == EntityState.Modified
                && x.Property(p => p.CurrentQuantity).IsModified)
            .ToDictionary(x => x.Entity.Id);
        // Products touched only through a movement are checked too, taken from the local cache or
        // loaded; Single throws if none exists.
        foreach (Guid productId in movements.Select(x => x.ProductId).Distinct())
        {
            if (!productEntries.ContainsKey(productId))
            {
                Product product = Products.Local.SingleOrDefault(x => x.Id == productId)
                    ?? Products.Single(x => x.Id == productId);
                productEntries[productId] = Entry(product);
            }
        }

        var balanceUpdates = new List<WarehouseBalance>();
        var warehouseMovementDrafts = new List<WarehouseMovement>();
        foreach (EntityEntry<Product> productEntry in productEntries.Values)
        {
            Product product = productEntry.Entity;
            InventoryMovement[] productMovements = movements.Where(x => x.ProductId == product.Id).ToArray();
            // Read untracked, so these are the stored pre-save balances, keyed by warehouse.
            var balances = WarehouseBalances.AsNoTracking()
                .Where(x => x.ProductId == product.Id).ToArray()
                .ToDictionary(x => x.WarehouseId, x => x.Quantity);
            bool created = productEntry.State == EntityState.Added;
            // An existing product starts from its stored quantity, which the stored balances must
            // already sum to.
            decimal start = created ? 0m : Products.AsNoTracking().Where(x => x.Id == product.Id)
                .Select(x => x.CurrentQuantity).Single();
            if (balances.Values.Sum() != start)
            {
                throw new InvalidOperationException("رصيد المستودعات لا يطابق رصيد الصنف؛ لم يحفظ أي تغيير / Warehouse stock differs from item stock; nothing was saved");
            }
            // A new product with no movement puts its whole quantity in its opening warehouse,
            // else Warehouse.MainId, with a snapshot row only when non-zero.
            if (created && productMovements.Length == 0)
            {
                Guid w = product.OpeningWarehouseId ?? Warehouse.MainId;
                balances[w] = product.CurrentQuantity;
                if (product.CurrentQuantity != 0m)
                {
                    warehouseMovementDrafts.Add(new WarehouseMovement { WarehouseId = w, ProductId = product.Id,
                        QuantityChange = product.CurrentQuantity, BalanceBefore = 0m, BalanceAfter = product.CurrentQuantity,
                        ReferenceType = "ProductOpeningSnapshot", CreatedById = product.CreatedById });
                }
                start = product.CurrentQuantity;
            }
            foreach (InventoryMovement movement in OrderStockMovements(productMovements, start))
            {
                // An inventory movement may be posted once, whether the earlier warehouse movement
                // is pending here or stored.
                if (WarehouseMovements.Local.Any(x => x.InventoryMovementId == movement.Id)
                    || WarehouseMovements.AsNoTracking().Any(x => x.InventoryMovementId == movement.Id))
                {
                    throw new InvalidOperationException("حركة المخزون مرتبطة بمستودع من قبل / Stock movement was already posted");
                }
                Guid warehouse = movement.PostingWarehouseId ?? Warehouse.MainId;
                if (warehouse == Guid.Empty || !Warehouses.AsNoTracking().Any(x => x.Id == warehouse))
                {
                    throw new InvalidOperationException("مستودع الحركة غير موجود / Movement warehouse is missing");
                }
                decimal current = balances.GetValueOrDefault(warehouse);
                // Despite its name, old is the balance after the change, e.g. current 4 with
                // change -6 gives -2.
                decimal old = current + movement.QuantityChange;
                // A warehouse shortfall throws only while the item total stays non-negative and
                // negatives aren't allowed: -2 above with BalanceAfter 3 throws.
                if (movement.QuantityChange < 0m && old < 0m && movement.BalanceAfter >= 0m
                    && !movement.AllowNegativeWarehouseStock)
                {
                    throw new InvalidOperationException("رصيد المستودع المحدد لا يكفي / Selected warehouse has insufficient stock");
                }
                balances[warehouse] = old; start = movement.BalanceAfter;
                warehouseMovementDrafts.Add(new WarehouseMovement { WarehouseId = warehouse, ProductId = product.Id,
                    QuantityChange = movement.QuantityChange, BalanceBefore = current, BalanceAfter = old,
                    InventoryMovementId = movement.Id, ReferenceType = movement.ReferenceType,
                    CreatedById = movement.CreatedById });
            }
            // An existing product whose quantity went from 10 to 12 with no movement still has
            // start 10 and throws.
            if (start != product.CurrentQuantity || balances.Values.Sum() != product.CurrentQuantity)
            {
                throw new InvalidOperationException("كل تغيير في رصيد صنف موجود يتطلب حركة مخزون متزنة / Every existing stock change requires a matching inventory movement");
            }
            // Every product keeps at least one balance row.
            if (balances.Count == 0) balances.Add(product.OpeningWarehouseId ?? Warehouse.MainId, 0m);
            foreach (var pair in balances)
            {
                balanceUpdates.Add(new WarehouseBalance
                {
                    WarehouseId = pair.Key, ProductId = product.Id, Quantity = pair.Value
                });
            }
        }

        // Applied only after every product passed, so a failure stages nothing.
        foreach (WarehouseBalance update in balanceUpdates)
        {
            WarehouseBalance? tracked = WarehouseBalances.Local.SingleOrDefault(x =>
                x.WarehouseId == update.WarehouseId && x.ProductId == update.ProductId);
            // A tracked row is updated in place; attaching a second instance with its key would
            // conflict.
            if (tracked is not null)
            {
                tracked.Quantity = update.Quantity;
                Entry(tracked).Property(x => x.Quantity).IsModified = true;
            }
            else if (WarehouseBalances.AsNoTracking().Any(x =>
                x.WarehouseId == update.WarehouseId && x.ProductId == update.ProductId))
            {
                // Marking only Quantity modified updates that column without loading the row.
                WarehouseBalances.Attach(update);
                Entry(update).Property(x => x.Quantity).IsModified = true;
            }
            else WarehouseBalances.Add(update);
        }
        // These drafts carry warehouse-level before and after balances, not the item-level ones.
        WarehouseMovements.AddRange(warehouseMovementDrafts);
    }

    /// <summary>
    /// Each movement is an edge from BalanceBefore to BalanceAfter; the result is a path from start
    /// using every edge once.
    /// </summary>
    private static IReadOnlyList<InventoryMovement> OrderStockMovements(
        InventoryMovement[] rows, decimal start)
    {
        if (rows.Any(x => x.BalanceBefore + x.QuantityChange != x.BalanceAfter)) throw BadChain();
        // Edges leaving the same balance are taken earliest first.
        var queues = rows.GroupBy(x => x.BalanceBefore)
            .ToDictionary(x => x.Key, x => new Queue<InventoryMovement>(x.OrderBy(m => m.MovementDateUtc)));
        // Follow an unused edge while one leaves the top state, else pop and record the edge that
        // reached it: start 10, A 10→7, B 7→12 records B, then A.
        var stack = new Stack<(decimal State, InventoryMovement? Edge)>();
        stack.Push((start, null));
        var ordered = new List<InventoryMovement>();
        while (stack.Count > 0)
        {
            var current = stack.Peek();
            if (queues.TryGetValue(current.State, out var nextRows) && nextRows.TryDequeue(out var next))
                stack.Push((next.BalanceAfter, next));
            else
            {
                stack.Pop();
                if (current.Edge is not null) ordered.Add(current.Edge);
            }
        }
        // Reversing yields A, B.
        ordered.Reverse();
        decimal balance = start;
        // Fewer than rows means some movement was unreachable from start, e.g. one starting at 50
        // with no chain reaching 50.
        if (ordered.Count != rows.Length) throw BadChain();
        foreach (InventoryMovement movement in ordered)
        {
            // Continuity is rechecked over the final order.
            if (movement.BalanceBefore != balance) throw BadChain();
            balance = movement.BalanceAfter;
        }
        return ordered;
        InvalidOperationException BadChain() =>
            new("تسلسل حركة المخزون غير متزن / Inventory movement chain is inconsistent");
    }
}
