/*
 * Trading partners. BusinessPartner holds what customers and suppliers share: number, names,
 * contact and national-address fields, tax identifiers, opening and current balance. Customer adds
 * a credit limit and loyalty points; Supplier adds nothing of its own. Both are soft-deletable.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Partners;

public abstract class BusinessPartner : SoftDeletableEntity
{
    public string Number { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? NameEn { get; set; }
    public string? Mobile { get; set; }
    public string? TaxNumber { get; set; }
    public string? CommercialRegistration { get; set; }
    /// Identifier other than the VAT number (national id, iqama ...) and its scheme code.
    public string? OtherId { get; set; }
    public string? OtherIdType { get; set; }
    public string? Address { get; set; }
    public string? Street { get; set; }
    public string? Building { get; set; }
    public string? District { get; set; }
    public string? City { get; set; }
    public string? PostalCode { get; set; }
    public string Country { get; set; } = "SA";
    public string? Notes { get; set; }
    public decimal OpeningBalance { get; set; }
    public decimal CurrentBalance { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed class Customer : BusinessPartner
{
    public decimal CreditLimit { get; set; }
    public int LoyaltyPoints { get; set; }
}

public sealed class Supplier : BusinessPartner
{
}
