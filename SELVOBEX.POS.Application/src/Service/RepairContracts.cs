/*
 * Immutable records with value equality that carry repair-desk data between the service layer and
 * its callers; they hold no logic and check no ranges, dates or percentages themselves.
 */
namespace SELVOBEX.POS.Application.Service;

/// <summary>A technician roster entry (a staff user + commission %), with the name for display.</summary>
public sealed record RepairTechnicianView(Guid UserId, string Name, decimal CommissionPercent, bool IsActive);
/// <summary>
/// Input shape for saving a roster entry; unlike the view, it carries no Name, only the UserId.
/// </summary>
public sealed record RepairTechnicianInput(Guid UserId, decimal CommissionPercent, bool IsActive);

/// <summary>The repair policy: commission base, default warranty days and whether rework earns commission.</summary>
public sealed record RepairPolicy(string CommissionBase, int DefaultWarrantyDays, bool ReworkEarnsCommission);

/// <summary>
/// One billing-queue line; <c>Labour</c> marks a labour line.
/// </summary>
public sealed record RepairBillingLine(string ProductNumber, decimal Quantity, decimal UnitPrice, bool Labour);

/// <summary>
/// Either customer field may be null, so an order can carry no customer; record equality compares
/// Lines by reference, not by content.
/// </summary>
public sealed record RepairBilling(Guid OrderId, string Number, Guid? CustomerId, string? CustomerName, IReadOnlyList<RepairBillingLine> Lines);

/// <summary>Repair report filter: a date window plus an optional technician.</summary>
public sealed record RepairReportFilter(DateTime From, DateTime To, Guid? TechnicianId);
