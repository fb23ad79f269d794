/*
 * Repair jobs. A RepairOrder records the device received from a customer, the problem, the
 * technician and diagnosis, labour and parts, and moves through RepairStatus; each status change
 * is logged as a RepairOrderEvent. At delivery the warranty end and the technician's commission
 * (percent and base) are frozen on the order. A rework order points to the earlier order it redoes.
 * RepairTechnician lists the users who do repairs with their commission percent.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Service;

public sealed class RepairOrder : AuditableEntity
{
    public string Number { get; set; } = string.Empty;
    public RepairStatus Status { get; set; }
    public Guid? CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string Device { get; set; } = string.Empty;
    public string? SerialNumber { get; set; }
    public string Problem { get; set; } = string.Empty;
    public string? Accessories { get; set; }
    public string? Condition { get; set; }
    public decimal EstimatedCost { get; set; }
    public Guid? TechnicianId { get; set; }
    /// The technician's name as shown when assigned.
    public string? Technician { get; set; }
    public string? Diagnosis { get; set; }
    public decimal LabourAmount { get; set; }
    public int WarrantyDays { get; set; }
    public DateTime? WarrantyUntilUtc { get; set; }
    public DateTime? ReadyAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public Guid? SalesInvoiceId { get; set; }
    public string? SalesInvoiceNumber { get; set; }
    public Guid? ReworkOfId { get; set; }
    public decimal CommissionPercent { get; set; }
    public string? CommissionBase { get; set; }
    public DateTime? CommissionCancelledAtUtc { get; set; }
    public Guid? CommissionCancelledById { get; set; }
    public string? CommissionCancelReason { get; set; }
}

public sealed class RepairOrderEvent : AuditableEntity
{
    public Guid RepairOrderId { get; set; }
    public RepairStatus Status { get; set; }
    public string? Note { get; set; }
}

public sealed class RepairOrderPart : AuditableEntity
{
    public Guid RepairOrderId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductNumber { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
}

public sealed class RepairTechnician : AuditableEntity
{
    public Guid UserId { get; set; }
    public decimal CommissionPercent { get; set; }
    public bool IsActive { get; set; } = true;
}

/// What a technician's commission percent is taken of: the job's profit, its labour, or its total.
public static class RepairCommissionBase
{
    public const string Profit = "PROFIT";
    public const string Labour = "LABOUR";
    public const string Total = "TOTAL";

    public static bool Valid(string? value) => value is Profit or Labour or Total;
}
