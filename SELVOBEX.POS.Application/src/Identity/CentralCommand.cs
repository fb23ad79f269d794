/*
 * Request records for the central server; each pairs a RequestId with its sale, return or
 * shift-change data.
 */
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Application.Identity;

public sealed record CentralSaleCommand(Guid RequestId, CompleteSaleInput Sale);
/// <summary>
/// Reason may be null; Lines holds the returned lines of the invoice InvoiceId names.
/// </summary>
public sealed record CentralReturnCommand(Guid RequestId, Guid InvoiceId,
    IReadOnlyList<ReturnLineInput> Lines, string? Reason);
public sealed record CentralShiftOpen(Guid RequestId, decimal OpeningCash, string? Notes);
/// <summary>
/// Accounts defaults to null, so callers may leave it out; when given, it maps Guid keys to decimal
/// amounts.
/// </summary>
public sealed record CentralShiftClose(Guid RequestId, decimal Cash, decimal Card,
    decimal Transfer, string? Notes,
    IReadOnlyDictionary<Guid, decimal>? Accounts = null);
