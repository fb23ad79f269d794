using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Application.Shifts;

/// <summary>
/// Complete printable shift state captured before the shift is closed.
/// Formatting lives in <see cref="ShiftClosingText"/>.
/// </summary>
public sealed record ShiftClosingSnapshot(
    ShiftSummary       Shift,
    string             Employee,
    string             Company,
    int                SaleCount,
    decimal            Sales,
    decimal            Discounts,
    int                RefundCount,
    decimal            Refunds,
    decimal            Increases,
    IReadOnlyList<ShiftClosingVoucher> Vouchers,
    IReadOnlyList<ShiftEmployeeSales>  Staff,
    ShiftClosingPurchaseTotals Purchases,
    IReadOnlyList<ShiftClosingItem>    Items,
    IReadOnlyList<ShiftClosingAccount> Balances);
