/*
 * Records a sale with a past sale date and a reason, after checking whether the actor may.
 */
namespace SELVOBEX.POS.Application.Sales;

public interface IEarlierSaleService
{
    Task<bool> CanRecordAsync(Guid actor, CancellationToken ct = default);

    Task<CompletedSale> CompleteEarlierAsync(CompleteSaleInput input, DateOnly saleDate,
        string reason, Guid actor, CancellationToken ct = default);
}
