/*
 * Computes the weighted average unit cost after a stock receipt or a value correction. Both paths
 * round to ten decimal places, with midpoints rounded away from zero. Both then call Change, which
 * derives the before and after values and the realized variance. The variance is the value moved
 * in that the new quantity times the new cost does not account for.
 */
using System;

namespace SELVOBEX.POS.Domain.Catalog;

public static class InventoryAverageCost
{
    public const int Precision = 10;

    public static decimal Round(decimal value)
    {
        return decimal.Round(value, Precision, MidpointRounding.AwayFromZero);
    }

    public static AverageCostChange Receive(decimal quantity, decimal cost, decimal receivedQuantity, decimal inventoryCost)
    {
        if (cost < 0 || receivedQuantity <= 0 || inventoryCost < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(inventoryCost), "Invalid inventory receipt cost or quantity");
        }

        inventoryCost = Round(inventoryCost);
        var after = quantity + receivedQuantity;
        var beforeValue = Round(quantity * cost);
        // Here inventoryCost is the total cost of the received lot. For example, 10 on hand at 2
        // plus 5 received for 20 gives (20+20)/15 = 2.6666666667. With negative stock, the old
        // cost is kept if stock stays negative. Otherwise the cost becomes the lot's unit cost, so
        // -3 on hand plus 5 received for 20 gives 4.
        var afterCost = quantity >= 0
            ? Round((beforeValue + inventoryCost) / after)
            : after < 0 ? cost : Round(inventoryCost / receivedQuantity);
        return Change(quantity, cost, after, afterCost, inventoryCost);
    }

    public static AverageCostChange Correct(decimal quantity, decimal cost, decimal quantityChange, decimal inventoryValueChange)
    {
        if (cost < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(cost));
        }

        inventoryValueChange = Round(inventoryValueChange);
        var after = quantity + quantityChange;
        var afterValue = Round(Round(quantity * cost) + inventoryValueChange);
        // When stock ends at zero or below, the old cost is kept. A negative total value gives a
        // cost of zero.
        var afterCost = after > 0 ? Round(Math.Max(0, afterValue) / after) : cost;
        return Change(quantity, cost, after, afterCost, inventoryValueChange);
    }

    private static AverageCostChange Change(decimal quantity, decimal cost, decimal after, decimal afterCost, decimal valueChange)
    {
        var beforeValue = Round(quantity * cost);
        var afterValue = Round(after * afterCost);
        // In the -3 plus 5 for 20 example, the variance is -6 + 20 - 2×4 = 6. It is nonzero when
        // the cost is kept, when it is floored at zero, or when rounding changes the value.
        var realizedVariance = Round(beforeValue + valueChange - afterValue);

        return new AverageCostChange(
            quantity,
            after,
            cost,
            afterCost,
            beforeValue,
            afterValue,
            Round(valueChange),
            realizedVariance);
    }
}

public sealed record AverageCostChange(
    decimal QuantityBefore,
    decimal QuantityAfter,
    decimal CostBefore,
    decimal CostAfter,
    decimal ValueBefore,
    decimal ValueAfter,
    decimal InventoryValueChange,
    decimal RealizedCostVariance);
