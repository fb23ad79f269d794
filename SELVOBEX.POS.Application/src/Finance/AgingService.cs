/*
 * Declares immutable records that carry report, voucher, allocation and period data; being
 * records, they compare by content, and nothing here checks amounts or dates.
 */
using Microsoft.Extensions.DependencyInjection;

namespace SELVOBEX.POS.Application.Finance;

public sealed record AgingPartner(Guid Id, string Name, decimal BookBalance, decimal InvoiceBalance, decimal UnallocatedAdjustment, bool RequiresReview);
public sealed record AgingReport(bool Purchase, IReadOnlyList<AgingLine> Lines, IReadOnlyList<AgingPartner> Partners);
public sealed record SettlementVoucher(Guid Id, string Number, Guid PartnerId, DateTime DateUtc, decimal Amount, decimal Available);
public sealed record AllocationView(Guid Id, string Voucher, string Invoice, decimal Amount, string Reason);
/// <summary>
/// ReopenReason and ReopenedUtc default to null when omitted, so a closed period can be built
/// without them.
/// </summary>
public sealed record PeriodView(Guid Id, DateTime StartUtc, DateTime EndUtc, bool Closed, string Reason, DateTime RecordedUtc, string SnapshotSha256, string SnapshotJson, string? ReopenReason = null, DateTime? ReopenedUtc = null);
