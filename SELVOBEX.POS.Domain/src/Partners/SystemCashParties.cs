/*
 * The protected walk-in parties: the cash customer (C000001, "عميل نقدي") and the cash supplier
 * (S000001, "مورد نقدي"). Each is bound through a setting whose value is its id; before that binding
 * exists, an older database's row is recognised by its canonical number and name.
 */
namespace SELVOBEX.POS.Domain.Partners;

public static class SystemCashParties
{
    public const string CustomerKey = "Partners.CashCustomerId";
    public const string SupplierKey = "Partners.CashSupplierId";
    public const string CustomerNumber = "C000001";
    public const string SupplierNumber = "S000001";

    static readonly string[] CustomerNames = ["عميل نقدي", "Cash customer"];
    static readonly string[] SupplierNames = ["مورد نقدي", "Cash supplier"];

    public static string Key(bool customer) => customer ? CustomerKey : SupplierKey;

    /// True only for a row with the canonical number and one of the canonical names.
    public static bool IsLegacy(bool customer, string? number, string? name)
        => string.Equals(number?.Trim(), customer ? CustomerNumber : SupplierNumber, StringComparison.OrdinalIgnoreCase)
            && (customer ? CustomerNames : SupplierNames).Any(x => string.Equals(x, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// With a registered id only that row is the cash party; without one, the legacy identity decides.
    public static bool Matches(bool customer, Guid id, string? number, string? name, Guid? registered)
        => registered is { } bound ? bound == id : IsLegacy(customer, number, name);
}
