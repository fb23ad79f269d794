/*
 * Declares two immutable positional records: one holds a repair order's full state, including its
 * part lines and rework and commission fields, and the other holds one dated status entry.
 */
namespace SELVOBEX.POS.Application.Service;

/// <summary>
/// Record equality compares each field, but Parts is compared by list reference, not by contents.
/// </summary>
public sealed record RepairOrderView(
    Guid Id, string Number, DateTime ReceivedAtUtc,
    Guid? CustomerId, string? CustomerName, string? Phone,
    string Device, string? SerialNumber, string Problem, string? Accessories,
    string? Condition, decimal EstimatedCost, Guid? TechnicianId, string? Technician,
    string? Diagnosis, Domain.Service.RepairStatus Status, Guid? SalesInvoiceId,
    string? SalesInvoiceNumber, DateTime? ReadyAtUtc, DateTime? ClosedAtUtc,
    decimal LabourAmount,
    IReadOnlyList<RepairPartView> Parts,
    int WarrantyDays,
    DateTime? WarrantyUntilUtc,
    Guid? ReworkOfId,
    string? ReworkOfNumber,
    decimal? CommissionPercent,
    bool CommissionCancelled,
    string? CommissionCancelReason);

/// <summary>
/// Note and User are nullable, so an entry can carry only a time and a status.
/// </summary>
public sealed record RepairOrderEventView(DateTime AtUtc, Domain.Service.RepairStatus Status, string? Note, string? User);
