/*
 * Models installment-provider sales. A provider has fee terms and two ledger accounts. A
 * receivable records one invoice's gross and estimated fee. A settlement records a provider
 * payout: gross, fee, fee VAT and net. Allocations spread a settlement across receivables, and fee
 * invoices link to the settlements they cover. Each relation is stored as an id with a nullable
 * navigation property beside it.
 */
using System.ComponentModel.DataAnnotations;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Domain.Finance;

public sealed class InstallmentProvider : AuditableEntity
{
    [MaxLength(200)] public string Name { get; set; } = "";
    /// <summary>
    /// Kept separately from Name and allowed more characters; the entity does not derive it from
    /// Name.
    /// </summary>
    [MaxLength(300)] public string NameKey { get; set; } = "";
    public bool Enabled { get; set; }
    public decimal FeeRate { get; set; }
    public decimal FixedFee { get; set; }
    public Guid ReceivableAccountId { get; set; }
    /// <summary>
    /// Navigation for ReceivableAccountId; it may be null when not loaded, even though the id is
    /// not nullable.
    /// </summary>
    public FinancialAccount? ReceivableAccount { get; set; }
    public Guid FeeAccountId { get; set; }
    public FinancialAccount? FeeAccount { get; set; }
}

public sealed class InstallmentReceivable : AuditableEntity
{
    public Guid ProviderId { get; set; }
    public InstallmentProvider? Provider { get; set; }
    public Guid InvoiceId { get; set; }
    public SalesInvoice? Invoice { get; set; }
    public Guid? CreditNoteId { get; set; }
    public decimal Gross { get; set; }
    public decimal EstimatedFee { get; set; }
    [MaxLength(120)] public string ProviderReference { get; set; } = "";
    [MaxLength(300)] public string ProviderReferenceKey { get; set; } = "";
}

public sealed class InstallmentSettlement : AuditableEntity
{
    public Guid ProviderId { get; set; }
    public InstallmentProvider? Provider { get; set; }
    public Guid BankAccountId { get; set; }
    public FinancialAccount? BankAccount { get; set; }
    public decimal Gross { get; set; }
    public decimal Fee { get; set; }
    public decimal FeeVat { get; set; }
    /// <summary>
    /// Stored beside FeeVat; nothing here checks that it stays within FeeVat.
    /// </summary>
    public decimal RecoverableFeeVat { get; set; }
    [MaxLength(64)] public string? FeeInvoiceReference { get; set; }
    [MaxLength(64)] public string? FeeInvoiceKey { get; set; }
    [MaxLength(15)] public string? FeeSupplierVatNumber { get; set; }
    /// <summary>
    /// Stored, not computed, so Gross, Fee and Net can disagree unless the code that writes them
    /// keeps them consistent.
    /// </summary>
    public decimal Net { get; set; }
    [MaxLength(120)] public string StatementReference { get; set; } = "";
    [MaxLength(120)] public string StatementReferenceKey { get; set; } = "";
    /// <summary>
    /// Starts empty, so a new settlement has no allocations until they are added.
    /// </summary>
    public List<InstallmentAllocation> Allocations { get; set; } = [];
}

/// <summary>
/// Has no base class, so it has no Id or audit stamps of its own. It applies an Amount of one
/// settlement to one receivable.
/// </summary>
public sealed class InstallmentAllocation
{
    public Guid SettlementId { get; set; }
    public InstallmentSettlement? Settlement { get; set; }
    public Guid ReceivableId { get; set; }
    public InstallmentReceivable? Receivable { get; set; }
    public decimal Amount { get; set; }
}

public sealed class InstallmentFeeInvoice : AuditableEntity
{
    public Guid ProviderId { get; set; }
    public InstallmentProvider? Provider { get; set; }
    [MaxLength(120)] public string InvoiceReference { get; set; } = "";
    [MaxLength(160)] public string InvoiceKey { get; set; } = "";
    [MaxLength(15)] public string SupplierVatNumber { get; set; } = "";
    public decimal FeeVat { get; set; }
    public decimal RecoverableVat { get; set; }
    public List<InstallmentFeeInvoiceLink> Settlements { get; set; } = [];
}

/// <summary>
/// Links one settlement to one fee invoice and, like InstallmentAllocation, has no Id of its own.
/// It only has a navigation property toward the fee invoice side.
/// </summary>
public sealed class InstallmentFeeInvoiceLink
{
    public Guid SettlementId { get; set; }
    public Guid FeeInvoiceId { get; set; }
    public InstallmentFeeInvoice? FeeInvoice { get; set; }
}
