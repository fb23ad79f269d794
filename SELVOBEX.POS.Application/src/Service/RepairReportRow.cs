namespace SELVOBEX.POS.Application.Service;

/// <summary>One delivered repair order and its commission figures, as a row of the
/// repair-commission report. It carries the amount and percentage the commission was
/// based on. It also records whether the commission was cancelled and why, with the
/// cancelled amount in <see cref="CancelledCommission"/>, apart from
/// <see cref="Commission"/>. <see cref="Rework"/> and <see cref="ReworkOfNumber"/> flag a
/// rework. <see cref="ReturnsUnderWarranty"/> counts warranty returns.
/// <see cref="PartsCost"/> and <see cref="Profit"/> may be null.</summary>
public sealed record RepairReportRow(
    Guid OrderId,
    string Number,
    DateTime DeliveredAtUtc,
    string CustomerName,
    string Device,
    Guid? TechnicianId,
    string Technician,
    Guid? SalesInvoiceId,
    string SalesInvoiceNumber,
    decimal Revenue,
    decimal Labour,
    decimal? PartsCost,
    decimal? Profit,
    decimal CommissionPercent,
    string CommissionBase,
    decimal Commission,
    bool CommissionCancelled,
    string CommissionCancelReason,
    decimal CancelledCommission,
    bool Rework,
    string ReworkOfNumber,
    int ReturnsUnderWarranty);
