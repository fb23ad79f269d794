/*
 * Routes a sale or return receipt to the configured printers and reports whether the invoice
 * printer is reachable. LoadAsync reads the route list, and InvoiceRoute and ReceiptRoutes pick
 * which routes to use. PrintAsync builds one FlowDocument per route. It then sends the document as
 * raster bytes to a network or raw port, queues it on a Windows print queue, or shows a preview
 * whose print button calls PrintDocumentAsync. A failure on one route is logged and collected so
 * the other routes still print, and all failures are reported together at the end.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Desktop;
internal static class PrinterRoutes
{
    /// <summary>
    /// Returns a localized status line instead of a bool, so callers can show it as is. A network
    /// route is ready if a TCP connect succeeds within 900 ms. A Windows route is ready when its
    /// queue is found and, after Refresh, is not offline, in error or paused. Any exception,
    /// including a missing enabled cashier route, gives the could-not-verify text.
    /// </summary>
    internal static async Task<string> ReadinessAsync()
    {
        try
        {
            PrinterRoute route = InvoiceRoute(await LoadAsync(AppServices.Get<SELVOBEX.POS.Application.Settings.IApplicationSettingsService>()));
            // Task.Run moves the connect and print-server queries onto a thread-pool thread, away
            // from the caller's thread.
            return await Task.Run(async () =>
            {
                if (route.Connection == "network")
                {
                    using TcpClient socket = new();
                    using CancellationTokenSource timeout = new(TimeSpan.FromMilliseconds(900));
                    // When the timeout fires, the connect throws. The outer catch then returns the
                    // could-not-verify message, not the check-connection one.
                    await socket.ConnectAsync(route.Address, route.Port, timeout.Token);
                    return true;
                }
                using System.Printing.LocalPrintServer server = new();
                using System.Printing.PrintQueue queue = (string.IsNullOrWhiteSpace(route.Printer) ? server.DefaultPrintQueue : server.GetPrintQueues().FirstOrDefault(q => q.Name == route.Printer || q.FullName == route.Printer))!;
                if (queue is null) return false;
                queue.Refresh();
                return !queue.IsOffline && !queue.IsInError && !queue.IsPaused;
            }) ? UiLanguage.T("طابعة الفاتورة متاحة", "Receipt printer available") : UiLanguage.T("راجع اتصال طابعة الفاتورة وإعداداتها", "Check receipt printer connection and settings");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return UiLanguage.T("تعذر التحقق من طابعة الفاتورة؛ راجع إعدادات الطباعة", "Could not verify receipt printer; check print settings");
        }
    }
    /// <summary>
    /// The invoice printer is the single enabled cashier route. If there is none, this throws the
    /// configure message; if there are two, SingleOrDefault throws its own exception.
    /// </summary>
    internal static PrinterRoute InvoiceRoute(IEnumerable<PrinterRoute> routes) =>
        routes.SingleOrDefault(x => x.Role == "cashier" && x.Enabled)
        ?? throw new InvalidOperationException(UiLanguage.T("حدد طابعة الفواتير وفعلها من إعدادات الطباعة", "Configure and enable the invoice printer in print settings"));
    /// <summary>
    /// An initial sale goes to every enabled route, including kitchen and category printers; any
    /// other print goes only to the invoice printer.
    /// </summary>
    internal static IReadOnlyList<PrinterRoute> ReceiptRoutes(IEnumerable<PrinterRoute> routes, bool initialSale) =>
        initialSale ? [.. routes.Where(x => x.Enabled)] : [InvoiceRoute(routes)];
    /// <summary>
    /// Stored JSON takes priority. A blank value falls back to one Windows cashier route built from
    /// the separate receipt printer, paper and template settings, defaulting to 80mm and Standard.
    /// JSON that deserializes to null throws.
    /// </summary>
    internal static async Task<List<PrinterRoute>> LoadAsync(SELVOBEX.POS.Application.Settings.IApplicationSettingsService settings)
    {
        string json = await settings.GetAsync("Print.Routes");
        if (!string.IsNullOrWhiteSpace(json))
            return JsonSerializer.Deserialize<List<PrinterRoute>>(json) ?? throw new InvalidOperationException("Invalid printer settings");
        return
        [
            new("cashier", await settings.GetAsync("Print.ReceiptPrinter") ?? "", "ar",
                await settings.GetAsync("Print.PaperSize") ?? "80mm", await settings.GetAsync("Print.Template") ?? "Standard",
                true, 1, [], "windows", "", 9100, "GENERIC", "DEFAULT", false, 0, "{}", "", "")
        ];
    }
    /// <summary>
    /// automatic chooses direct output over preview. initialSale widens the targets to all enabled
    /// routes, allows the cash drawer. routeFilter narrows the routes
    /// further.
    /// </summary>
    internal static async Task PrintAsync(SaleReceipt receipt, ReceiptPrintOptions options,
        SELVOBEX.POS.Application.Settings.IApplicationSettingsService settings, bool automatic,
        bool allowPreviewPrint = true, bool initialSale = false, Func<PrinterRoute, bool>? routeFilter = null,
        Window? previewOwner = null, Func<Task>? beforePreviewPrint = null, Action? previewPrinted = null)
    {
        List<PrinterRoute> routes = await LoadAsync(settings);
        List<string> printFailures = [];
        // Only the cashier route uses the annotated receipt; the other routes take their lines
        // from the original receipt.
        SaleReceipt annotated = await WarrantyPrint.AnnotateAsync(receipt, settings);
        string printFlow = SELVOBEX.POS.Domain.Settings.ReceiptPrintFlow.Resolve(
            await settings.GetAsync("Print.ReceiptFlow"),
            options.ShowDialog);
        // Holds the cashier document under DirectThenPreview, so its preview opens once, after
        // every route has been handled.
        FlowDocument? queuedCashierPreview = null;
        string queuedPreviewPrinter = "";
        // Sales returns have their own stored print design. Selecting it overrides a regular sale template.
        string? type = receipt.DocumentKind == "CreditNote"
            ? await settings.GetAsync("Print.SalesReturnDesign")
            : null;
        ReceiptDesign? returnDesign = ReceiptDesigns.Find(type);
        // A return design is used only when the stored name resolves to a design of kind
        // SALE_RETURN. Otherwise the name may still be a ready template.
        ReceiptDesign? template = returnDesign?.DocumentKind == "SALE_RETURN" ? returnDesign : null;
        string? readyTemplate = template is null && ReceiptDesigns.IsReadyTemplate(type) ? type : null;
        // Recorded so direct thermal routes fall back to their own template instead of a return
        // layout that needs A4.
        bool generatedA4 = template?.A4 == true || (readyTemplate is not null && ReceiptDesigns.IsA4(readyTemplate));
        foreach (PrinterRoute route in ReceiptRoutes(routes, initialSale).Where(x => routeFilter?.Invoke(x) ?? true))
        {
            // The cashier prints all annotated lines, and a route with no categories prints
            // everything. Otherwise only lines whose CategoryId is in the route's list print.
            // Example: a route with categories [3], on a receipt with lines in categories 3 and 5,
            // prints only the category 3 line.
            IReadOnlyList<ReceiptLine> lines = route.Role == "cashier"
                ? annotated.Lines
                : route.Categories.Count == 0 ? receipt.Lines
                : receipt.Lines.Where(x => x.CategoryId is { } c && route.Categories.Contains(c)).ToList();
            // A category printer with no matching items gets no slip and no log entry.
            if (lines.Count == 0) continue;
            try
            {
                bool useTemplate = route.Role == "cashier" && (template is not null || readyTemplate is not null)
                    && !(generatedA4 && route.Connection is ("network" or "raw"));
                string templateCode = useTemplate ? (template is not null ? ReceiptDesigns.Code(template) : readyTemplate!) : route.Template;
                // Without a template the route's paper is used. A design forces A4 only when it is
                // an A4 design; a ready template maps its own paper from the route's paper.
                string paper = !useTemplate ? route.Paper
                    : template is not null ? template.A4 ? "A4" : route.Paper
                    : ReceiptDesigns.ReadyTemplatePaper(readyTemplate, route.Paper);
                FlowDocument doc = ReceiptPrinter.Create(receipt with { Lines = lines },
                    options with { PaperSize = paper, Template = templateCode }, route.Language, route.Role == "kitchen",
                    ReceiptLayoutSettings.Decode(route.Layout, AndroidReceipt.Normalize(templateCode)));
                // PreviewFirst only holds back the cashier route. Kitchen and category routes
                // always print directly when automatic is set.
                if (automatic && (printFlow != "PreviewFirst" || route.Role != "cashier"))
                {
                    if (route.Connection is "network" or "raw")
                    {
                        // Direct ports print a thermal raster, so A4 is rejected here and recorded
                        // as a route failure.
                        if (route.Paper == "A4")
                            throw new InvalidOperationException(UiLanguage.T("ورق A4 يحتاج تعريف Windows؛ اختر 58 أو 80 ملم للطباعة المباشرة", "A4 needs a Windows driver; use 58 or 80 mm for direct printing"));
                        // The drawer opens only on an initial sale, at the cashier route, when
                        // some payment is cash.
                        bool openDrawer = initialSale && route.Role == "cashier" && receipt.Payments.Any(x => x.Method == SELVOBEX.POS.Domain.Sales.PaymentMethod.Cash);
                        MonochromeRaster raster = EscPos.Rasterize(doc, route.Paper);
                        // Copies are clamped to 1–5, so 0 prints one copy and 8 prints five. Bytes
                        // are encoded per copy because only the first copy carries the drawer
                        // command.
                        for (int copy = 0; copy < Math.Clamp(route.Copies, 1, 5); copy++)
                        {
                            byte[] data = EscPos.Encode(raster, PrinterProfile.Find(route.Profile), route.CutMode, copy == 0 && openDrawer && route.OpenDrawer, route.DrawerPin);
                            if (route.Connection == "network")
                                await EscPos.SendNetworkAsync(route.Address, route.Port, data);
                            else ThermalHardware.Send(route.Printer, data);
                        }
                        Log(receipt.InvoiceNumber, route.Role, $"sent {route.Connection}");
                        if (route.Role == "cashier" && printFlow == "DirectThenPreview")
                        {
                            queuedCashierPreview = doc;
                            queuedPreviewPrinter = route.Printer;
                        }
                        continue;
                    }
                    // On the Windows path the queue must be named explicitly, unlike the readiness
                    // check, which accepts the default queue.
                    if (string.IsNullOrWhiteSpace(route.Printer)) throw new InvalidOperationException(UiLanguage.T("اختر الطابعة من الإعدادات", "Configure printer first"));
                    using System.Printing.LocalPrintServer server = new();
                    using System.Printing.PrintQueue? queue = server.GetPrintQueues().FirstOrDefault(x => x.FullName == route.Printer || x.Name == route.Printer) ?? throw new InvalidOperationException(UiLanguage.T("الطابعة غير متاحة", "Printer unavailable"));
                    // The dialog is never shown; it only carries the queue so PrintDocument goes
                    // to that printer.
                    PrintDialog dialog = new() { PrintQueue = queue };
                    ReportPageChrome.Prepare(dialog, doc);
                    for (int copy = 0; copy < Math.Clamp(route.Copies, 1, 5); copy++)
                        dialog.PrintDocument(ReportPageChrome.Paginator(doc), $"SELVOBEX {route.Role} {receipt.InvoiceNumber}");
                    Log(receipt.InvoiceNumber, route.Role, "queued");
                    if (route.Role == "cashier" && printFlow == "DirectThenPreview")
                    {
                        queuedCashierPreview = doc;
                        queuedPreviewPrinter = route.Printer;
                    }
                    // After the Windows job, raw commands go to the same printer name. A cut is
                    // sent unless the mode is DEFAULT or NONE, and the drawer command follows the
                    // same cash and initial-sale rule as the direct path.
                    if (route.Role == "cashier")
                    {
                        if (route.CutMode is not ("DEFAULT" or "NONE")) ThermalHardware.Send(route.Printer, EscPos.Cut(route.CutMode));
                        if (initialSale && route.OpenDrawer && receipt.Payments.Any(x => x.Method == SELVOBEX.POS.Domain.Sales.PaymentMethod.Cash))
                            ThermalHardware.Send(route.Printer, EscPos.Drawer(route.DrawerPin));
                    }
                    continue;
                }
                // Without automatic direct output, the document is previewed. Its print button
                // awaits beforePreviewPrint, prints through PrintDocumentAsync, then calls
                // previewPrinted.
                DocumentOutput.Show(doc, receipt.InvoiceNumber, previewOwner, route.Printer, allowPreviewPrint,
                    async () =>
                {
                    if (beforePreviewPrint is not null) await beforePreviewPrint();
                    await PrintDocumentAsync(doc, route, receipt.InvoiceNumber);
                    previewPrinted?.Invoke();
                }, route);
            }
            catch (Exception ex) { Log(receipt.InvoiceNumber, route.Role, $"failed: {ex.Message}"); printFailures.Add($"{route.Role}: {ex.Message}"); }
        }
        // The preview's print button is enabled only when the current user has sales.reprint and
        // POS.AllowReprint is on; that setting defaults to true.
        if (queuedCashierPreview is not null)
        {
            bool reprint = AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>().HasPermission("sales.reprint");
            bool allowReprint = reprint && await UiSettings.Flag(settings, "POS.AllowReprint", true);
            // Reprinting from the preview goes through the stored cashier route, so it uses the
            // same connection, copies and cut settings.
            PrinterRoute previewRoute = InvoiceRoute(routes);
            DocumentOutput.Show(queuedCashierPreview, receipt.InvoiceNumber, null, queuedPreviewPrinter, allowReprint,
                () => PrintDocumentAsync(queuedCashierPreview, previewRoute, receipt.InvoiceNumber), previewRoute);
        }
        // One message lists every failed route, prefixed by its role, and states that the invoice
        // itself was saved.
        if (printFailures.Count > 0)
            MessageBox.Show(UiLanguage.T("الفاتورة محفوظة. تعذر إرسال بعض النسخ للطباعة:\n", "Invoice saved. Some print copies could not be queued:\n") + string.Join("\n", printFailures));
    }
    /// <summary>
    /// Prints an already built document on one route and never opens the drawer. Direct bytes are
    /// encoded once and resent for each copy.
    /// </summary>
    internal static async Task PrintDocumentAsync(FlowDocument doc, PrinterRoute route, string title)
    {
        // A disabled route throws even if the preview showed it.
        if (!route.Enabled) throw new InvalidOperationException(UiLanguage.T("طابعة الفواتير غير مفعلة", "Invoice printer is disabled"));
        if (route.Connection is "network" or "raw")
        {
            if (route.Paper == "A4") throw new InvalidOperationException(UiLanguage.T("ورق A4 يحتاج تعريف Windows", "A4 needs a Windows driver"));
            MonochromeRaster raster = EscPos.Rasterize(doc, route.Paper);
            byte[] bytes = EscPos.Encode(raster, PrinterProfile.Find(route.Profile), route.CutMode, false, 0);
            for (int copy = 0; copy < Math.Clamp(route.Copies, 1, 5); copy++)
            {
                if (route.Connection == "network") await EscPos.SendNetworkAsync(route.Address, route.Port, bytes);
                else ThermalHardware.Send(route.Printer, bytes);
            }
            return;
        }
        if (string.IsNullOrWhiteSpace(route.Printer)) throw new InvalidOperationException(UiLanguage.T("اختر الطابعة من الإعدادات", "Configure printer first"));
        using System.Printing.LocalPrintServer server = new();
        using System.Printing.PrintQueue? queue = server.GetPrintQueues().FirstOrDefault(x => x.FullName == route.Printer || x.Name == route.Printer) ?? throw new InvalidOperationException(UiLanguage.T("الطابعة غير متاحة", "Printer unavailable"));
        PrintDialog dialog = new() { PrintQueue = queue };
        ReportPageChrome.Prepare(dialog, doc);
        for (int copy = 0; copy < Math.Clamp(route.Copies, 1, 5); copy++)
            dialog.PrintDocument(ReportPageChrome.Paginator(doc), $"SELVOBEX {title}");
    }
    /// <summary>
    /// Appends one JSON object per line, holding the UTC time, invoice, role and status, to
    /// printing.jsonl under the logs folder. CreateDirectory does nothing when the folder already
    /// exists.
    /// </summary>
    private static void Log(string invoice, string role, string status)
    {
        string folder = Path.Combine(BackupManager.Root, "logs");
        Directory.CreateDirectory(folder);
        File.AppendAllText(Path.Combine(folder, "printing.jsonl"), JsonSerializer.Serialize(new { Utc = DateTime.UtcNow, Invoice = invoice, Role = role, Status = status }) + Environment.NewLine);
    }
}
