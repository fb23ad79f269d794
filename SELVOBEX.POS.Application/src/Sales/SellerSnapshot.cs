/*
 * Captures the seller's registration, tax and address details as one immutable value for issuing
 * electronic invoices.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Application.Sales;

/// <summary>
/// IdentifierScheme defaults to "CRN" and Identifier to null, so callers may leave out both; every
/// other field must be supplied.
/// </summary>
public sealed record SellerSnapshot(
    string NameAr,
    string NameEn,
    string VatNumber,
    string CommercialRegistration,
    string Address,
    string Street,
    string Building,
    string District,
    string City,
    string PostalCode,
    string Country,
    string IdentifierScheme = "CRN",
    string? Identifier = null);
