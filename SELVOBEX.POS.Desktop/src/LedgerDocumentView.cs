/*
 * Gates, labels and opens the document behind a ledger row. Allowed drives both the action
 * button's visibility and the check OpenAsync repeats before it loads anything. OpenAsync fetches
 * the voucher or invoice through IDocumentService and builds a modal window in code. That window
 * shows labelled voucher fields, or an invoice line grid with totals. The returned task completes
 * only after that window closes.
 */
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;

namespace SELVOBEX.POS.Desktop;

internal static class LedgerDocumentView
{
    /// <summary>
    /// Rows without a DocumentId are never allowed. Vouchers need any one of five creation
    /// permissions, and SALE or PURCHASE map to one view permission each. Any other kind passes an
    /// empty permission name.
    /// </summary>
    internal static bool Allowed(LedgerRow row)
        => row.DocumentId is not null && (row.DocumentKind == "VOUCHER"
            ? new[] { "vouchers.create", "vouchers.receipt.create",
                "vouchers.payment.create", "vouchers.expense.create",
                "finance.ownerDraw.create" }.Any(AppServices.Get<ICurrentUser>().HasPermission)
            : AppServices.Get<ICurrentUser>().HasPermission(row.DocumentKind switch
            {
                "SALE" => "sales.history.view",
                "PURCHASE" => "purchases.view",
                _ => "",
            }));

    /// <summary>
    /// Every kind other than VOUCHER is captioned as an invoice.
    /// </summary>
    internal static string Caption(LedgerRow row)
        => row.DocumentKind == "VOUCHER"
            ? UiLanguage.T("عرض السند", "View voucher")
            : UiLanguage.T("عرض الفاتورة", "View invoice");

    internal static async Task OpenAsync(Window owner, LedgerRow row)
    {
        // Checking again here covers callers that open a row without going through the converter's
        // visibility; the exception propagates to the caller.
        if (!Allowed(row)) throw new UnauthorizedAccessException(
            UiLanguage.T("ليست لديك صلاحية عرض المستند.", "No permission to view this document."));
        var service = AppServices.Get<IDocumentService>();
        // Flow direction follows the UI language, so Arabic windows lay out right to left.
        var window = new Window
        {
            Owner = owner, Title = Caption(row) + " — " + row.Number, Width = 900,
            Height = 620, MinWidth = 560, MinHeight = 380,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FlowDirection = UiLanguage.English
                ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
        };
        var root = new DockPanel { Margin = new Thickness(20) };
        window.Content = root;
        // Close is docked to the bottom and the header to the top before the content is added.
        // With the DockPanel's default last-child fill, the content added last takes the remaining
        // space.
        var close = new Button { Content = UiLanguage.T("إغلاق", "Close"),
            HorizontalAlignment = HorizontalAlignment.Left };
        close.Click += (_, _) => window.Close();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        var header = new TextBlock
        {
            FontSize = 20, FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        if (row.DocumentKind == "VOUCHER")
        {
            // Allowed has already guaranteed that DocumentId is non-null.
            var v = await service.GetVoucherAsync(row.DocumentId!.Value);
            header.Text = window.Title;
            var body = new StackPanel();
            root.Children.Add(new ScrollViewer { Content = body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
            // The voucher date is formatted as stored with the current culture's "g" pattern,
            // unlike the invoice branch, which converts it through RiyadhTime.InRiyadh. A null
            // reference shows as a dash.
            foreach (var (label, value) in new[]
            {
                (UiLanguage.T("التاريخ", "Date"), v.Date.ToString("g")),
                (UiLanguage.T("النوع", "Type"), v.Type),
                (UiLanguage.T("الطرف", "Party"), v.Party),
                (UiLanguage.T("حساب القبض / الدفع", "Settlement account"), v.Account),
                (UiLanguage.T("الحساب المقابل", "Counter account"), v.CounterAccount),
                (UiLanguage.T("المبلغ", "Amount"), v.Amount.ToString("N2")),
                (UiLanguage.T("البيان", "Description"), v.Description),
                (UiLanguage.T("المرجع", "Reference"), v.Reference ?? "—"),
                (UiLanguage.T("الحالة", "Status"),
                    v.IsVoided ? UiLanguage.T("ملغى", "Voided") : UiLanguage.T("معتمد", "Posted")),
            })
                body.Children.Add(new TextBlock
                {
                    Text = label + ": " + value, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 5, 0, 5),
                });
            var preview = new Button
            {
                Content = UiLanguage.T("معاينة وطباعة السند", "Preview / print voucher"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 14, 0, 0),
            };
            body.Children.Add(preview);
            // Print failures appear in a message box owned by the document window instead of
            // escaping the click handler.
            preview.Click += async (_, _) =>
            {
                try { await VoucherPrinter.ShowAsync(window, v.Number); }
                catch (Exception ex) { MessageBox.Show(window, UiLanguage.Pick(ex.Message)); }
            };
            // VoucherCorrectionUi.AddAction is called after the preview button is added, so
            // anything it places in the body comes after that button.
            VoucherCorrectionUi.AddAction(window, body, v);
        }
        else
        {
            // The flag is true only for PURCHASE; every other allowed kind loads as a sale.
            var doc = await service.GetAsync(row.DocumentKind == "PURCHASE", row.DocumentId!.Value);
            header.Text = window.Title + "\n" + doc.Header.Party + " — " +
                RiyadhTime.InRiyadh(doc.Header.Date).ToString("g");
            var totals = new TextBlock
            {
                Text = $"{UiLanguage.T("الإجمالي / المدفوع / المتبقي: ", "Total / paid / due: ")}" +
                    $"{doc.Header.Total:N2} / {doc.Header.Paid:N2} / {doc.Header.Due:N2}" +
                    $"\n{doc.Notes}" + (string.IsNullOrWhiteSpace(doc.InternalMemo) ? ""
                        : "\n" + UiLanguage.T("البيان: ", "Memo: ") + doc.InternalMemo),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 12),
            };
            // Docked to the bottom after Close, so the totals sit just above the Close button.
            DockPanel.SetDock(totals, Dock.Bottom);
            root.Children.Add(totals);
            var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true,
                CanUserAddRows = false, CanUserDeleteRows = false,
                ItemsSource = doc.Lines };
            root.Children.Add(grid);
            // Columns bind by property name. Numeric columns use "0.###", so 2.5000 shows as
            // "2.5". The name column gets twice the star width of the others.
            foreach (var (caption, path) in new[]
            {
                (UiLanguage.T("الصنف", "Item"), "Name"),
                (UiLanguage.T("الكمية", "Quantity"), "Quantity"),
                (UiLanguage.T("السعر", "Price"), "Price"),
                (UiLanguage.T("الخصم", "Discount"), "Discount"),
                (UiLanguage.T("نسبة الضريبة", "VAT rate"), "TaxRate"),
            })
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = caption,
                    Binding = new System.Windows.Data.Binding(path)
                        { StringFormat = path == "Name" ? null : "0.###" },
                    Width = new DataGridLength(path == "Name" ? 2 : 1, DataGridLengthUnitType.Star),
                });
        }
        // The dialog blocks here until the user closes it.
        window.ShowDialog();
    }
}
