/*
 * Declares the product catalogue service contract, along with record shapes for per-item stock
 * movement reports and import results. Bulk barcode filling works in two steps: first a preview,
 * then the confirmed proposals are passed back to be applied. Stock cost has a default body that
 * returns null, so an implementation that does not override it reports no cost.
 */
namespace SELVOBEX.POS.Application.Catalog;

/// <summary>Product (item) management and stock on hand.</summary>
public interface IProductService
{
    Task<bool> HasCatalogMatchAsync(string query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Paging uses page and pageSize. The cancellation token comes before the optional filters, so
    /// a caller that sets any filter must either pass the token by position or name its arguments.
    /// </summary>
    Task<IReadOnlyList<ProductListItem>> SearchAsync(string query, int page, int pageSize, CancellationToken cancellationToken = default,
        Guid? categoryId = null, Guid? productId = null, string? usage = null, bool? scaleProducts = null, Guid? warehouseId = null, string? sortBy = null, bool descending = false, bool favoritesOnly = false);

    Task SetFavoriteAsync(Guid productId, bool favorite, Guid userId, CancellationToken cancellationToken = default);

    Task<bool> AnyFavoriteAsync(CancellationToken cancellationToken = default);

    Task<string> GetNextProductNumberAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the product number, this number is taken per category, so it needs an existing
    /// category id.
    /// </summary>
    Task<string> GetNextCategoryNumberAsync(Guid categoryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns only a new barcode string and is not tied to a product; GenerateMissingBarcodeAsync
    /// is the method that attaches one to an item.
    /// </summary>
    Task<string> GenerateBarcodeAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>ينشئ باركوداً ويخزّنه على صنف قائم يفتقد باركود (إمّا على بلد التعبئة أو على الوحدة الأساسية). يرجع القيمة المُنشأة.</summary>
    Task<string> GenerateMissingBarcodeAsync(Guid productId, Guid? unitId, Guid userId, CancellationToken cancellationToken = default);

    /// <summary>يحسب ما سيُغيَّر قبل التنفيذ ليُعرض للمستخدم.</summary>
    Task<BarcodeBulkPreview> PreviewMissingBarcodesAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>ينفّذ التغيير الفعلي بعد تأكيد المستخدم.</summary>
    Task<BarcodeBulkResult> GenerateMissingBarcodesAsync(IReadOnlyList<BarcodeProposal> proposals, Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle getting no input back for the id.
    /// </summary>
    Task<ProductInput?> GetAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the saved product's id, so the caller can reload it with GetAsync.
    /// </summary>
    Task<Guid> SaveAsync(ProductInput input, Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a list of QuickProductResult for the batch rather than a single id.
    /// </summary>
    Task<IReadOnlyList<QuickProductResult>> AddQuickBatchAsync(QuickProductBatch input, Guid userId, CancellationToken cancellationToken = default);

    Task AdjustStockAsync(StockAdjustmentInput input, Guid userId, CancellationToken cancellationToken = default);

    /// <summary>متوسط التكلفة الحالي للصنف وقيمة رصيده.</summary>
    public Task<ProductStockCostInfo?> GetStockCostAsync(Guid id, Guid userId, CancellationToken cancellationToken = default) => Task.FromResult<ProductStockCostInfo?>(null);
}

/// <summary>حركات مخزون صنف واحد في فترة زمنية، للتقرير المفصّل.</summary>
public sealed record ProductMovementFilter(Guid ProductId, DateTime From, DateTime To, Guid? WarehouseId = null, int Page = 1, int PageSize = 200);

/// <summary>سطر حركة واحد لصنف في تقرير حركة الصنف التفصيلي.</summary>
public sealed record ProductMovementRow(
    Guid Id, DateTime DateUtc, string Kind, string? DocumentNumber,
    string? Warehouse, string? WarehouseEn,
    decimal Incoming, decimal Outgoing,
    string? Notes);

/// <summary>تقرير حركة صنف تفصيلي: بيانات الصنف مع رصيد الافتتاح والإقفال وسطوره.</summary>
public sealed record ProductMovementReport(
    string Number, string Name, string NameEn, string Unit, string UnitEn,
    decimal Opening, decimal Incoming, decimal Outgoing, decimal Closing,
    int TotalRows,
    IReadOnlyList<ProductMovementRow> Rows);
/// <summary>
/// Holds the counts of added, updated and failed rows, with the error messages collected during the
/// import.
/// </summary>
public sealed record ProductImportResult(int Added, int Updated, int Failed, IReadOnlyList<string> Errors);
