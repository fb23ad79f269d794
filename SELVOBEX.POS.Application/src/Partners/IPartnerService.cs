/*
 * Searches customers and suppliers separately with query text and paging, loads one partner for
 * editing, and saves either kind from the same PartnerInput shape. GetAsync picks the side with
 * its customer flag. Both save calls return the partner's id and take the saving user.
 */
namespace SELVOBEX.POS.Application.Partners;

public interface IPartnerService
{
    Task<IReadOnlyList<PartnerListItem>> SearchCustomersAsync(
        string query,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PartnerListItem>> SearchSuppliersAsync(
        string query,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default);

    Task<PartnerInput?> GetAsync(bool customer, Guid id, CancellationToken cancellationToken = default);

    Task<Guid> SaveCustomerAsync(
        PartnerInput input,
        Guid userId,
        CancellationToken cancellationToken = default);

    Task<Guid> SaveSupplierAsync(
        PartnerInput input,
        Guid userId,
        CancellationToken cancellationToken = default);
}
