/*
 * Ledger postings. An AccountEntry moves one account's balance by Amount and records the balance
 * before and after, the kind of movement and the document it came from (ReferenceType and
 * ReferenceId). An AccountTransfer moves money between two accounts and is posted as a pair of
 * entries.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Finance;

public sealed class AccountEntry : AuditableEntity
{
    public Guid AccountId { get; set; }
    public FinancialAccount Account { get; set; } = null!;
    public FinancialEntryType Type { get; set; }
    public decimal Amount { get; set; }
    public decimal BalanceBefore { get; set; }
    public decimal BalanceAfter { get; set; }
    public DateTime EntryDateUtc { get; set; } = DateTime.UtcNow;
    public string ReferenceType { get; set; } = string.Empty;
    public Guid ReferenceId { get; set; }
    public string? Description { get; set; }
}

public sealed class AccountTransfer : AuditableEntity
{
    public string Number { get; set; } = string.Empty;
    public Guid FromAccountId { get; set; }
    public FinancialAccount FromAccount { get; set; } = null!;
    public Guid ToAccountId { get; set; }
    public FinancialAccount ToAccount { get; set; } = null!;
    public decimal Amount { get; set; }
    public DateTime TransferDateUtc { get; set; } = DateTime.UtcNow;
    public string? Notes { get; set; }
}

/// Marker whose name tags bank-transfer payments and their postings.
public static class BankTransfer
{
}
