/*
 * Immutable value records that carry shift-closing report rows; the voucher type comes from the
 * finance domain.
 */
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Application.Shifts;

public sealed record ShiftClosingVoucher(string Number, VoucherType Type, decimal Amount, string Party, string Description);
public sealed record ShiftClosingPurchaseTotals(int Count, decimal Total, decimal Paid, decimal Due, decimal Discounts);
/// <summary>
/// ProductId may be null, so a row can lack a product id; Quantity is decimal, allowing fractional
/// amounts.
/// </summary>
public sealed record ShiftClosingItem(Guid? ProductId, string Name, string Employee, decimal Quantity);
public sealed record ShiftClosingAccount(string Name, decimal Balance);
