/*
 * Shapes the repair report: technician summaries, detail rows and an OwnOnly flag.
 */
namespace SELVOBEX.POS.Application.Service;

public sealed record RepairReport(IReadOnlyList<RepairTechnicianSummary> Technicians,
    IReadOnlyList<RepairReportRow> Rows, bool OwnOnly);
