/*
 * Finance contracts: opening balances and legacy openings, card fees, owner draws, accounts and
 * their numbering, an optional additional account, vouchers, transfers and the dashboard.
 * Domain.Finance supplies AccountType for the next-number map.
 */
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Application.Finance;

/// <summary>
/// Every member takes the acting user's Guid and a cancellation token.
/// </summary>
public interface IFinanceAdministration
{
    Task<Guid> OpenBalanceAsync(OpeningBalanceInput input, Guid actor, CancellationToken ct = default);
    Task<IReadOnlyList<OpeningTarget>> OpeningTargetsAsync(string kind, string search, Guid actor, CancellationToken ct = default);
    Task<IReadOnlyList<OpeningBalanceView>> OpeningsAsync(Guid actor, CancellationToken ct = default);
    Task<Guid> CorrectOpeningAsync(OpeningCorrectionInput input, Guid actor, CancellationToken ct = default);
    Task<LegacyOpeningPreview> LegacyOpeningsAsync(Guid actor, CancellationToken ct = default);
    /// <summary>
    /// Needs an operation id and an expected stamp string beyond the actor, while
    /// LegacyOpeningsAsync takes only the actor.
    /// </summary>
    Task<Guid> AdoptLegacyOpeningsAsync(Guid operationId, string expectedStamp, DateTime localDate, string reason, Guid actor,
        CancellationToken ct = default);
    Task<CardFeeOptions> CardFeesAsync(Guid actor, CancellationToken ct = default);
    Task ConfigureCardFeesAsync(CardFeeOptions options, Guid actor, CancellationToken ct = default);
    /// <summary>
    /// The report and the details share a from and through local date pair.
    /// </summary>
    Task<CardFeeSummary> CardFeeReportAsync(DateTime fromLocalDate, DateTime throughLocalDate, Guid actor, CancellationToken ct = default);
    Task<IReadOnlyList<CardFeeDetail>> CardFeeDetailsAsync(DateTime fromLocalDate, DateTime throughLocalDate, Guid actor,
        CancellationToken ct = default);
    /// <summary>
    /// Returns a string, as CreateVoucherAsync and TransferAsync do, not a Guid like the other
    /// creating calls here.
    /// </summary>
    Task<string> OwnerDrawAsync(OwnerDrawInput input, Guid actor, CancellationToken ct = default);
}

public interface IFinanceService
{
    Task<IReadOnlyList<AccountItem>> GetAccountsAsync(bool dashboardOnly = false, CancellationToken cancellationToken = default);
    /// <summary>
    /// One string per AccountType for the given user.
    /// </summary>
    Task<IReadOnlyDictionary<AccountType, string>> GetNextAccountNumbersAsync(Guid userId, CancellationToken cancellationToken = default);
    Task<Guid> SaveAccountAsync(AccountInput input, Guid userId, CancellationToken cancellationToken = default);
    Task<AdditionalAccountOptions> GetAdditionalAccountAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Paired with GetAdditionalAccountAsync, which returns AdditionalAccountOptions.
    /// </summary>
    Task ConfigureAdditionalAccountAsync(string name, bool enabled, Guid userId, CancellationToken cancellationToken = default);
    Task<string> CreateVoucherAsync(VoucherInput input, Guid userId, CancellationToken cancellationToken = default);
    Task<string> TransferAsync(TransferInput input, Guid userId, CancellationToken cancellationToken = default);
    Task<DashboardSummary> GetDashboardSummaryAsync(CancellationToken cancellationToken = default);
}
