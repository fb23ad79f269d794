/*
 * Holds treasury records: fees charged on card payments for a document, corrections to opening
 * balances, and cash counts made when a shift opens.
 */
using System.ComponentModel.DataAnnotations;
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Finance;

public sealed class CardFeeCharge : AuditableEntity
{
    /// <summary>
    /// Together with DocumentId this names the source document by type text, not by a typed foreign
    /// key.
    /// </summary>
    [MaxLength(24)] public string DocumentType { get; set; } = "";
    public Guid DocumentId { get; set; }
    public Guid AccountId { get; set; }
    public Guid? ShiftId { get; set; }
    public decimal CardAmount { get; set; }
    public decimal RatePercent { get; set; }
    /// <summary>
    /// Stored beside CardAmount and RatePercent; nothing here recomputes Fee from them.
    /// </summary>
    public decimal Fee { get; set; }
}

public sealed class OpeningBalanceCorrection : AuditableEntity
{
    public Guid PostingId { get; set; }
    public Guid OperationId { get; set; }
    [MaxLength(480)] public string Reason { get; set; } = "";
    public decimal Delta { get; set; }
    public decimal ApprovedAmount { get; set; }
    public DateTime EffectiveAtUtc { get; set; }
}

public sealed class ShiftOpeningCount : AuditableEntity
{
    public Guid ShiftId { get; set; }
    public decimal BookBalance { get; set; }
    /// <summary>
    /// Counted and BookBalance are both stored, and their difference is not.
    /// </summary>
    public decimal Counted { get; set; }
}
