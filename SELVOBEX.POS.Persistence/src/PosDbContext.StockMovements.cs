/*
 * Checks newly added inventory movements against each creator's assigned warehouse, querying users
 * once per distinct creator. It also classifies a movement by its reference type into a stock
 * cause, which selects the counter-account and bilingual description. SettlementScope lowers a
 * shared settlement counter on the context.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Inventory;
using System;
using System.Linq;

namespace SELVOBEX.POS.Persistence;

public sealed partial class PosDbContext : DbContext
{
    private void EnforceEmployeeWarehouseWrites()
    {
        // Only added movements that have a creator are checked; modified, deleted or creator-less
        // ones pass.
        var adjustments = ChangeTracker.Entries<InventoryMovement>()
            .Where(x => x.State == EntityState.Added && x.Entity.CreatedById.HasValue)
            .Select(x => x.Entity)
            .ToArray();
        foreach (Guid actor in adjustments.Select(x => x.CreatedById!.Value).Distinct())
        {
            // A null result fails the Guid pattern, so that creator is not restricted; a movement
            // with no posting warehouse counts as Warehouse.MainId.
            if (Users.AsNoTracking().Where(x => x.Id == actor).Select(x => x.WarehouseId)
                .SingleOrDefault() is Guid warehouse
                && adjustments.Any(x => x.CreatedById == actor && (x.PostingWarehouseId ?? Warehouse.MainId) != warehouse))
            {
                throw new UnauthorizedAccessException("حركة المخزون خارج المستودع المسند للموظف / Stock movement is outside the employee warehouse");
            }
        }
    }

    #region Stock postings
    private sealed class SettlementScope(PosDbContext db) : IDisposable
    {
        private bool _done;
        public void Dispose()
        {
            // Repeated disposal must not decrement _settlement again.
            if (_done)
            {
                return;
            }

            _done = true;
            db._settlement--;
        }
    }

    /// <summary>
    /// Any other reference type, including null, is treated as Differences.
    /// </summary>
    private static StockCause CauseFor(InventoryMovement movement) => movement.ReferenceType switch
    {
        "SalesInvoice" or "SalesCreditNote" => StockCause.Sales,
        "PurchaseInvoice" or "PurchaseReturn" => StockCause.Purchases,
        "Product" => StockCause.Opening,
        _ => StockCause.Differences,
    };

    /// <summary>
    /// The default arm covers Differences and any other cause value.
    /// </summary>
    private static Guid CounterpartFor(StockCause cause) => cause switch
    {
        StockCause.Sales => PerpetualInventory.CostOfSalesAccountId,
        StockCause.Purchases => Guid.Empty,
        StockCause.Opening => PerpetualInventory.OpeningAccountId,
        _ => PerpetualInventory.DifferencesAccountId,
    };

    /// <summary>
    /// Texts keep the Arabic / English form used elsewhere in this context.
    /// </summary>
    private static string DescriptionFor(StockCause cause) => cause switch
    {
        StockCause.Sales => "تكلفة البضاعة المباعة / Cost of goods sold",
        StockCause.Purchases => "إدخال المشتريات للمخزون / Purchases into inventory",
        StockCause.Opening => "رصيد مخزون افتتاحي / Opening stock",
        _ => "فروقات جرد وتسوية المخزون / Stock count and adjustment differences",
    };
    #endregion
}
