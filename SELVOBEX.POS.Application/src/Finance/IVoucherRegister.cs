/*
 * Searches the voucher register one page at a time for an actor, and reverses a transfer,
 * returning a string.
 */
namespace SELVOBEX.POS.Application.Finance;

public interface IVoucherRegister
{
    Task<VoucherRegisterPage> SearchAsync(VoucherRegisterFilter filter, Guid actor,
        CancellationToken ct = default);

    Task<string> ReverseTransferAsync(Guid id, string reason, Guid actor, CancellationToken ct = default);
}
