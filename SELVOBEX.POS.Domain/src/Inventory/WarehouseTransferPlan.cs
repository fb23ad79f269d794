/*
 * Plans a stock transfer in memory without changing the ledger it starts from. A
 * WarehouseStockLedger is built from validated positions, one per warehouse and product. Plan
 * applies each request in order to a working copy of those balances and records a paired source
 * and target movement for it. It then builds a new ledger from the copy and checks that each
 * requested product's total is unchanged. The result holds the original ledger, the new one and
 * the movements.
 */
using System.Collections.ObjectModel;

namespace SELVOBEX.POS.Domain.Inventory;

public sealed record WarehouseStockPosition(Guid WarehouseId, Guid ProductId, decimal Quantity);

public sealed record WarehouseTransferRequest(
    Guid ProductId,
    Guid FromWarehouseId,
    Guid ToWarehouseId,
    decimal BaseQuantity);

public sealed record WarehouseTransferMovement(
    Guid TransferId,
    Guid ProductId,
    Guid WarehouseId,
    decimal Change,
    decimal Before,
    decimal After);

public sealed record WarehouseTransferPlan(
    WarehouseStockLedger Before,
    WarehouseStockLedger After,
    IReadOnlyList<WarehouseTransferMovement> Movements);

public sealed class WarehouseStockLedger
{
    /// <summary>
    /// Keyed by warehouse and product and built in the constructor, which rejects duplicate keys,
    /// so each pair has exactly one balance.
    /// </summary>
    private readonly IReadOnlyDictionary<(Guid WarehouseId, Guid ProductId), decimal> _balances;

    public IReadOnlyList<WarehouseStockPosition> Positions { get; }

    public WarehouseStockLedger(IEnumerable<WarehouseStockPosition> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);

        // The sequence is materialized once, so it is enumerated a single time and the same array
        // backs both the dictionary and Positions.
        var values = positions.ToArray();
        var balances = new Dictionary<(Guid WarehouseId, Guid ProductId), decimal>();

        foreach (var position in values)
        {
            if (position is null)
            {
                throw new ArgumentException("رصيد مستودع فارغ / Null warehouse balance");
            }

            if (position.WarehouseId == Guid.Empty || position.ProductId == Guid.Empty)
            {
                throw new ArgumentException("المستودع والصنف مطلوبان / Warehouse and product are required");
            }

            RequirePrecision(position.Quantity);
            if (!balances.TryAdd((position.WarehouseId, position.ProductId), position.Quantity))
            {
                throw new ArgumentException("رصيد الصنف والمستودع مكرر / Duplicate warehouse product balance");
            }
        }

        _balances = new ReadOnlyDictionary<(Guid WarehouseId, Guid ProductId), decimal>(balances);
        Positions = Array.AsReadOnly(values);
    }

    /// <summary>
    /// Returns zero for a pair that has no position.
    /// </summary>
    public decimal Quantity(Guid warehouseId, Guid productId) =>
        _balances.GetValueOrDefault((warehouseId, productId));

    /// <summary>
    /// Sums over Positions, so a product absent from the ledger totals zero.
    /// </summary>
    public decimal Total(Guid productId)
    {
        return Positions
            .Where(x => x.ProductId == productId)
            .Sum(x => x.Quantity);
    }

    public WarehouseTransferPlan Plan(
        Guid transferId,
        IReadOnlyList<WarehouseTransferRequest> requests,
        bool allowNegative = false)
    {
        ArgumentNullException.ThrowIfNull(requests);
        if (transferId == Guid.Empty || requests.Count == 0)
        {
            throw new ArgumentException("مرجع التحويل وأصنافه مطلوبان / Transfer reference and items are required");
        }

        // Requests act on this working copy in order, so a later line sees the balances left by an
        // earlier one. Example: the source holds 10 and there are two lines of 6 each; the second
        // line sees 4 and, unless negatives are allowed, throws.
        var changes = _balances.ToDictionary(x => x.Key, x => x.Value);
        var movements = new List<WarehouseTransferMovement>();

        foreach (var request in requests)
        {
            if (request is null)
            {
                throw new ArgumentException("سطر تحويل فارغ / Null transfer item");
            }

            if (request.ProductId == Guid.Empty
                || request.FromWarehouseId == Guid.Empty
                || request.ToWarehouseId == Guid.Empty
                || request.FromWarehouseId == request.ToWarehouseId)
            {
                throw new ArgumentException("حدد صنفًا ومستودعين مختلفين / Select an item and two distinct warehouses");
            }

            RequirePrecision(request.BaseQuantity);
            if (request.BaseQuantity <= 0)
            {
                throw new ArgumentException("كمية التحويل يجب أن تكون موجبة / Transfer quantity must be positive");
            }

            var source = (request.FromWarehouseId, request.ProductId);
            var target = (request.ToWarehouseId, request.ProductId);
            // Missing pairs start at zero, so a target warehouse with no prior position gains one
            // in the new ledger.
            var sourceBefore = changes.GetValueOrDefault(source);
            var targetBefore = changes.GetValueOrDefault(target);
            var sourceAfter = sourceBefore - request.BaseQuantity;
            var targetAfter = targetBefore + request.BaseQuantity;

            // With allowNegative the source may go below zero; the new ledger accepts negative
            // positions because its constructor checks only precision, not sign.
            if (sourceAfter < 0 && !allowNegative)
            {
                throw new InvalidOperationException("رصيد المستودع المصدر لا يكفي / Source warehouse has insufficient stock");
            }

            changes[source] = sourceAfter;
            changes[target] = targetAfter;
            movements.Add(new WarehouseTransferMovement(
                transferId,
                request.ProductId,
                request.FromWarehouseId,
                -request.BaseQuantity,
                sourceBefore,
                sourceAfter));
            movements.Add(new WarehouseTransferMovement(
                transferId,
                request.ProductId,
                request.ToWarehouseId,
                request.BaseQuantity,
                targetBefore,
                targetAfter));
        }

        // Rebuilding the ledger runs the constructor's checks again on every position, including
        // pairs the requests did not touch.
        var after = new WarehouseStockLedger(changes.Select(x =>
            new WarehouseStockPosition(x.Key.WarehouseId, x.Key.ProductId, x.Value)));
        // Compares each requested product's total in this ledger and in the new one, and throws if
        // they differ.
        foreach (var productId in requests.Select(x => x.ProductId).Distinct())
        {
            if (Total(productId) != after.Total(productId))
            {
                throw new InvalidOperationException("التحويل لا يوازن إجمالي الصنف / Transfer does not conserve total product stock");
            }
        }

        // Movements come in source-then-target pairs, in request order.
        return new WarehouseTransferPlan(this, after, movements.AsReadOnly());
    }

    private static void RequirePrecision(decimal value)
    {
        // Rejects more than four decimals: 1.2345 rounds to itself and passes, while 1.23456
        // rounds to 1.2346 and fails. Trailing zeros such as 1.50000 still compare equal after
        // rounding and pass.
        if (decimal.Round(value, 4) != value)
        {
            throw new ArgumentException("الكمية بحد أقصى أربع خانات عشرية / Quantity supports at most four decimal places");
        }
    }
}
