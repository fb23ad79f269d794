namespace SELVOBEX.POS.Application.Service;

/// <summary>One technician's subtotal over the repair-commission report.
/// <see cref="PartsCost"/> and <see cref="Profit"/> may be null.
/// <see cref="CancelledCommission"/> is kept apart from <see cref="Commission"/>.</summary>
public sealed record RepairTechnicianSummary(
    Guid? TechnicianId,
    string Technician,
    int Repairs,
    int Reworks,
    int ReturnsUnderWarranty,
    decimal Revenue,
    decimal? PartsCost,
    decimal? Profit,
    decimal Commission,
    decimal CancelledCommission)
{
    /// <summary>
    /// Costs are shown but some of the technician's repairs have no known parts cost, so Profit
    /// leaves them out; set by the report service.
    /// </summary>
    public bool ProfitMissing { get; init; }
}
