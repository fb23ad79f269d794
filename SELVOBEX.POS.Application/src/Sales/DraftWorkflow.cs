/*
 * Defines the immutable records a sales draft travels in: the input used to create one and the
 * summary returned when it is listed.
 */
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Application.Sales;

/// <summary>
/// PartnerId and ValidUntilUtc may both be null, and ValidUntilUtc is null when it is not passed.
/// </summary>
public sealed record DraftInput(Guid? PartnerId, IReadOnlyList<DraftLineInput> Lines, string Notes, DateTime? ValidUntilUtc = null);

public sealed record DraftSummary(
    Guid Id,
    string Number,
    DateTime CreatedAtUtc,
    string PartnerName,
    Guid? PartnerId,
    decimal GrandTotal,
    DraftStatus Status,
    string Notes,
    DateTime? ValidUntilUtc,
    IReadOnlyList<DraftLine> Lines,
    decimal Subtotal,
    decimal DiscountTotal,
    decimal TaxTotal);
