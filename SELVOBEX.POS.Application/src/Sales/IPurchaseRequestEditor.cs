/*
 * Updates an existing purchase request by id from a new DraftInput and returns the updated
 * summary.
 */
namespace SELVOBEX.POS.Application.Sales;

/// <summary>Full editing of a PENDING purchase request — the screen edits every field, not just
/// the price. A converted request is refused inside the application.</summary>
public interface IPurchaseRequestEditor
{
    Task<DraftSummary> UpdatePurchaseRequestAsync(Guid id, DraftInput input, Guid userId,
        CancellationToken ct = default);
}
