/*
 * Immutable record for one purchase suggestion; two instances are equal when all seven values
 * match.
 */
namespace SELVOBEX.POS.Persistence.Services;

public sealed record PurchaseSuggestion(
    Guid ProductId,
    string Name,
    decimal Sold,
    decimal Stock,
    decimal Incoming,
    decimal Minimum,
    decimal Quantity);
