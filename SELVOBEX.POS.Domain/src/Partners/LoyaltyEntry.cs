/*
 * One movement of a customer's loyalty points: points earned or redeemed on a sale, reversed by a
 * return, or adjusted by hand. BalanceAfter is the customer's point balance after it; (ReferenceId,
 * Kind) is unique, so a document moves points of one kind only once.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Partners;

public sealed class LoyaltyEntry : AuditableEntity
{
    public Guid CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public string Kind { get; set; } = string.Empty;
    public int Points { get; set; }
    public int BalanceAfter { get; set; }
    public Guid ReferenceId { get; set; }
    public string Description { get; set; } = string.Empty;
}
