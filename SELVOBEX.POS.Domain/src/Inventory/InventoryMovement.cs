/*
 * Records one stock change for a product: the signed quantity, the balance before and after it,
 * what caused it and when. The time defaults to the UTC moment the object is created.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Inventory;

public sealed class InventoryMovement : AuditableEntity
{
    /// <summary>
    /// This and the next flag are skipped by schema mapping and by JSON serialization, so they
    /// exist only on the in-memory object.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public Guid? PostingWarehouseId { get; set; }

    [NotMapped]
    [JsonIgnore]
    public bool AllowNegativeWarehouseStock { get; set; }

    public Guid ProductId { get; set; }
    public Product? Product { get; set; }
    public InventoryMovementType Type { get; set; }
    public decimal QuantityChange { get; set; }
    public decimal BalanceBefore { get; set; }
    public decimal BalanceAfter { get; set; }
    public Guid? ReferenceId { get; set; }
    public string ReferenceType { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public DateTime MovementDateUtc { get; set; } = DateTime.UtcNow;
}
