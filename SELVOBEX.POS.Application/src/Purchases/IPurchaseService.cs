/*
 * Completes a purchase from its input for a user, and looks up a product's last purchase base
 * price, which is nullable.
 */
namespace SELVOBEX.POS.Application.Purchases;

public interface IPurchaseService
{
    Task<CompletedPurchase> CompleteAsync(
        PurchaseInput input,
        Guid userId,
        CancellationToken cancellationToken = default);

    Task<decimal?> GetLastPurchaseBasePriceAsync(
        Guid productId,
        Guid userId,
        CancellationToken cancellationToken = default);
}
