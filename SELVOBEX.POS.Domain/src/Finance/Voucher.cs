/*
 * A receipt, payment or expense voucher: an Amount moved against a required account, optionally
 * against a counter account, a customer or a supplier. A voided voucher keeps its row and number.
 */
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Partners;

namespace SELVOBEX.POS.Domain.Finance;

public sealed class Voucher : AuditableEntity
{
    public string Number { get; set; } = string.Empty;
    public VoucherType Type { get; set; }
    public DateTime VoucherDateUtc { get; set; } = DateTime.UtcNow;
    public Guid AccountId { get; set; }
    public FinancialAccount? Account { get; set; }
    public Guid? CounterAccountId { get; set; }
    public FinancialAccount? CounterAccount { get; set; }
    public Guid? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public Guid? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public decimal Amount { get; set; }
    public string Description { get; set; } = string.Empty;
    public string? PartyName { get; set; }
    public string? PaymentMethod { get; set; }
    public string? ExternalReference { get; set; }
    public bool IsVoided { get; set; }
}
