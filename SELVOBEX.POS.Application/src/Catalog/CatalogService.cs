/*
 * Immutable records that carry catalog values between layers; positional properties give value
 * equality, and the init-only extras stay outside the constructors.
 */

namespace SELVOBEX.POS.Application.Catalog;

// ── DTOs ─────────────────────────────────────────────────────────────────────

public sealed record ProductStockCostInfo(
    decimal Quantity,
    decimal AverageCost,
    bool OpeningNeedsReview,
    IReadOnlyList<ProductCostHistoryItem> History)
{
    /// <summary>
    /// Set only by an object initializer; otherwise empty, and it still counts in record equality.
    /// </summary>
    public string ReviewToken { get; init; } = string.Empty;
}

/// <summary>
/// Each entry holds a posting's quantity, cost and value before and after.
/// </summary>
public sealed record ProductCostHistoryItem(
    long Sequence,
    DateTime PostedAtUtc,
    string Kind,
    decimal QuantityBefore,
    decimal QuantityAfter,
    decimal CostBefore,
    decimal CostAfter,
    decimal ValueBefore,
    decimal ValueAfter,
    decimal RealizedCostVariance,
    string ReferenceType,
    Guid? ReferenceId,
    string Reason);
/// <summary>
/// Only Id and Name are required; Usage falls back to "BOTH".
/// </summary>
public sealed record LookupItem(Guid Id, string Name, string? NameEn = null, string? ImagePath = null, string? StandardCode = null, string Usage = "BOTH");
public sealed record StockAdjustmentInput(Guid ProductId, decimal NewQuantity, string Notes)
{
    /// <summary>
    /// Null unless an initializer sets it.
    /// </summary>
    public Guid? WarehouseId { get; init; }
}
