/*
 * One check's code, message and pass flag, optionally tied to a user or account.
 */
namespace SELVOBEX.POS.Application.Finance;

public sealed record EmployeeAccountRequirement(
    string Code,
    string Message,
    bool Satisfied,
    Guid? UserId = null,
    Guid? AccountId = null);
