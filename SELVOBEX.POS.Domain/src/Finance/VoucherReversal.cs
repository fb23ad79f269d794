/*
 * Ties a voucher id to a reversal number and a reason, with a navigation property that stays null
 * unless it is loaded.
 */
using System.ComponentModel.DataAnnotations;
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Finance;

/// <summary>Record of a reversed finance voucher.</summary>
public sealed class VoucherReversal : AuditableEntity
{
    public Guid VoucherId { get; set; }
    public Voucher? Voucher { get; set; }
    [MaxLength(80)] public string Number { get; set; } = "";
    [MaxLength(240)] public string Reason { get; set; } = "";
}
