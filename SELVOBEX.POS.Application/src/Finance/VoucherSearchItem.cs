namespace SELVOBEX.POS.Application.Finance;

/// <summary>View row for voucher search/history screens.</summary>
public sealed record VoucherSearchItem(
    Guid Id,
    string Number,
    DateTime DateUtc,
    decimal Amount,
    string? Reference);
