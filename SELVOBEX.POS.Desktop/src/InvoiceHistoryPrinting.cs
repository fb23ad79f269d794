/*
 * Reprints a past sale receipt to the cashier printer route after checking permissions and the
 * reprint setting. It logs each reprint against the invoice number.
 */
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

internal static class InvoiceHistoryPrinting
{
    internal static async Task SalesAsync(SELVOBEX.POS.Application.Sales.SaleReceipt receipt, IApplicationSettingsService settings, System.Windows.Window owner)
    {
        // Needs both sales.print and sales.reprint plus the POS.AllowReprint setting, and throws
        // UnauthorizedAccessException otherwise.
        async Task EnsureReprintAllowed()
        {
            var user = AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>();
            if (!user.HasPermission("sales.print") || !user.HasPermission("sales.reprint")
                || !await UiSettings.Flag(settings, "POS.AllowReprint", true))
                throw new UnauthorizedAccessException(UiLanguage.T("ليست لديك صلاحية إعادة الطباعة.", "No reprint permission."));
        }

        await EnsureReprintAllowed();
        // The check runs once before loading options and again before each print through
        // beforePreviewPrint. The drawer stays closed.
        await PrinterRoutes.PrintAsync(receipt, await ReceiptPrintOptions.LoadAsync(settings), settings, automatic: false,
            allowPreviewPrint: true,
            initialSale: false, r => r.Role == "cashier", owner,
            beforePreviewPrint: EnsureReprintAllowed,
            previewPrinted: () => EmployeeActivityLog.Reprint(receipt.InvoiceNumber, UiLanguage.T("من الفواتير السابقة", "From invoice history")));
    }
}
