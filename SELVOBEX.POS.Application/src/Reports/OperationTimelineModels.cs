/*
 * Holds the data shapes and lookup tables for showing the operation timeline. An interpreted
 * document pairs a timeline row with label/value fields and item lines; lines leave price,
 * discount and total nullable, while quantity is always present. A kind code string is the key for
 * two lookups: its bilingual name in Names, and the rights checked before its document is
 * previewed. Payment methods and report references get their own labels. Every label is one string
 * with Arabic first and English after " / ". The only shared state is the name dictionary, built
 * once and exposed through a read-only interface.
 */
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Application.Reports;

/// <summary>One interpreted field in an operation document.</summary>
public sealed record OperationTimelineField(string Label, string Value);

/// <summary>One line of an operation document.</summary>
public sealed record OperationTimelineLine(
    string Name,
    decimal Quantity,
    decimal? Price,
    decimal? Discount,
    decimal? Total);

/// <summary>Interpreted document linked to a timeline row.</summary>
public sealed record OperationTimelineDocument(
    OperationTimelineRow Operation,
    IReadOnlyList<OperationTimelineField> Fields,
    IReadOnlyList<OperationTimelineLine> Lines);

/// <summary>Operation kind catalogue supporting localized presentation.</summary>
public static class OperationTimelineKinds
{
    /// <summary>
    /// Keys use the default ordinal, case-sensitive comparer, so "sale" is not found. The indexer
    /// throws for a code not listed here, so a new kind needs an entry. SIGN_IN and REPORT_OPEN
    /// have names here but no case of their own in PreviewPermissions.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Names =
        new Dictionary<string, string>()
        {
            ["SALE"] = "فاتورة بيع / Sale invoice",
            ["SALE_RETURN"] = "مرتجع مبيعات / Sales return",
            ["DEBIT"] = "إشعار مدين / Debit note",
            ["PURCHASE"] = "فاتورة شراء / Purchase invoice",
            ["PURCHASE_RETURN"] = "مرتجع مشتريات / Purchase return",
            ["RECEIPT"] = "سند قبض / Receipt voucher",
            ["PAYMENT"] = "سند صرف / Payment voucher",
            ["EXPENSE"] = "مصروف / Expense",
            ["VOUCHER_CANCEL"] = "إلغاء سند / Voucher cancelled",
            ["TRANSFER"] = "تحويل حسابات / Account transfer",
            ["TRANSFER_CANCEL"] = "إلغاء تحويل / Transfer cancelled",
            ["SHIFT_OPEN"] = "فتح مناوبة / Shift opened",
            ["SHIFT_CLOSE"] = "إقفال مناوبة / Shift closed",
            ["REVISION"] = "تعديل فاتورة / Invoice revision",
            ["LEGACY_RETURN"] = "مرتجع محفوظ / Archived return",
            ["STOCK_ADJUST"] = "تسوية مخزون / Stock adjustment",
            ["STOCK_TRANSFER"] = "نقل مستودعي / Warehouse transfer",
            ["FINANCIAL_EDIT"] = "تعديل مستند مالي / Financial edit",
            ["SHIFT_SETTLE"] = "تسوية فرق إقفال / Closing difference settled",
            ["SIGN_IN"] = "تسجيل دخول / Sign-in",
            ["REPRINT"] = "إعادة طباعة / Reprint",
            ["REPORT_OPEN"] = "فتح تقرير / Report opened",
        };
}

/// <summary>User/supervisor rights required to see an operation document.</summary>
public static class OperationTimelineAccess
{
    /// <summary>
    /// Codes match exactly and case-sensitively, and each call returns a new array. VOUCHER_CANCEL
    /// lists the union of the three voucher kinds' rights, five in all. REVISION and LEGACY_RETURN
    /// list both the purchase and the sales-history rights. SIGN_IN, REPORT_OPEN and any unknown
    /// code fall to the default timeline right.
    /// </summary>
    public static string[] PreviewPermissions(string kind) => kind switch
    {
        "SALE"
            or "SALE_RETURN"
            or "DEBIT"
            or "REPRINT"
        => ["sales.history.view"],
        "PURCHASE" or "PURCHASE_RETURN" => ["purchases.view"],
        "REVISION" or "LEGACY_RETURN" => ["purchases.view", "sales.history.view"],
        "RECEIPT" => ["vouchers.create", "vouchers.receipt.create", "accounts.manage"],
        "PAYMENT" => ["vouchers.create", "vouchers.payment.create", "accounts.manage"],
        "EXPENSE" => ["vouchers.create", "vouchers.expense.create", "accounts.manage"],
        "VOUCHER_CANCEL" => ["vouchers.create", "vouchers.receipt.create", "vouchers.payment.create", "vouchers.expense.create", "accounts.manage"],
        "TRANSFER" or "TRANSFER_CANCEL" => ["transfers.create"],
        "SHIFT_CLOSE" or "SHIFT_OPEN" or "SHIFT_SETTLE" => ["shifts.manage"],
        "STOCK_TRANSFER" or "STOCK_ADJUST" => ["products.view"],
        "FINANCIAL_EDIT" => ["transfers.create", "vouchers.create"],
        _ => ["reports.operations.timeline"],
    };
}

/// <summary>Money-movement filters.</summary>
public sealed record OperationTimelineMoneyFilter(
    OperationTimelineFilter Query,
    Guid? AccountId = null,
    PaymentMethod? PaymentMethod = null);

/// <summary>Account option for money-movement filters.</summary>
public sealed record OperationTimelineMoneyAccount(
    Guid Id,
    string Number,
    string Name,
    AccountType Type);

/// <summary>Localized labels for payment methods and reports.</summary>
public static class OperationTimelineLabels
{
    /// <summary>
    /// The discard arm catches any value not listed, including an integer cast to the enum outside
    /// its defined members. These get the Unspecified label instead of throwing.
    /// </summary>
    public static string Payment(PaymentMethod method) => method switch
    {
        PaymentMethod.Cash => "نقدي / Cash",
        PaymentMethod.Card => "شبكة / Card",
        PaymentMethod.Transfer => "تحويل بنكي / Bank transfer",
        PaymentMethod.Credit => "آجل / Credit",
        PaymentMethod.Installment => "تقسيط / Installments",
        _ => "غير محدد / Unspecified",
    };

    /// <summary>
    /// Matching is exact and case-sensitive. An unknown reference comes back unchanged, so "Stock"
    /// yields "Stock", and a null reference also comes back as null.
    /// </summary>
    public static string Report(string reference) => reference switch
    {
        "All" => "حركة النشاط / Activity history",
        "Sales" => "المبيعات والمرتجعات / Sales and returns",
        "Purchases" => "المشتريات / Purchases",
        "Inventory" => "حركة المخزون / Stock movements",
        "Vouchers" => "السندات والمصروفات / Vouchers and expenses",
        "Shifts" => "المناوبات وتسوية الصندوق / Shifts and reconciliation",
        "Business" => "ملخص أداء النشاط / Business performance",
        "Vat" => "ملخص ضريبة المبيعات والمشتريات / Sales and purchase VAT",
        "VatCategories" => "المبيعات حسب الضريبة / Sales by VAT category",
        "TopProducts" => "الأصناف الأكثر مبيعًا / Top-selling products",
        "SalesByCategory" => "المبيعات حسب القسم / Sales by category",
        "SalesByEmployee" => "المبيعات حسب الموظف / Sales by employee",
        "PaymentMethods" => "طرق الدفع / Payment methods",
        _ => reference,
    };
}
