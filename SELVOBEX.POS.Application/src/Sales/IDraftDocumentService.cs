/*
 * Saves and lists two draft kinds, quotes and purchase requests, which share one DraftInput and
 * DraftSummary shape.
 */
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Application.Sales;

public interface IDraftDocumentService
{
    Task<DraftSummary> SaveQuoteAsync(DraftInput input, Guid userId, CancellationToken ct = default);
    Task<DraftSummary> SavePurchaseRequestAsync(DraftInput input, Guid userId,
        CancellationToken ct = default);
    /// <summary>
    /// Both list filters are optional, since status and search are nullable.
    /// </summary>
    Task<IReadOnlyList<DraftSummary>> QuotesAsync(DraftStatus? status, string? search, Guid userId,
        CancellationToken ct = default);
    Task<IReadOnlyList<DraftSummary>> PurchaseRequestsAsync(DraftStatus? status, string? search,
        Guid userId, CancellationToken ct = default);
    /// <summary>Open purchase requests the login screen flags.</summary>
    Task<int> OpenPurchaseRequestCountAsync(Guid userId, CancellationToken ct = default);
    /// <summary>
    /// One cancel call serves both kinds; the quote flag tells which kind the id belongs to.
    /// </summary>
    Task CancelAsync(Guid id, bool quote, Guid userId, CancellationToken ct = default);
}
