/*
 * Holds two capability string constants and a purchase-document source: SearchAsync returns
 * DocumentSummary from Finance, hence that import, and LinesAsync maps Guids to decimals for one
 * invoice.
 */
using SELVOBEX.POS.Application.Finance;

namespace SELVOBEX.POS.Application.Catalog;

public static class BarcodePurchasePolicy
{
    public const string Capability = "purchase-labels-v1";
    public const string ImportGrantCapability = "purchase-label-import-grant-v1";
}

public interface IBarcodePurchaseSource
{
    Task<IReadOnlyList<DocumentSummary>> SearchAsync(string search, CancellationToken ct = default);
    Task<IReadOnlyDictionary<Guid, decimal>> LinesAsync(Guid invoiceId, CancellationToken ct = default);
}
