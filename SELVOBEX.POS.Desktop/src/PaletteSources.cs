/*
 * Builds the grouped result list for the quick-search palette by querying each record source in
 * turn, skipping any source the current user may not view. Sources run one after another in a
 * fixed order (products, customers, suppliers, sales invoices, purchase invoices, vouchers,
 * accounts), so the returned list keeps that group order. Each hit becomes a PaletteItem holding a
 * group label, an icon key, a title, a bullet-joined detail line and an open action, and products
 * and partners also pass their barcode or mobile. Cancellation is checked between sources.
 */
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Partners;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SELVOBEX.POS.Desktop;

internal static class PaletteSources
{
    internal static async Task<IReadOnlyList<PaletteItem>> SearchAsync(
        Window owner, string text, CancellationToken ct)
    {
        var current = AppServices.Get<ICurrentUser>();
        var items = new List<PaletteItem>();
        // All services come from one scope that is disposed when this method returns, so scoped
        // services live only for this one search.
        using var scope = AppServices.Provider.CreateScope();
        var services = scope.ServiceProvider;

        if (FigureDrawers.CanShowProduct)
        {
            var products = await services.GetRequiredService<IProductService>()
                .SearchAsync(text, 1, 6, ct);
            // Blank parts are dropped before joining, so a product with no barcode shows three
            // parts. The stock part carries its label, so it is never blank.
            foreach (var product in products)
                items.Add(new PaletteItem(
                    UiLanguage.T("الأصناف", "Items"),
                    "box",
                    UiLanguage.Name(product.NameAr, product.NameEn),
                    string.Join("   •   ", new[]
                    {
                        product.ProductNumber,
                        product.Barcode,
                        FigureDrawers.Money(product.SalePrice),
                        UiLanguage.T("الكمية ", "Stock ") + FigureDrawers.Quantity(product.CurrentQuantity)
                    }.Where(x => !string.IsNullOrWhiteSpace(x))),
                    () => FigureDrawers.ShowProduct(owner, product),
                    product.Barcode ?? ""));
        }

        ct.ThrowIfCancellationRequested();
        var partnerService = services.GetRequiredService<IPartnerService>();
        // The loop runs false then true, so customers come before suppliers, and each side is
        // checked against its own permission.
        foreach (var supplier in new[] { false, true })
        {
            if (!FigureDrawers.CanShowPartner(supplier)) continue;
            var partners = supplier
                ? await partnerService.SearchSuppliersAsync(text, 1, 5, ct)
                : await partnerService.SearchCustomersAsync(text, 1, 5, ct);
            // System cash partners are filtered out after the page of five is fetched, so a group
            // can show fewer than five entries.
            foreach (var partner in partners.Where(x => !x.IsSystemCash))
                items.Add(new PaletteItem(
                    supplier ? UiLanguage.T("الموردون", "Suppliers") : UiLanguage.T("العملاء", "Customers"),
                    "users",
                    partner.Name,
                    string.Join("   •   ", new[]
                    {
                        partner.Number,
                        partner.Mobile,
                        UiLanguage.T("الرصيد ", "Balance ") + FigureDrawers.Money(partner.CurrentBalance)
                    }.Where(x => !string.IsNullOrWhiteSpace(x))),
                    () => FigureDrawers.ShowPartner(owner, supplier, partner),
                    partner.Mobile ?? ""));
            ct.ThrowIfCancellationRequested();
        }

        var document = services.GetRequiredService<IDocumentService>();
        // The loop runs false then true, so sales come before purchases, gated by
        // "sales.history.view" and "purchases.view" respectively.
        foreach (var purchase in new[] { false, true })
        {
            if (!current.HasPermission(purchase ? "purchases.view" : "sales.history.view"))
                continue;
            // This search takes no cancellation token, so a cancel is noticed only after it
            // returns. The first five results are kept, and the title adds the party only when it
            // is not blank.
            foreach (var item in (await document.SearchAsync(purchase, text)).Take(5))
                items.Add(new PaletteItem(
                    purchase ? UiLanguage.T("فواتير الشراء", "Purchase invoices") : UiLanguage.T("فواتير البيع", "Sales invoices"),
                    "receipt",
                    UiLanguage.T("فاتورة ", "Invoice ") + item.Number +
                    (string.IsNullOrWhiteSpace(item.Party) ? "" : "  —  " + item.Party),
                    RiyadhTime.InRiyadh(item.Date).ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) +
                    "   •   " + FigureDrawers.Money(item.Total) +
                    (item.Due > 0 ? "   •   " + UiLanguage.T("المتبقي ", "Due ") + FigureDrawers.Money(item.Due) : ""),
                    () => OpenDocumentAsync(owner, item)));
            // The detail line shows the date in Riyadh time in an invariant format, and adds the
            // due amount only when it is above zero.
            ct.ThrowIfCancellationRequested();
        }

        // Voucher results are not capped here, so every returned reference is listed.
        if (FigureDrawers.CanShowDocument("VOUCHER"))
            foreach (var voucher in await document.SearchVoucherReferencesAsync(text, ct))
                items.Add(new PaletteItem(
                    UiLanguage.T("السندات", "Vouchers"),
                    "receipt",
                    voucher.Number,
                    string.Join("   •   ", new[]
                    {
                        RiyadhTime.InRiyadh(voucher.DateUtc).ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                        FigureDrawers.Money(voucher.Amount),
                        voucher.Reference
                    }),
                    () => FigureDrawers.ShowDocumentAsync(owner, "VOUCHER", voucher.Id, voucher.Number)));
        if (FigureDrawers.CanExplainAccount)
        {
            // Accounts are loaded in full and filtered in memory. An active account matches when
            // the normalized query appears as one ordinal substring of its normalized "number
            // name" text, and the first five matches are kept.
            var words = CommandPalette.Normalize(text);
            foreach (var account in (await services.GetRequiredService<IFinanceService>().GetAccountsAsync(false, ct))
                .Where(x => x.IsActive && CommandPalette.Normalize(x.Number + " " + x.Name).Contains(words, StringComparison.Ordinal))
                .Take(5))
                items.Add(new PaletteItem(
                    UiLanguage.T("الحسابات", "Accounts"),
                    "money",
                    account.Name,
                    account.Number + "   •   " + UiLanguage.T("الرصيد ", "Balance ") + FigureDrawers.Money(account.Balance),
                    () => FigureDrawers.ShowAccount(owner, account.Id, account.Name, account.Number)));
        }

        // Items are returned in the order they were added, with no sorting.
        return items;
    }

    /// <summary>
    /// Opens a sales or purchase invoice by passing the ledger view a row that carries only the
    /// date, number, id and kind, with the other fields left empty or zero.
    /// </summary>
    private static async Task OpenDocumentAsync(Window owner, DocumentSummary document)
    {
        try
        {
            await LedgerDocumentView.OpenAsync(owner, new SELVOBEX.POS.Application.Finance.LedgerRow(
                document.Date, document.Number, "", "",
                0m, 0m, 0m, document.Id, document.Purchase ? "PURCHASE" : "SALE"));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure except running out of memory is shown to the user instead of propagating
            // out of the palette action.
            MessageBox.Show(owner, UiLanguage.Pick(ex.Message));
        }
    }
}
