/*
 * Turns a user's stored setting into SalePaymentAccess flags and checks payment methods against
 * them. Key names the setting, Read parses its value, and Allows maps a method to its flag, where
 * a null method means Mixed and any unlisted method is refused.
 */
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Application.Sales;

/// <summary>Helpers for the per-user sale-payment restriction stored as a Setting.</summary>
public static class SalePaymentPolicy
{
    public const string Prefix = "Sales.PaymentAccess.";

    public const string ContextKey = "paymentAccess";

    /// <summary>
    /// "D" is the hyphenated GUID form, so each user has one fixed key under Prefix.
    /// </summary>
    public static string Key(Guid userId) => Prefix + userId.ToString("D");

    /// <summary>
    /// Reads a user's stored flags. No Setting row means unrestricted; a malformed or out-of-range value means no access.
    /// </summary>
    public static SalePaymentAccess Read(string? value)
    {
        if (value is null) return SalePaymentAccess.All;
        // For example, "7" becomes flags 7, while "32", "-1" or "abc" give None rather than
        // partial access.
        return int.TryParse(value, out var bits) && bits is >= 0 and <= 31
            ? (SalePaymentAccess)bits
            : SalePaymentAccess.None;
    }

    /// <summary>Whether the operator may take this payment method.</summary>
    public static bool Allows(this SalePaymentAccess access, PaymentMethod? method) => method switch
    {
        PaymentMethod.Cash => access.HasFlag(SalePaymentAccess.Cash),
        PaymentMethod.Card => access.HasFlag(SalePaymentAccess.Card),
        PaymentMethod.Transfer => access.HasFlag(SalePaymentAccess.Transfer),
        PaymentMethod.Credit => access.HasFlag(SalePaymentAccess.Credit),
        // No method stands for the Mixed tender.
        null => access.HasFlag(SalePaymentAccess.Mixed),
        _ => false,
    };
}
