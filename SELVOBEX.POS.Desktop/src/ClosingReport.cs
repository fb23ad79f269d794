/*
 * Builds the shift closing report rows, from the central service when a central client is
 * registered or from a local database otherwise. Turns them into plain text and a receipt-styled
 * document sized for the cashier printer's paper. The preview shows that document and offers
 * printing only when an enabled cashier route exists.
 */
using System.Windows;
using System.Windows.Documents;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Infrastructure.Central;
using Microsoft.Extensions.DependencyInjection;

namespace SELVOBEX.POS.Desktop;

internal static class ClosingReport
{
    internal static async Task<(FlowDocument Document, string Text)> BuildAsync(
        Guid shiftId, bool reprint, bool showBalances)
    {
        var lines = await LinesAsync(shiftId, reprint, showBalances);
        var printOptions = await ReceiptPrintOptions.LoadAsync(AppServices.Get<IApplicationSettingsService>(), false);
        var routes = await PrinterRoutes.LoadAsync(AppServices.Get<IApplicationSettingsService>());
        // The paper size comes from the first cashier route even when it is disabled. Anything
        // other than "58mm", including no route at all, gives 80mm.
        var cashier = routes.FirstOrDefault(x => x.Role == "cashier");
        var options = printOptions with
        {
            PaperSize = cashier?.Paper == "58mm" ? "58mm" : "80mm"
        };
        return (AndroidReceipt.Lines(lines, options, UiLanguage.English), Text(lines));
    }

    internal static string Text(IEnumerable<(string, double, bool, bool)> lines) =>
        ShiftClosingText.Text(lines);

    internal static async Task<List<(string, double, bool, bool)>> LinesAsync(
        Guid shiftId, bool reprint, bool showBalances)
    {
        // Start from the current user's permission; the local path replaces it with the report
        // service's answer.
        var canSeeReconciliation = AppServices.Provider?.GetService<ICurrentUser>()
            ?.HasPermission("shifts.closingBalances") == true;
        ShiftClosingSnapshot data;
        // A registered central client means the report is read remotely, and a signed-in user id
        // is required there.
        if (AppServices.Provider?.GetService<CentralClient>() is not null)
            data = await AppServices.Get<IShiftClosingReportService>().ReadAsync(
                shiftId, showBalances, AppServices.Get<ICurrentUser>().UserId!.Value);
        else
        {
            // The local report service is read in its own scope, so a background delivery does
            // not share the window's database context.
            using var scope = AppServices.Get<IServiceScopeFactory>().CreateScope();
            var reports = scope.ServiceProvider.GetRequiredService<IShiftClosingReportService>();
            // With no signed-in user, the local report is read for Guid.Empty.
            var actor = AppServices.Provider?.GetService<ICurrentUser>()?.UserId
                ?? Guid.Empty;
            data = await reports.ReadAsync(shiftId, showBalances, actor);
        }
        return ShiftClosingText.Rows(data, reprint, showBalances, UiLanguage.English,
            canSeeReconciliation);
    }

    internal static async Task PreviewAsync(Window owner, Guid shiftId,
        string number, bool reprint, bool showBalances)
    {
        var built = await BuildAsync(shiftId, reprint, showBalances);
        var document = built.Document;
        var routes = await PrinterRoutes.LoadAsync(
            AppServices.Get<IApplicationSettingsService>());
        // Unlike BuildAsync, this route must be enabled.
        var route = routes.FirstOrDefault(x => x.Role == "cashier" && x.Enabled);
        // With no enabled route, no print action is passed, so the preview offers none.
        DocumentOutput.Show(document, number, owner, route?.Printer, true,
            route is null ? null
                : () => PrinterRoutes.PrintDocumentAsync(document, route, "closing"),
            route);
    }
}
