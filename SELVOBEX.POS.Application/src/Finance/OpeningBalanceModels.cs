/*
 * Records for opening balances: an input for entering one, a view carrying its amount, approved
 * amount and target name, a correction input naming expected and new amounts, and a target with
 * display name and balance.
 */
namespace SELVOBEX.POS.Application.Finance;

public sealed record OpeningBalanceInput(
    string Kind,
    Guid TargetId,
    decimal Amount,
    DateTime LocalDate,
    string? Reason);

public sealed record OpeningBalanceView(
    Guid Id,
    string Kind,
    Guid TargetId,
    string? TargetName,
    decimal Amount,
    decimal ApprovedAmount,
    DateTime Date,
    string? Reason);

public sealed record OpeningCorrectionInput(
    Guid OperationId,
    Guid PostingId,
    decimal ExpectedAmount,
    decimal NewAmount,
    string? Reason);

public sealed record OpeningTarget(Guid Id, string DisplayName, decimal Balance);
