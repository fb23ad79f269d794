/*
 * Stock-related contracts: serial numbers per product and warehouse, shelf label selection, expiry
 * batches tied to purchase invoices, and warranty templates, per-product options, sale choices,
 * activation and lookup. Reads here mostly take ids or search strings, while changes take the
 * acting user's Guid.
 */
namespace SELVOBEX.POS.Application.Catalog;

public interface ISerialInventoryService
{
    Task<SerialOptions> GetOptionsAsync(CancellationToken ct = default);
    Task<SerialStockSummary> GetStockAsync(Guid productId, Guid warehouseId, Guid actor, CancellationToken ct = default);
    /// <summary>
    /// Has the same parameters and result type as GetStockAsync.
    /// </summary>
    Task<SerialStockSummary> GetSaleStockAsync(Guid productId, Guid warehouseId, Guid actor, CancellationToken ct = default);
    Task<SerialLookup> FindAsync(string number, Guid actor, CancellationToken ct = default);
    /// <summary>
    /// Takes a list of numbers for a single product and warehouse pair.
    /// </summary>
    Task RegisterAsync(Guid productId, Guid warehouseId, IReadOnlyList<string> numbers, Guid actor, CancellationToken ct = default);
}

public interface IShelfLabelService
{
    /// <summary>
    /// Three ways to pick labels, all returning ShelfLabelItem lists: since a DateTime, by one
    /// category id, or by an explicit collection of product ids.
    /// </summary>
    Task<IReadOnlyList<ShelfLabelItem>> ChangedSinceAsync(DateTime fromUtc, CancellationToken ct = default);
    Task<IReadOnlyList<ShelfLabelItem>> CategoryAsync(Guid categoryId, CancellationToken ct = default);
    Task<IReadOnlyList<ShelfLabelItem>> ProductsAsync(IReadOnlyCollection<Guid> productIds, CancellationToken ct = default);
}

public interface IStockExpiryService
{
    Task<IReadOnlyList<PurchaseExpiryLine>> PurchaseLinesAsync(Guid purchaseInvoiceId, CancellationToken ct = default);
    Task SavePurchaseAsync(Guid purchaseInvoiceId, IReadOnlyList<StockExpiryInput> lines, Guid actor, CancellationToken ct = default);
    Task<Guid> AddAsync(StockExpiryInput input, Guid actor, CancellationToken ct = default);
    Task<IReadOnlyList<StockExpiryAlert>> AlertsAsync(int withinDays, CancellationToken ct = default);
    Task CloseAsync(Guid batchId, Guid actor, CancellationToken ct = default);
}

public interface IWarrantyService
{
    Task<IReadOnlyList<WarrantyTemplateView>> TemplatesAsync(bool includeInactive, CancellationToken ct = default);
    Task<Guid> SaveTemplateAsync(WarrantyTemplateInput input, Guid actor, CancellationToken ct = default);
    Task<IReadOnlyList<ProductWarrantyChoice>> OptionsAsync(Guid productId, CancellationToken ct = default);
    /// <summary>
    /// Takes the allowed template ids and a nullable default template id for one product.
    /// </summary>
    Task SetOptionsAsync(Guid productId, IReadOnlyList<Guid> allowed, Guid? defaultTemplate, Guid actor, CancellationToken ct = default);
    Task ChooseAsync(Guid invoiceId, IReadOnlyList<WarrantySaleChoice> choices, Guid actor, CancellationToken ct = default);
    Task ActivateAsync(Guid grantId, DateTime activatedOn, Guid actor, CancellationToken ct = default);
    Task<IReadOnlyList<WarrantyRecord>> LookupAsync(string query, CancellationToken ct = default);
    /// <summary>
    /// Takes an invoice number string, whereas ChooseAsync identifies the invoice by Guid.
    /// </summary>
    Task<IReadOnlyList<InvoiceWarrantyLine>> InvoiceLinesAsync(string invoiceNumber, CancellationToken ct = default);
}
