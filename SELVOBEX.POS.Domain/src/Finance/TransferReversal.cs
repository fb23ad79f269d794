/*
 * Adds audit stamps from AuditableEntity and a reason of up to 240 characters to the pairing of
 * two transfer ids.
 */
using System.ComponentModel.DataAnnotations;
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Finance;

/// <summary>Link between an original transfer and its compensating transfer.</summary>
public sealed class TransferReversal : AuditableEntity
{
    public Guid TransferId { get; set; }
    public Guid ReversingTransferId { get; set; }
    [MaxLength(240)] public string Reason { get; set; } = "";
}
