/*
 * Pairs an enabled flag with a read-only list of terminal ids.
 */
namespace SELVOBEX.POS.Application.Finance;

public sealed record EmployeeDeviceAccess(bool Enabled, IReadOnlyList<Guid> TerminalIds);
