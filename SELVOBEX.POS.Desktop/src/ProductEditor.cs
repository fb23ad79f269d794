/*
 * Creates the product a purchase needs when it is not in the catalog. ProductEditWindow returns a
 * ProductEditor.SimpleCreationResult when only the quick fields were used, or an AdvancedResult
 * when the user also set category, unit or tax; SimpleProductCreator saves the first after a
 * creation-permission check, and ProductEditor saves the second. Either way the new product id
 * comes back and the purchase adds the item with its own quantity, so no opening stock is saved.
 */
using System.Security;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// What was typed where the item was missing: a barcode or a name.
/// </summary>
internal sealed record ProductCreateRequest(string Term);

internal sealed class ProductEditor
{
    private readonly IProductService _products;
    private readonly ICurrentUser _user;

    internal abstract record Result(ProductInput Input);
    /// <summary>Quick entry: name, barcode and prices with the default category and unit.</summary>
    internal sealed record SimpleCreationResult(ProductInput Creation) : Result(Creation);
    /// <summary>Entry with the category, unit and tax chosen by the user.</summary>
    internal sealed record AdvancedResult(ProductInput Input) : Result(Input);

    public ProductEditor(IProductService products, ICurrentUser user) { _products = products; _user = user; }

    internal async Task<Guid> SaveAndReturnIdAsync(AdvancedResult result)
    {
        if (_user.UserId is not { } actor || !ProductAccess.CanCreate(_user))
            throw new UnauthorizedAccessException(UiLanguage.T("ليست لديك صلاحية إضافة صنف.", "Item creation permission required."));
        return await _products.SaveAsync(result.Input, actor);
    }
}

internal sealed class SimpleProductCreator(IProductService products, ICurrentUser user)
{
    internal sealed record Created(Guid ProductId, string ProductNumber);

    /// <summary>
    /// Saves a quick product without opening stock, numbering it when no number was typed. A user
    /// without creation rights gets a SecurityException.
    /// </summary>
    internal async Task<Created> CreateSimpleWithPurchaseQuantityAsync(ProductInput creation)
    {
        if (user.UserId is not { } actor || !ProductAccess.CanCreate(user))
            throw new SecurityException(UiLanguage.T("ليست لديك صلاحية إضافة صنف.", "Item creation permission required."));
        var number = string.IsNullOrWhiteSpace(creation.ProductNumber) ? await products.GetNextProductNumberAsync() : creation.ProductNumber!;
        var id = await products.SaveAsync(creation with { ProductNumber = number, OpeningQuantity = 0m, OpeningWarehouseId = null }, actor);
        return new Created(id, number);
    }
}
