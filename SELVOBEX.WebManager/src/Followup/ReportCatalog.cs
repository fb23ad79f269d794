/*
 * The reports a follow-up device can read, each built from the local report service for one
 * principal and period. The ledger (every document of the period) is also the index of documents a
 * manager may open. A report needs reports.view; profit figures are removed unless the principal
 * holds reports.profit, as in the web manager.
 */
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.WebManager.Followup;

public sealed record FollowupReportDefinition(string Id, string Title, ReportKind Kind)
{
    /// <summary>Without a period the report covers today's business date.</summary>
    public async Task<IReadOnlyList<ReportRow>> BuildAsync(PosDbContext db, FollowupPrincipal user, FollowupPeriod? period = null, CancellationToken ct = default)
        => (await ReportAsync(db, user, period, ct)).Rows;

    public async Task<FollowupReport> ReportAsync(PosDbContext db, FollowupPrincipal user, FollowupPeriod? period = null, CancellationToken ct = default)
    {
        if (!user.Rights.Contains("reports.view")) throw new UnauthorizedAccessException();
        var today = BusinessPeriod.Local(DateTime.UtcNow).Date;
        var result = await new SELVOBEX.POS.Persistence.Services.ReportService(db).BuildAsync(
            new ReportFilter(Kind, period?.From ?? today, period?.To ?? today, null, period?.EmployeeId, period?.Source), ct);
        var profit = user.Rights.Contains("reports.profit");
        var rows = profit ? result.Rows : result.Rows.Select(x => x with { GrossProfit = 0, ProfitAvailable = false }).ToList();
        return new FollowupReport(rows, result.Total, result.Notice, null);
    }
}

public static class ReportCatalog
{
    public const string LedgerId = "ledger";

    public static readonly IReadOnlyDictionary<string, FollowupReportDefinition> Reports = new Dictionary<string, FollowupReportDefinition>
    {
        [LedgerId] = new(LedgerId, "السجل / Ledger", ReportKind.All),
        ["sales"] = new("sales", "المبيعات / Sales", ReportKind.Sales),
        ["purchases"] = new("purchases", "المشتريات / Purchases", ReportKind.Purchases),
        ["vouchers"] = new("vouchers", "السندات / Vouchers", ReportKind.Vouchers),
        ["shifts"] = new("shifts", "الورديات / Shifts", ReportKind.Shifts),
    };
}
