/*
 * Previews a saved voucher by its number as an A4 page: company name and VAT number, the voucher
 * kind and number, date, party, settlement and counter accounts, amount, description and
 * reference, a voided stamp when it was cancelled, and receiver and accountant signature lines.
 * A remote till reads the voucher through the cashier voucher service, a local one through the
 * document service. The preview offers printing on the enabled cashier route when one exists, or
 * on the default printer otherwise.
 */
using System.Windows.Documents;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

internal static class VoucherPrinter
{
    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal static async Task ShowAsync(Window owner, string number)
    {
        if (string.IsNullOrWhiteSpace(number)) throw new InvalidOperationException(T("لا يوجد سند محفوظ.", "No saved voucher."));
        var voucher = CentralClientRuntime.IsRemote
            ? await AppServices.Get<ICashierVoucherService>().ReadAsync(number, AppServices.Get<ICurrentUser>().UserId ?? Guid.Empty)
            : await AppServices.Get<IDocumentService>().GetVoucherByNumberAsync(number);
        var settings = AppServices.Get<IApplicationSettingsService>();
        var options = await ReceiptPrintOptions.LoadAsync(settings, false);
        var document = Build(voucher, options.CompanyName, options.TaxNumber);
        var route = (await PrinterRoutes.LoadAsync(settings)).FirstOrDefault(x => x.Role == "cashier" && x.Enabled);
        var title = Kind(voucher.Type) + " " + voucher.Number;
        DocumentOutput.Show(document, title, owner, route?.Printer, true,
            route is null ? null : () => PrinterRoutes.PrintDocumentAsync(document, route, "voucher"), route);
    }

    /// <summary>The stored type is the VoucherType name or an Arabic label; both are shown readably.</summary>
    private static string Kind(string type) => type switch
    {
        "Receipt" => T("سند قبض", "Receipt voucher"),
        "Payment" => T("سند صرف", "Payment voucher"),
        "Expense" => T("سند مصروف", "Expense voucher"),
        _ => string.IsNullOrWhiteSpace(type) ? T("سند", "Voucher") : type
    };

    internal static FlowDocument Build(VoucherDetails voucher, string company, string taxNumber)
    {
        var doc = new FlowDocument
        {
            FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
            FontFamily = MoneyTypography.Font, FontSize = 14, PageWidth = 793, ColumnWidth = 737, PagePadding = new Thickness(40)
        };
        doc.Blocks.Add(new Paragraph(new Run(company)) { FontSize = 20, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0) });
        if (!string.IsNullOrWhiteSpace(taxNumber))
            doc.Blocks.Add(new Paragraph(new Run(T("الرقم الضريبي: ", "VAT number: ") + taxNumber)) { TextAlignment = TextAlignment.Center });
        doc.Blocks.Add(new Paragraph(new Run(Kind(voucher.Type) + " — " + voucher.Number)) { FontSize = 22, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 12, 0, 12) });
        if (voucher.IsVoided)
            doc.Blocks.Add(new Paragraph(new Run(T("ملغى", "VOIDED"))) { FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brushes.DarkRed, TextAlignment = TextAlignment.Center });
        var table = new Table { CellSpacing = 0 };
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        void Row(string label, string? value, bool bold = false)
        {
            var row = new TableRow();
            row.Cells.Add(new TableCell(new Paragraph(new Run(label)) { FontWeight = FontWeights.SemiBold }) { Padding = new Thickness(6), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 1) });
            row.Cells.Add(new TableCell(new Paragraph(new Run(string.IsNullOrWhiteSpace(value) ? "—" : value)) { FontWeight = bold ? FontWeights.Bold : FontWeights.Normal }) { Padding = new Thickness(6), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 1) });
            group.Rows.Add(row);
        }
        Row(T("التاريخ", "Date"), voucher.Date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        Row(T("الطرف", "Party"), voucher.Party);
        Row(T("حساب القبض / الدفع", "Settlement account"), voucher.Account);
        Row(T("الحساب المقابل", "Counter account"), voucher.CounterAccount);
        Row(T("المبلغ", "Amount"), voucher.Amount.ToString("N2", CultureInfo.InvariantCulture) + " " + T("ر.س", "SAR"), true);
        Row(T("البيان", "Description"), voucher.Description);
        Row(T("المرجع", "Reference"), voucher.Reference);
        doc.Blocks.Add(table);
        var signatures = new Table { Margin = new Thickness(0, 48, 0, 0) };
        signatures.Columns.Add(new TableColumn());
        signatures.Columns.Add(new TableColumn());
        var signatureRow = new TableRow();
        signatureRow.Cells.Add(new TableCell(new Paragraph(new Run(T("المستلم: ....................", "Received by: ....................")))));
        signatureRow.Cells.Add(new TableCell(new Paragraph(new Run(T("المحاسب: ....................", "Accountant: ....................")))));
        signatures.RowGroups.Add(new TableRowGroup { Rows = { signatureRow } });
        doc.Blocks.Add(signatures);
        return doc;
    }
}
