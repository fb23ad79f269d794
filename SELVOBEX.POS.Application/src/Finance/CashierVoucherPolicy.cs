/*
 * Constants and contracts for cashier vouchers and the account chart.
 */
namespace SELVOBEX.POS.Application.Finance;

public static class CashierVoucherPolicy
{
    public const string Capability = "cashier-vouchers-v1";
    /// <summary>
    /// Four permission codes joined by '|' in one constant; splitting on '|' yields them in this
    /// order.
    /// </summary>
    public const string Permissions = "vouchers.create|vouchers.receipt.create|vouchers.payment.create|vouchers.expense.create";
}

public interface IAccountChart
{
    public const string Capability = "account-chart-v1";

    /// <summary>
    /// Returns a Guid-to-Guid map for the acting user.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, Guid>> ReadParentsAsync(Guid actor, CancellationToken ct = default);
}

public interface ICashierVoucherService
{
    Task<IReadOnlyList<AccountItem>> ReadAccountsAsync(Guid actor, CancellationToken ct = default);
    Task<string> CreateAsync(VoucherInput input, Guid actor, CancellationToken ct = default);
    Task<VoucherDetails> ReadAsync(string number, Guid actor, CancellationToken ct = default);
}
