/*
 * Reverses vouchers. The reversal number can be read before reversing, and a closed voucher has
 * its own review read and its own reversal call, which takes a treatment string.
 */
namespace SELVOBEX.POS.Application.Finance;

public interface IVoucherCorrectionService
{
    Task<string> GetReversalNumberAsync(Guid voucherId, CancellationToken ct = default);
    Task<string> ReverseAsync(Guid voucherId, string reason, Guid userId,
        CancellationToken ct = default);

    Task<VoucherClosingReview> GetClosingReviewAsync(Guid voucherId, Guid userId,
        CancellationToken ct = default);

    Task<string> ReverseClosedAsync(Guid voucherId, string treatment, string reason,
        Guid userId, CancellationToken ct = default);
}
