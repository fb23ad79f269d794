/*
 * Builds the immutable receipt settings record that the printing code reads, by pulling each value
 * from the application settings service and falling back to built-in defaults when a key is
 * missing or fails to parse. LoadAsync first awaits a receipt design refresh and then reads every
 * key in turn. It fills the positional constructor and then overrides the later values in a with
 * block. Last, it applies the cashier printer route if one exists. BranchLines later turns the
 * branch values into ready-to-print text lines.
 */
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Immutable set of options used when printing a receipt. The positional head holds the
/// original fields; the fields added since are init-only properties set by
/// <see cref="ReceiptPrintOptions.LoadAsync"/>.
/// </summary>
internal sealed record ReceiptPrintOptions(
    string CompanyName,
    string Address,
    string Phone,
    string TaxNumber,
    string Footer,
    string PaperSize,
    string PrinterName,
    bool ShowDialog,
    string Template,
    string LogoPath,
    bool ShowLogo,
    bool ShowAddress,
    bool ShowTaxNumber,
    bool ShowCustomer,
    bool ShowCashier,
    bool ShowDiscount,
    bool ShowTax,
    bool ShowPayments,
    bool ShowNotes,
    bool ShowFooter,
    string LogoSize = "Medium",
    bool BoldText = false,
    string Branch = "",
    string CommercialRegistration = "",
    string OrderLabel = "",
    bool ShowProductCode = false,
    bool ShowUnit = true,
    bool ShowOrderNumber = true,
    int FontScalePercent = 100,
    bool ItemSeparators = true)
{
    /// <summary>
    /// Shows an order's notes on its receipt items. On by default.
    /// </summary>
    public bool ShowItemNotes { get; init; } = true;

    /// <summary>
    /// Shows every line's discount amount on the receipt. Off by default.
    /// </summary>
    public bool ShowItemDiscount { get; init; } = false;

    /// <summary>
    /// Print clarity mode for thermal printers. Values read from settings are normalized by
    /// <see cref="SELVOBEX.POS.Desktop.ThermalClarity.Normalize"/> before they reach this value.
    /// </summary>
    public string ThermalClarity { get; init; } = "HIGH";

    /// <summary>
    /// Shows each serialized line's serial number(s) in the receipt's item table. Off by
    /// default.
    /// </summary>
    public bool ShowSerialNumbers { get; init; } = false;

    /// <summary>
    /// Shows the currency code beside receipt amounts. On by default.
    /// </summary>
    public bool ShowCurrency { get; init; } = true;

    /// <summary>
    /// Optional image printed in the receipt footer.
    /// </summary>
    public string FooterLogoPath { get; init; } = "";

    /// <summary>
    /// Size of the document logo as a percentage.
    /// </summary>
    public int LogoScalePercent { get; init; } = 100;

    /// <summary>
    /// Size of the footer image as a percentage.
    /// </summary>
    public int FooterLogoScalePercent { get; init; } = 100;

    /// <summary>
    /// Customer-facing return/exchange policy.
    /// </summary>
    public string ReturnPolicy { get; init; } = "";

    /// <summary>
    /// Lets an operator print the footer logo even when the QR is disabled.
    /// </summary>
    public bool ShowFooterLogoWhenNoQr { get; init; } = false;

    /// <summary>
    /// Optional branch block shown below the main company identity when Show Branch is on.
    /// </summary>
    public bool ShowBranch { get; init; } = false;
    /// <summary>
    /// Each branch value below is paired with its own Show flag, and BranchLines prints a value
    /// only when both are set.
    /// </summary>
    public string BranchAddress { get; init; } = "";
    public bool ShowBranchAddress { get; init; } = false;
    public string BranchPhone { get; init; } = "";
    public bool ShowBranchPhone { get; init; } = false;
    public string BranchCommercialRegistration { get; init; } = "";
    public bool ShowBranchCommercialRegistration { get; init; } = false;

    /// <summary>
    /// Returns up to four lines in a fixed order: branch name, address, phone, then commercial
    /// registration. The Name flag is true only for the branch name line, which carries no prefix.
    /// For example, with english true, ShowBranchPhone on and BranchPhone " 123 ", the list holds
    /// ("Branch mobile: 123", false).
    /// </summary>
    public IReadOnlyList<(string Text, bool Name)> BranchLines(bool english)
    {
        var lines = new List<(string Text, bool Name)>();
        Add(ShowBranch, Branch, "", "", name: true);
        Add(ShowBranchAddress, BranchAddress, "عنوان الفرع: ", "Branch address: ");
        Add(ShowBranchPhone, BranchPhone, "جوال الفرع: ", "Branch mobile: ");
        Add(ShowBranchCommercialRegistration, BranchCommercialRegistration, "سجل الفرع: ", "Branch CR: ");
        return lines;
        // Local helper that captures the list and the english flag. It skips a line when its flag
        // is off or its value is null or whitespace, and it trims the value before adding the
        // Arabic or English prefix.
        void Add(bool show, string value, string ar, string en, bool name = false)
        {
            if (show && !string.IsNullOrWhiteSpace(value))
                lines.Add(((english ? en : ar) + value.Trim(), name));
        }
    }

    /// <summary>
    /// Loads print options from settings.
    /// ShowDialog defaults to true.
    /// </summary>
    public static async Task<ReceiptPrintOptions> LoadAsync(
        IApplicationSettingsService settings,
        bool? forceDialog = null)
    {
        // Awaited before any setting is read, so this refresh always completes before the options
        // are built.
        await ReceiptDesigns.RefreshAsync(settings);
        var companyName = await Get("Company.Name", "SELVOBEX");
        var address = await Get("Company.Address", "");
        var phone = await Get("Company.Phone", "");
        var taxNumber = await Get("Company.TaxNumber", "");
        var footer = await Get("Print.Footer", "");
        var paperSize = await Get("Print.PaperSize", "80mm");
        var printerName = await Get("Print.ReceiptPrinter", "");

        // A non-null forceDialog wins outright and the setting is never read. For example, passing
        // false suppresses the dialog even if Print.ShowDialog is "true". Passing null reads the
        // setting, and it defaults to true when the key is missing or unparseable.
        var show = forceDialog ?? await GetBool("Print.ShowDialog", true);
        var template = await Get("Print.Template", "Standard");
        var logoPath = await Get("Company.LogoPath", "");
        var showLogo = await GetBool("Print.ShowLogo", true);
        var showAddress = await GetBool("Print.ShowAddress", true);
        var showTax = await GetBool("Print.ShowTaxNumber", true);
        var showCustomer = await GetBool("Print.ShowCustomer", true);
        var showCashier = await GetBool("Print.ShowCashier", true);
        var showDiscount = await GetBool("Print.ShowDiscount", true);
        var showTaxes = await GetBool("Print.ShowTax", true);
        var showPayments = await GetBool("Print.ShowPayments", true);
        var showNotes = await GetBool("Print.ShowNotes", true);
        var showFooter = await GetBool("Print.ShowFooter", true);
        var logoSize = await Get("Print.LogoSize", "Medium");
        var boldText = await GetBool("Print.BoldText", false);
        var branch = await Get("Company.Branch", "");
        var commercialRegistration = await Get("Company.CommercialRegistration", "");
        var orderLabel = await Get("Shift.OrderLabel", "");

        // Any positional parameters not passed here keep their record defaults until the with
        // block sets them. The with block builds a copy, setting the init-only properties, and its
        // awaits run top to bottom one at a time. ShowItemNotes falls back to the value already
        // read for showNotes, so an unset item-notes key follows the general notes switch.
        // FontScalePercent is clamped to the range 70 to 180: a stored 200 becomes 180, a stored
        // 50 becomes 70, and a non-numeric value becomes 100.
        var options = new ReceiptPrintOptions(
            companyName, address, phone, taxNumber, footer,
            paperSize, printerName, show, template, logoPath, showLogo,
            showAddress, showTax, showCustomer, showCashier, showDiscount,
            showTaxes, showPayments, showNotes, showFooter,
            logoSize, boldText, branch, commercialRegistration,
            orderLabel) with
        {
            FooterLogoPath = await Get("Company.FooterLogoPath", ""),
            ReturnPolicy = await Get("Print.ReturnPolicy", ""),
            ShowFooterLogoWhenNoQr = await GetBool("Print.FooterLogoWhenNoQr", false),
            ShowProductCode = await GetBool("Print.ShowProductCode", false),
            // Serial numbers only print when the current user holds the serial view permission.
            ShowSerialNumbers = await GetBool("Print.ShowSerialNumbers", false)
                && SELVOBEX.POS.Desktop.AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>().HasPermission("products.serial.view"),
            ShowUnit = await GetBool("Print.ShowUnit", true),
            ShowOrderNumber = await GetBool("Print.ShowOrderNumber", true),
            ShowItemNotes = await GetBool("Print.ShowItemNotes", showNotes),
            ShowItemDiscount = await GetBool("Print.ShowItemDiscount", false),
            FontScalePercent = Math.Clamp(await GetInt("Print.FontScalePercent", 100), 70, 180),
            ItemSeparators = await GetBool("Print.ItemSeparators", true),
            ThermalClarity = SELVOBEX.POS.Desktop.ThermalClarity.Normalize(await Get("Print.ThermalClarity", "HIGH")),
            ShowBranch = await GetBool("Print.ShowBranch", false),
            BranchAddress = await Get("Company.BranchAddress", ""),
            ShowBranchAddress = await GetBool("Print.ShowBranchAddress", false),
            BranchPhone = await Get("Company.BranchPhone", ""),
            ShowBranchPhone = await GetBool("Print.ShowBranchPhone", false),
            BranchCommercialRegistration = await Get("Company.BranchCommercialRegistration", ""),
            ShowBranchCommercialRegistration = await GetBool("Print.ShowBranchCommercialRegistration", false)
        };
        // Picks the first route whose Role is exactly "cashier", using a case-sensitive string
        // comparison. If there are no routes, or none match, the result is null.
        var cashier = (await PrinterRoutes.LoadAsync(settings)).FirstOrDefault(x => x.Role == "cashier");
        // A cashier route replaces only paper size, printer name and template. All other options,
        // including ShowDialog, keep their loaded values.
        return cashier is null ? options : options with { PaperSize = cashier.Paper, PrinterName = cashier.Printer, Template = cashier.Template };

        // The value is returned as stored and falls back only when the service returns null. Every
        // read passes a default cancellation token, so the whole load cannot be cancelled by the
        // caller.
        async Task<string> Get(string key, string fallback = "")
            => await settings.GetAsync(key, default(CancellationToken)) ?? fallback;

        // Uses bool.TryParse, which accepts "true" or "false" in any letter case. Any other text,
        // or a missing key, yields the fallback. For example, "1" or "yes" returns the fallback,
        // not true.
        async Task<bool> GetBool(string key, bool fallback = true)
            => bool.TryParse(await settings.GetAsync(key, default(CancellationToken)), out var value) ? value : fallback;

        // A value that int.TryParse rejects, such as "abc" or one beyond the Int32 range, yields
        // the fallback. The caller applies any range limit.
        async Task<int> GetInt(string key, int fallback)
            => int.TryParse(await settings.GetAsync(key, default(CancellationToken)), out var value) ? value : fallback;
    }
}
