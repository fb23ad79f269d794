/*
 * Service contracts for catalog administration and lookups: categories and units, product cleanup,
 * fitment, promotions and loyalty, product modifiers and warehouses. They declare shapes only.
 * Every asynchronous member accepts a cancellation token, and most writes take the acting user's
 * Guid.
 */
namespace SELVOBEX.POS.Application.Catalog;

public interface ICatalogAdminService
{
    Task<IReadOnlyList<CatalogItem>> GetCategoriesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CatalogItem>> GetUnitsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The optional usage and, for units, standardCode and nameEn come after the cancellation
    /// token, so callers supplying them by position must also pass a token; named arguments avoid
    /// that.
    /// </summary>
    Task<Guid> SaveCategoryAsync(Guid? id, string nameAr, string nameEn, int sortOrder, bool isActive, Guid userId,
        CancellationToken cancellationToken = default, string usage = "BOTH");
    Task<Guid> SaveUnitAsync(Guid? id, string nameAr, string symbol, bool isActive, Guid userId,
        CancellationToken cancellationToken = default, string? standardCode = null, string? nameEn = null);
    Task SetCategoryImageAsync(Guid id, string imagePath, Guid userId, CancellationToken cancellationToken = default);
}

public interface IDataCleanupService
{
    /// <summary>
    /// Takes a permission string and answers with a bool; DeleteProductAsync requires a reason but
    /// no actor id.
    /// </summary>
    Task<bool> AvailableAsync(string permission, CancellationToken cancellationToken = default);
    Task DeleteProductAsync(Guid id, string reason, CancellationToken cancellationToken = default);
}

public interface IFitmentService
{
    Task<IReadOnlyList<FitmentInput>> ListAsync(Guid productId, CancellationToken ct = default);
    Task SaveAsync(Guid productId, IReadOnlyList<FitmentInput> vehicles, Guid actor, CancellationToken ct = default);
    Task<IReadOnlyList<string>> MakesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<string>> ModelsAsync(string make, CancellationToken ct = default);
    /// <summary>
    /// The year is nullable, while make, model and text are plain strings.
    /// </summary>
    Task<IReadOnlyList<FitmentMatch>> SearchAsync(string make, string model, int? year, string text, CancellationToken ct = default);
    Task<bool> AnyAsync(CancellationToken ct = default);
}

public interface ILookupService
{
    /// <summary>
    /// Returns LookupItem, unlike the CatalogItem lists from ICatalogAdminService's methods of the
    /// same names.
    /// </summary>
    Task<IReadOnlyList<LookupItem>> GetCategoriesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LookupItem>> GetUnitsAsync(CancellationToken cancellationToken = default);
}

public interface IMarketingService
{
    Task<IReadOnlyList<PromotionItem>> GetPromotionsAsync(CancellationToken ct = default);
    Task SavePromotionAsync(PromotionInput input, Guid userId, CancellationToken ct = default);
    Task<LoyaltyBalance> GetLoyaltyAsync(Guid? customerId, CancellationToken ct = default);
}

public interface IModifierService
{
    Task<IReadOnlyList<ModifierOption>> GetAsync(Guid productId, bool activeOnly = true, CancellationToken ct = default);
    Task SaveAsync(Guid productId, IReadOnlyList<ModifierOption> options, Guid userId, CancellationToken ct = default);
}

public interface IWarehouseLookupService
{
    Task<IReadOnlyList<WarehouseItem>> ListAsync(Guid userId, CancellationToken ct = default);
}
