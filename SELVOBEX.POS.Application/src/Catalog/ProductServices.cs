/*
 * Product-level service contracts: barcodes, model matrices and exchange returns, movement
 * reports, purchase prices, spreadsheet import and export, and sale units. Writes and reports take
 * the acting user's Guid, and the spreadsheet methods work on a file path string.
 */
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Application.Catalog;

public interface IProductBarcodeService
{
    Task<IReadOnlyList<ProductBarcodeView>> ListAsync(Guid productId, CancellationToken ct = default);
    Task<Guid> AddAsync(ProductBarcodeInput input, Guid actor, CancellationToken ct = default);
    Task RemoveAsync(Guid id, Guid actor, CancellationToken ct = default);
}

public interface IProductModelService
{
    /// <summary>
    /// SaveAsync, MatrixAsync and ForProductAsync all return a ProductModelMatrix, reached either
    /// from a model id or from one product id.
    /// </summary>
    Task<ProductModelMatrix> SaveAsync(ProductModelInput input, Guid actor, CancellationToken ct = default);
    Task<IReadOnlyList<ProductModelSummary>> ListAsync(string query, CancellationToken ct = default);
    Task<ProductModelMatrix> MatrixAsync(Guid modelId, CancellationToken ct = default);
    Task<ProductModelMatrix> ForProductAsync(Guid productId, CancellationToken ct = default);
    Task<IReadOnlyList<ExchangeLine>> ExchangeLinesAsync(Guid invoiceId, CancellationToken ct = default);
    Task<bool> AnyAsync(CancellationToken ct = default);
    /// <summary>
    /// Identifies the sold line by invoice id and line id; ExchangeLinesAsync takes the same
    /// invoice id.
    /// </summary>
    Task<ProductExchangeResult> ExchangeReturnAsync(Guid invoiceId, Guid lineId, decimal quantity, Guid newProductId, Guid actor,
        CancellationToken ct = default);
}

public interface IProductMovementService
{
    Task<ProductMovementReport> RunAsync(ProductMovementFilter filter, Guid actor, CancellationToken ct = default);
}

public interface IProductPurchasePrices
{
    /// <summary>
    /// A constant on an interface, readable as IProductPurchasePrices.Capability without an
    /// instance.
    /// </summary>
    public const string Capability = "product-purchase-prices-v1";

    Task<IReadOnlyDictionary<Guid, decimal>> ReadAsync(IReadOnlyList<Guid> productIds, CancellationToken ct = default);
}

public interface IProductSpreadsheetService
{
    Task ExportAsync(string path, CancellationToken cancellationToken = default);
    Task<ProductImportResult> ImportAsync(string path, Guid userId, CancellationToken cancellationToken = default);
}

public interface IProductUnitService
{
    Task<ProductUnitSet> GetAsync(Guid productId, Guid actorId, CancellationToken ct = default);
    /// <summary>
    /// The default sale unit is passed separately from the list of additional units.
    /// </summary>
    Task SaveAsync(Guid productId, IReadOnlyList<ProductUnitOptionInput> additionalUnits, Guid defaultSaleUnitId, Guid actorId,
        CancellationToken ct = default);
    Task UseBaseSaleUnitsAsync(IReadOnlyList<Guid> productIds, Guid actorId, CancellationToken ct = default);
}
