/*
 * Reads a snapshot of terminal balances for one operation source filter and acting user.
 */
using SELVOBEX.POS.Application.Identity;
namespace SELVOBEX.POS.Application.Finance;
public interface ITerminalBalanceService
{
    Task<TerminalBalanceSnapshot> ReadAsync(OperationSourceFilter source, Guid actor,
        CancellationToken ct = default);
}
