/*
 * Request shapes the product screens pass around. A search request carries the typed text, an
 * optional category, whether the text came from a barcode scan and the page; SearchAsync on
 * IProductService accepts it and runs the ordinary paged search (an extension, so the service
 * contract keeps one SearchAsync for the connected-cashier relay). A create request carries the
 * text the user searched for, to prefill a new product.
 */
namespace SELVOBEX.POS.Application.Catalog;

public sealed record ProductSearchRequest(string Query, Guid? CategoryId, bool Barcode, int Page, int PageSize = 50);

public sealed record ProductCreateRequest(string? SearchText);

public static class ProductSearchRequests
{
    /// <summary>
    /// A scanned barcode is matched exactly as typed; typed text is trimmed first.
    /// </summary>
    public static Task<IReadOnlyList<ProductListItem>> SearchAsync(this IProductService products,
        ProductSearchRequest request, CancellationToken cancellationToken = default) =>
        products.SearchAsync(request.Barcode ? request.Query : request.Query.Trim(), request.Page, request.PageSize,
            cancellationToken, categoryId: request.CategoryId);
}
