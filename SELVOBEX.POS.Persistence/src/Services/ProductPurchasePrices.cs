/*
 * Returns purchase prices keyed by product id, after first recording an audited read with the user
 * and the number of products asked for. The lookup bypasses query filters, so products those
 * filters would hide are still priced.
 */
using Microsoft.EntityFrameworkCore;

using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// The products' PURCHASE PRICE — the capability the purchasing catalogue consumes.
///
/// It exists so that the deliberate, governed act of reading past the query filters stays
/// attributable: <c>IgnoreQueryFilters</c> here is <em>named</em>,
/// and the read is not silent (it writes an audit row first).
///
/// Audited, policy-free.
///</summary>
public sealed class ProductPurchasePrices : IProductPurchasePrices
{
    private readonly PosDbContext db;
    private readonly ICurrentUser user;

    public ProductPurchasePrices(PosDbContext db, ICurrentUser user)
    {
        this.db = db;
        this.user = user;
    }

    public async Task<IReadOnlyDictionary<Guid, decimal>> ReadAsync(
        IReadOnlyList<Guid> productIds, CancellationToken ct = default)
    {
        // Duplicate ids are removed before counting. Empty input returns an empty dictionary with
        // no audit row and no query.
        var ids = productIds.Distinct().ToArray();
        if (ids.Length == 0) return new Dictionary<Guid, decimal>();

        await AuditBridge.RecordReadAsync(db, user.UserId, AuditEvents.PurchasePriceRead,
            $"product purchase price | {ids.Length}", ct);

        // Requested ids that have no product row are simply missing from the result.
        return await db.Products.IgnoreQueryFilters()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.PurchasePrice })
            .ToDictionaryAsync(x => x.Id, x => x.PurchasePrice, ct);
    }
}
